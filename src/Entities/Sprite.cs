namespace ObraDex.Entities
{
    /// <summary>
    /// Anything drawn at a position: Xpos and Ypos are its centre on screen.
    /// </summary>
    public abstract class Sprite
    {
        public float Xpos { get; set; }
        public float Ypos { get; set; }

        public abstract float SpriteWidth { get; }
        public abstract float SpriteHeight { get; }

        public void SetAbsolutePosition(float x, float y)
        {
            Xpos = x;
            Ypos = y;
        }
    }
}
