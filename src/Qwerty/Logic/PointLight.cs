/*
 * Holds one light's position, radius and color, all given at construction.
 */
using Microsoft.Xna.Framework;

namespace Qwerty.Logic
{
    public class PointLight
    {
        public Vector3 Position;
        public float Radius;
        public Vector3 Color;

        public PointLight(Vector3 position, float radius, Vector3 color)
        {
            Position = position;
            Radius = radius;
            Color = color;
        }
    }
}
