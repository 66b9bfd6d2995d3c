// Small stand-in for the JelloPhysics soft-body library, which no registry serves.
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;

namespace JelloPhysics
{
    /// <summary>
    /// A polygon of point masses, one per vertex of its shape; massPerPoint 0 makes it immovable.
    /// </summary>
    public class Body
    {
        private ClosedShape mShape;
        private List<PointMass> mPointMasses = new List<PointMass>();

        public Body(World w, ClosedShape shape, float massPerPoint, Vector2 position, float angle, Vector2 scale,
                    bool kinematic)
        {
            mShape = shape;
            foreach (Vector2 pos in shape.transform(position, angle, scale))
            {
                mPointMasses.Add(new PointMass(massPerPoint, pos));
            }
            w.addBody(this);
        }

        public int PointMassCount
        {
            get { return mPointMasses.Count; }
        }

        public PointMass getPointMass(int index)
        {
            return mPointMasses[index];
        }

        public Vector2 DerivedPosition
        {
            get { return mPointMasses.Aggregate(Vector2.Zero, (sum, p) => sum + p.Position) / mPointMasses.Count; }
        }

        public Vector2 DerivedVelocity
        {
            get { return mPointMasses.Aggregate(Vector2.Zero, (sum, p) => sum + p.Velocity) / mPointMasses.Count; }
        }

        /// <summary>
        /// Counter-clockwise rotation of the points about their centre, against the rest shape.
        /// </summary>
        public float DerivedAngle
        {
            get
            {
                Vector2 center = DerivedPosition;
                float sin = 0, cos = 0;
                for (int i = 0; i < mPointMasses.Count; i++)
                {
                    Vector2 rest = mShape.Vertices[i];
                    Vector2 now = mPointMasses[i].Position - center;
                    sin += rest.X * now.Y - rest.Y * now.X;
                    cos += Vector2.Dot(rest, now);
                }
                return (float)Math.Atan2(sin, cos);
            }
        }

        /// <summary>
        /// Moves the points onto the shape placed at pos; their velocities stay.
        /// </summary>
        public void setPositionAngle(Vector2 pos, float angle, Vector2 scale)
        {
            Vector2[] placed = mShape.transform(pos, angle, scale);
            for (int i = 0; i < placed.Length; i++)
            {
                mPointMasses[i].Position = placed[i];
            }
        }

        /// <summary>
        /// Gives every point the force, plus a share of the torque it has about the centre.
        /// </summary>
        public void addGlobalForce(ref Vector2 point, ref Vector2 force)
        {
            Vector2 center = DerivedPosition;
            Vector2 arm = point - center;
            float torque = arm.X * force.Y - arm.Y * force.X;
            float inertia = 0;
            foreach (PointMass p in mPointMasses)
            {
                inertia += (p.Position - center).LengthSquared();
            }
            foreach (PointMass p in mPointMasses)
            {
                Vector2 r = p.Position - center;
                p.Force += force + (inertia > 0 ? new Vector2(-r.Y, r.X) * (torque / inertia) : Vector2.Zero);
            }
        }

        public virtual void accumulateInternalForces()
        {
        }

        public virtual void accumulateExternalForces()
        {
        }
    }
}
