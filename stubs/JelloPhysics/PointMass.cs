// Small stand-in for the JelloPhysics soft-body library, which no registry serves.
using Microsoft.Xna.Framework;

namespace JelloPhysics
{
    /// <summary>
    /// A point of a body; mass 0 makes it immovable.
    /// </summary>
    public class PointMass
    {
        public float Mass;
        public Vector2 Position;
        public Vector2 Velocity;
        public Vector2 Force;

        public PointMass(float mass, Vector2 pos)
        {
            Mass = mass;
            Position = pos;
        }

        public float InverseMass
        {
            get { return Mass == 0 ? 0 : 1 / Mass; }
        }
    }
}
