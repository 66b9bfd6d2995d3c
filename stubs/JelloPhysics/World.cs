// Small stand-in for the JelloPhysics soft-body library, which no registry serves.
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;

namespace JelloPhysics
{
    /// <summary>
    /// Steps the bodies: forces, integration, collisions between bodies and the world limits.
    /// </summary>
    public class World
    {
        // Share of the sliding speed a contact takes away each step, so that bodies come to rest.
        private const float friction = 0.05f;

        private List<Body> mBodies = new List<Body>();
        private Vector2 mLimitMin = new Vector2(float.MinValue), mLimitMax = new Vector2(float.MaxValue);

        internal void addBody(Body b)
        {
            mBodies.Add(b);
        }

        public void removeBody(Body b)
        {
            mBodies.Remove(b);
        }

        public void setWorldLimits(Vector2 min, Vector2 max)
        {
            mLimitMin = min;
            mLimitMax = max;
        }

        public void update(float elapsed)
        {
            foreach (Body b in mBodies)
            {
                b.accumulateInternalForces();
                b.accumulateExternalForces();
            }
            foreach (Body b in mBodies)
            {
                for (int i = 0; i < b.PointMassCount; i++)
                {
                    PointMass p = b.getPointMass(i);
                    p.Velocity += p.Force * p.InverseMass * elapsed;
                    p.Position += p.Velocity * elapsed;
                    p.Force = Vector2.Zero;
                }
            }
            foreach (Body a in mBodies)
            {
                foreach (Body b in mBodies)
                {
                    if (a != b)
                    {
                        pushOut(a, b);
                    }
                }
            }
            foreach (Body b in mBodies)
            {
                for (int i = 0; i < b.PointMassCount; i++)
                {
                    PointMass p = b.getPointMass(i);
                    Vector2 limited = Vector2.Clamp(p.Position, mLimitMin, mLimitMax);
                    if (limited.X != p.Position.X) p.Velocity.X = 0;
                    if (limited.Y != p.Position.Y) p.Velocity.Y = 0;
                    p.Position = limited;
                }
            }
        }

        /// <summary>
        /// Moves each point of a that lies inside b out through b's nearest edge and takes away its
        /// speed into that edge; the point and the edge move in inverse proportion to their masses.
        /// </summary>
        private void pushOut(Body a, Body b)
        {
            float areaA = area(a), areaB = area(b);
            int count = b.PointMassCount;
            for (int i = 0; i < a.PointMassCount; i++)
            {
                PointMass p = a.getPointMass(i), e1 = null, e2 = null;
                // The way the point itself faces out of a, between its two edges.
                Vector2 pointNormal = outward(a, i - 1, areaA) + outward(a, i, areaA);
                Vector2 normal = Vector2.Zero;
                float t = 0, depth = 0, best = float.MaxValue;
                bool inside = true;
                for (int j = 0; j < count && inside; j++)
                {
                    PointMass c1 = b.getPointMass(j), c2 = b.getPointMass((j + 1) % count);
                    Vector2 edge = c2.Position - c1.Position, edgeNormal = outward(b, j, areaB);
                    float d = Vector2.Dot(c1.Position - p.Position, edgeNormal);
                    // Edges that face the point are taken first: when two bodies' edges cross, a corner
                    // on the line of one edge leaves through the edge it meets head-on.
                    float score = d + (Vector2.Dot(edgeNormal, pointNormal) < 0 ? 0 : 100);
                    inside = d > -0.00001f;
                    if (inside && score < best)
                    {
                        best = score;
                        depth = Math.Max(d, 0);
                        normal = edgeNormal;
                        e1 = c1;
                        e2 = c2;
                        t = MathHelper.Clamp(Vector2.Dot(p.Position - c1.Position, edge) / edge.LengthSquared(), 0, 1);
                    }
                }

                if (!inside)
                {
                    continue;
                }
                float weight = p.InverseMass + (1 - t) * (1 - t) * e1.InverseMass + t * t * e2.InverseMass;
                if (weight == 0)
                {
                    continue;
                }
                Vector2 move = normal * depth / weight;
                p.Position += move * p.InverseMass;
                e1.Position -= move * ((1 - t) * e1.InverseMass);
                e2.Position -= move * (t * e2.InverseMass);

                Vector2 relativeVelocity = p.Velocity - Vector2.Lerp(e1.Velocity, e2.Velocity, t);
                float into = Vector2.Dot(relativeVelocity, normal);
                if (into < 0)
                {
                    Vector2 change = (normal * into + (relativeVelocity - normal * into) * friction) / weight;
                    p.Velocity -= change * p.InverseMass;
                    e1.Velocity += change * ((1 - t) * e1.InverseMass);
                    e2.Velocity += change * (t * e2.InverseMass);
                }
            }
        }

        /// <summary>
        /// Twice the signed area of the body's polygon: positive when its points run counter-clockwise.
        /// </summary>
        private static float area(Body b)
        {
            float sum = 0;
            for (int j = 0; j < b.PointMassCount; j++)
            {
                Vector2 c1 = b.getPointMass(j).Position, c2 = b.getPointMass((j + 1) % b.PointMassCount).Position;
                sum += c1.X * c2.Y - c2.X * c1.Y;
            }
            return sum;
        }

        /// <summary>
        /// The unit normal pointing out of the body from its edge that starts at point j.
        /// </summary>
        private static Vector2 outward(Body b, int j, float area)
        {
            int n = b.PointMassCount;
            Vector2 edge = b.getPointMass((j + 1 + n) % n).Position - b.getPointMass((j + n) % n).Position;
            return Vector2.Normalize(area > 0 ? new Vector2(edge.Y, -edge.X) : new Vector2(-edge.Y, edge.X));
        }
    }
}
