using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace ObraDex.Admin;

/// <summary>
/// Holds the device manager, the sprite batch, the loaded fonts and sprites, and the screen size
/// that every phase lays itself out by.
/// </summary>
public class Graphics
{
    public static Graphics Current { get; } = new Graphics();

    public GraphicsDeviceManager? GraphicsDM { get; set; }
    public SpriteBatch SpriteB { get; set; } = null!;
    public Dictionary<string, SpriteFont> Fonts { get; set; } = new();
    public Dictionary<string, Texture2D> SpritesByName { get; } = new();

    public int ScreenWidth { get; private set; }
    public int ScreenHeight { get; private set; }
    public int ScreenMidX => ScreenWidth / 2;
    public int ScreenMidY => ScreenHeight / 2;

    /// <summary>
    /// Full screen takes the display's own size; either way the back buffer's size is recorded as
    /// the screen size.
    /// </summary>
    public void Init(GraphicsDevice device, GameWindow window, bool fullScreen)
    {
        if (fullScreen && GraphicsDM != null)
        {
            DisplayMode display = device.Adapter.CurrentDisplayMode;
            GraphicsDM.PreferredBackBufferWidth = display.Width;
            GraphicsDM.PreferredBackBufferHeight = display.Height;
            GraphicsDM.IsFullScreen = true;
            GraphicsDM.ApplyChanges();
        }
        ScreenWidth = device.PresentationParameters.BackBufferWidth;
        ScreenHeight = device.PresentationParameters.BackBufferHeight;
    }
}
