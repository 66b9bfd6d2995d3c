using JelloPhysics;
using Microsoft.Xna.Framework;

namespace GelCastle
{
    /// <summary>
    /// A spring body under gravity that the player can pull with a drag force.
    /// </summary>
    class FallingBody : SpringBody
    {
        private Vector2 dragForce;

        public FallingBody(World w, ClosedShape shape, float massPerPoint, float edgeSpringK, float edgeSpringDamp,
                           Vector2 pos, float angle, Vector2 scale)
            : base(w, shape, massPerPoint, edgeSpringK, edgeSpringDamp, pos, angle, scale, false)
        {
        }

        /// <summary>
        /// The force acts on each point mass for the next step only.
        /// </summary>
        public void setDragForce(Vector2 force)
        {
            dragForce = force;
        }

        public override void accumulateExternalForces()
        {
            for (int i = 0; i < PointMassCount; i++)
            {
                PointMass p = getPointMass(i);
                p.Force += new Vector2(0, -9.8f * p.Mass) + dragForce;
            }
            dragForce = Vector2.Zero;
        }
    }
}
