/*
 * Integer rectangle whose Right and Bottom are inclusive edges; Union gives the smallest rectangle
 * covering two rectangles.
 */
using System;

namespace Neutronium
{
    public struct Rectangle
    {
        public int X;
        public int Y;
        public int Width;
        public int Height;

        public Rectangle(int x, int y, int w, int h)
        {
            Width = w;
            Height = h;
            X = x;
            Y = y;
        }

        public static Rectangle Union(Rectangle r1, Rectangle r2)
        {
            int x = Math.Min(r1.X, r2.X);
            int y = Math.Min(r1.Y, r2.Y);
            int max = Math.Max(r1.Right, r2.Right);
            int bottom = Math.Max(r1.Bottom, r2.Bottom);
            // Adds 1 back because Right is inclusive. For r1 (0, 0, 2, 2) and r2 (3, 1, 2, 2),
            // Right is 4 and Bottom is 2, so the union is (0, 0, 5, 3).
            int width = (max + 1) - x;
            int height = (bottom + 1) - y;
            return new Rectangle(x, y, width, height);
        }

        public int Right
        {
            get { return X + Width - 1; }
        }

        public int Bottom
        {
            get { return Y + Height - 1; }
        }
    }
}
