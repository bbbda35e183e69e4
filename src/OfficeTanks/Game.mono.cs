/*
 * Entry point that creates a ScreenSaver, calls Run, then disposes it.
 */
namespace OfficeTanks
{
    internal class Program
    {
        static void Main(string[] args)
        {
            using (var screensaver = new ObraDex.ScreenSaver())
                screensaver.Run();
        }
    }
}
