// Small stand-in for the JelloPhysics soft-body library, which no registry serves.
using System.Collections.Generic;
using Microsoft.Xna.Framework;

namespace JelloPhysics
{
    /// <summary>
    /// A body whose points are held together by damped springs, one along each edge plus any
    /// internal ones added later.
    /// </summary>
    public class SpringBody : Body
    {
        private struct Spring
        {
            public int a, b;
            public float length, k, damping;
        }

        private List<Spring> mSprings = new List<Spring>();

        public SpringBody(World w, ClosedShape shape, float massPerPoint, float edgeSpringK, float edgeSpringDamp,
                          Vector2 pos, float angle, Vector2 scale, bool kinematic)
            : base(w, shape, massPerPoint, pos, angle, scale, kinematic)
        {
            for (int i = 0; i < PointMassCount; i++)
            {
                addInternalSpring(i, (i + 1) % PointMassCount, edgeSpringK, edgeSpringDamp);
            }
        }

        /// <summary>
        /// The spring's rest length is the points' distance now.
        /// </summary>
        public void addInternalSpring(int a, int b, float k, float damping)
        {
            float length = Vector2.Distance(getPointMass(a).Position, getPointMass(b).Position);
            mSprings.Add(new Spring { a = a, b = b, length = length, k = k, damping = damping });
        }

        public override void accumulateInternalForces()
        {
            foreach (Spring s in mSprings)
            {
                PointMass a = getPointMass(s.a);
                PointMass b = getPointMass(s.b);
                Vector2 force = VectorTools.calculateSpringForce(a.Position, a.Velocity, b.Position, b.Velocity,
                                                                 s.length, s.k, s.damping);
                a.Force += force;
                b.Force -= force;
            }
        }
    }
}
