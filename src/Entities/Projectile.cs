/*
 * A fired round that carries its damage, owner and team, moves by a fixed velocity on each Update,
 * spins for display and keeps a circle collider at its position. IsOffScreen lets the caller drop
 * it once it is well outside the screen.
 */
using ObraDex.Collisions;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace ObraDex.Entities
{
    public class Projectile
    {
        public float Xpos { get; set; }
        public float Ypos { get; set; }
        public Vector2 Velocity { get; set; }
        public float Rotation { get; set; }
        public int Damage { get; }
        public Player Owner { get; }
        public TeamColor OwnerTeam { get; }
        public bool IsDestroyed { get; set; } = false;
        public CircleCollision Collider { get; private set; }

        public const float DisplayRadius = 13.5f;
        private const float CollisionRadius = 10.5f;
        private const float SpinRate = 0.18f;

        public Projectile(float x, float y, Vector2 velocity, int damage, Player owner)
        {
            Xpos = x;
            Ypos = y;
            Velocity = velocity;
            Damage = damage;
            Owner = owner;
            // The team is copied at construction, so the round keeps this side even if the owner's
            // Team later changes; a null owner throws here.
            OwnerTeam = owner.Team;
            Collider = new CircleCollision((int)x, (int)y, CollisionRadius);
        }

        public void Update()
        {
            Xpos += Velocity.X;
            Ypos += Velocity.Y;
            Rotation += SpinRate;
            // The collider gets the position truncated to int, so x 10.9 places it at 10.
            Collider.UpdatePosition((int)Xpos, (int)Ypos);
        }

        public bool IsOffScreen(int screenW, int screenH)
        {
            // Margins are 20% of each screen dimension: at 1280 by 720 a round counts as
            // off-screen past x -256 or 1536, or past y -144 or 864.
            float buffer = screenW * 0.2f; // Allow some movement off-screen before despawning
            return Xpos < -buffer || Xpos > screenW + buffer ||
                   Ypos < -screenH * 0.2f || Ypos > screenH + screenH * 0.2f;
        }
    }
}
