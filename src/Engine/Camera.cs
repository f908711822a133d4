/*
 * Holds a 2D camera offset that Actor subtracts from relative positions. Move jumps to a target,
 * but for mostly vertical moves it stops on the straight line toward the target at the vertical
 * middle of the target's pixel row. ToPixel floors coordinates so negative values round down like
 * positive ones.
 */
using System;
using Microsoft.Xna.Framework;

namespace Engine
{
    public class Camera
    {
        public float X { get; set; }
        public float Y { get; set; }

        public Camera()
        {
        }

        public Camera(float x, float y)
        {
            X = x;
            Y = y;
        }

        public void Set(float x, float y)
        {
            X = x;
            Y = y;
        }

        public void Move(float x, float y)
        {
            //If there's no movement or the camera is at the final position
            //or they are in the same pixel, just set it there
            if ((X == x && Y == y) || SamePixel(X, Y, x, y))
            {
                X = x;
                Y = y;
            }
            else
            {
                if (Math.Abs(X - x) > Math.Abs(Y - y))
                {
                    X = x;
                    Y = y;
                }
                else
                {
                    // Y - y cannot be zero here, since a vertical gap of zero that is at least the
                    // horizontal gap means no movement, caught above. Example: from (0, 0) to (2,
                    // 10.3) gives dy 10.5 and dx 2 + 0.2 * 2 / 10.3, about 2.04.
                    float dy = ToPixel(y) + 0.5f;
                    float dx = ((dy - y) * (X - x) / (Y - y)) + x;
                    Set(dx, dy);
                }
            }
        }

        public static bool SamePixel(float x1, float y1, float x2, float y2)
        {
            if (ToPixel(x1) == ToPixel(x2) && ToPixel(y1) == ToPixel(y2))
                return true;
            return false;
        }

        /// <summary>
        /// Floors toward negative infinity where the cast truncates toward zero: for -1.5 the cast
        /// gives -1, x - xi + 1 = 0.5 truncates to 0, and 0 + xi - 1 = -2.
        /// </summary>
        public static int ToPixel(float x)
        {
            int xi = (int)x;
            if (x < 0)
                xi = ((int)(x - xi + 1)) + xi - 1;
            return xi;
        }
    }
}
