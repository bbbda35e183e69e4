/*
 * Holds the fixed position and rotation of a short three-frame flash. Each Update adds one tick,
 * and both the shown frame and completion are derived from that tick count.
 */
using System;

namespace ObraDex.Entities
{
    public class MuzzleFlash
    {
        public float Xpos { get; }
        public float Ypos { get; }
        public float Rotation { get; }
        public bool IsComplete => _tick >= TotalFrames * FrameDuration;
        /// <summary>
        /// Ticks 0–3 give frame 1 and ticks 4–7 give frame 2. From tick 8 on, Min holds it at frame
        /// 3, including after completion at tick 12.
        /// </summary>
        public int CurrentFrame => Math.Min(_tick / FrameDuration + 1, TotalFrames);

        public const int FrameDuration = 4;
        public const int TotalFrames = 3;

        public const float BarrelOriginOffset = 0f;
        public const float SpriteOriginYShift = 0.35f;

        private int _tick;

        public MuzzleFlash(float x, float y, float rotation)
        {
            Xpos = x;
            Ypos = y;
            Rotation = rotation;
        }

        public void Update() => _tick++;
    }
}
