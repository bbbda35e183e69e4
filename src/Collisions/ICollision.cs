using Microsoft.Xna.Framework;

namespace ObraDex.Collisions
{
    /// <summary>
    /// A hit shape. UpdatePosition moves it so that its centre lands on the given point.
    /// </summary>
    public interface ICollision
    {
        int CenterX { get; }
        int CenterY { get; }

        bool IsCollision(int x, int y);

        void UpdatePosition(int x, int y);

        void Draw(Color? drawColor, bool alwaysDraw = false);
    }
}
