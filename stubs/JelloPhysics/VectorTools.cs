// Small stand-in for the JelloPhysics soft-body library, which no registry serves.
using Microsoft.Xna.Framework;

namespace JelloPhysics
{
    public static class VectorTools
    {
        public static Vector3 vec3FromVec2(Vector2 vec)
        {
            return new Vector3(vec, 0);
        }

        /// <summary>
        /// The force on A of a damped spring of rest length springD between A and B.
        /// </summary>
        public static Vector2 calculateSpringForce(Vector2 posA, Vector2 velA, Vector2 posB, Vector2 velB,
                                                   float springD, float springK, float damping)
        {
            Vector2 dir = posA - posB;
            float dist = dir.Length();
            if (dist < 0.0001f)
            {
                return Vector2.Zero;
            }
            dir /= dist;
            float stretch = dist - springD;
            float closingSpeed = Vector2.Dot(velA - velB, dir);
            return -(springK * stretch + damping * closingSpeed) * dir;
        }
    }
}
