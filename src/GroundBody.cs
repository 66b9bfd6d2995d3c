/*
 * Wraps a JelloPhysics soft body built from a closed shape and draws it. drawMe draws the outline
 * as a gray triangle strip from the current point-mass positions. drawExpr places eyes and mouth
 * sprites using the first four point masses. setScale replaces the body: it removes the old one
 * from the world and builds a new one with the same shape and mass at the current angle. The
 * vertex and index arrays are sized once from the first body's point-mass count and reused for
 * later bodies.
 */
using System;
using JelloPhysics;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace GelCastle
{
    class GroundBody
    {
        public GroundBody(World w, ClosedShape shape, float massPerPoint, Vector2 position,
                          float angle, Vector2 scale, Texture2D eyes, Texture2D mouth)
        {
            world = w;
            this.shape = shape;
            this.mass = massPerPoint;
            this.angle = angle;
            this.scale = scale;
            
            body = new Body(w, shape, massPerPoint, position, angle, scale, false);
            // Indices zigzag across the outline (0, 1, n-1, 2, n-2, ...), so the strip fills it.
            mIndices = new short[body.PointMassCount];
            mVerts = new VertexPositionColor[body.PointMassCount];
            for (int i = 0; i < body.PointMassCount; i++)
            {
                // For 5 point masses this gives 0, 1, 4, 2, 3; the modulo turns index n at i = 0
                // back into 0.
                mIndices[i] = (short)(i % 2 == 1 ? (i + 1) / 2 : (body.PointMassCount - i / 2) % body.PointMassCount);
                mVerts[i].Color = Color.Gray;
            }

            mEyes = eyes;
            mMouth = mouth;
        }

        public void drawMe(GraphicsDevice device, Effect effect)
        {
            if (mDecl == null)
            {
                mDecl = VertexPositionColor.VertexDeclaration;
            }

            for (int i = 0; i < body.PointMassCount; i++)
            {
                mVerts[i].Position = VectorTools.vec3FromVec2(body.getPointMass(i).Position);
            }

            foreach (EffectPass pass in effect.CurrentTechnique.Passes)
            {
                pass.Apply();
                // A strip of k indices forms k - 2 triangles, hence the primitive count.
                device.DrawUserIndexedPrimitives(PrimitiveType.TriangleStrip,
                                                 mVerts, 0, mVerts.Length,
                                                 mIndices, 0, mIndices.Length - 2);
            }
        }

        public void drawExpr(SpriteBatch sBatch, float zoom)
        {
            // Averages the first four point masses, so the body needs at least four.
            Vector2 pos = Vector2.Zero;
            for (int i = 0; i < 4; i++)
            {
                pos += body.getPointMass(i).Position;
            }
            pos /= 4;
            // Maps world units to pixels around a screen centre of (400, 300), flipping Y; world
            // (15, 11) at zoom 1 lands at (800, 0).
            Vector2 middle = new Vector2(pos.X / 15 * 400 / zoom + 400, 300 - pos.Y / 11 * 300 / zoom);

            // Angle of the line from the midpoint of masses 0 and 3 to the midpoint of masses 1
            // and 2. With dx passed first, it is measured from the +Y axis. It overwrites the
            // constructor's angle.
            angle = (float)Math.Atan2((body.getPointMass(1).Position.X + body.getPointMass(2).Position.X) / 2 - (body.getPointMass(0).Position.X + body.getPointMass(3).Position.X) / 2, (body.getPointMass(1).Position.Y + body.getPointMass(2).Position.Y) / 2 - (body.getPointMass(0).Position.Y + body.getPointMass(3).Position.Y) / 2);

            // Offsets the face by scale / zoom, component-wise, in the direction angle - π/2.
            Vector2 exprPos = middle + new Vector2((float)Math.Cos(angle - Math.PI/2), (float)Math.Sin(angle - Math.PI/2))*scale / zoom;
            // The origin at the texture centre makes the sprite rotate about its middle.
            sBatch.Draw(mEyes, exprPos, null, Color.White, angle, new Vector2(mEyes.Width / 2, mEyes.Height / 2), 0.2f * scale / zoom, SpriteEffects.None, 0);
            sBatch.Draw(mMouth, exprPos, null, Color.White, angle, new Vector2(mMouth.Width / 2, mMouth.Height / 2), 0.2f * scale / zoom, SpriteEffects.None, 0);
        }

        public void setScale(Vector2 newscale)
        {
            // Only the first call records the starting position; later calls measure their shift
            // from that same point.
            if (!beingScaled)
            {
                beingScaled = true;
                scaleInitPos = body.DerivedPosition;
            }
            scale = newscale;
            // The shift is ((0, -7.6) - start) / 400, so a body that started at (0, -7.6) stays
            // where it is.
            Vector2 newPos = body.DerivedPosition + (new Vector2(0, -7.6f) - scaleInitPos) / 400;
            float newAngle = body.DerivedAngle;
            // Any Body obtained earlier from getBody still refers to this removed body.
            world.removeBody(body);
            body = new Body(world, shape, mass, newPos, newAngle, scale, false);
        }

        public Body getBody()
        {
            return body;
        }

        public Vector2 getScale()
        {
            return scale;
        }

        private World world;
        private ClosedShape shape;
        /// <summary>
        /// Mass per point mass, reused unchanged when setScale rebuilds the body.
        /// </summary>
        private float mass;
        private float angle;
        private VertexDeclaration mDecl;
        private VertexPositionColor[] mVerts;
        private short[] mIndices;
        private Vector2 scale;
        private Body body;

        private Texture2D mEyes;
        private Texture2D mMouth;

        private bool beingScaled;
        private Vector2 scaleInitPos;
    }
}
