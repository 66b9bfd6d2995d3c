// Small stand-in for the JelloPhysics soft-body library, which no registry serves.
using System.Collections.Generic;
using Microsoft.Xna.Framework;

namespace JelloPhysics
{
    /// <summary>
    /// The rest outline of a body, in local coordinates.
    /// </summary>
    public class ClosedShape
    {
        public List<Vector2> Vertices = new List<Vector2>();

        public void begin()
        {
            Vertices.Clear();
        }

        public void addVertex(Vector2 vertex)
        {
            Vertices.Add(vertex);
        }

        public void finish()
        {
        }

        /// <summary>
        /// The vertices scaled, rotated by angle (counter-clockwise) and moved to pos.
        /// </summary>
        public Vector2[] transform(Vector2 pos, float angle, Vector2 scale)
        {
            Matrix rotation = Matrix.CreateRotationZ(angle);
            Vector2[] result = new Vector2[Vertices.Count];
            for (int i = 0; i < result.Length; i++)
            {
                result[i] = pos + Vector2.Transform(Vertices[i] * scale, rotation);
            }
            return result;
        }
    }
}
