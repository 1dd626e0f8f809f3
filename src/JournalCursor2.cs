using System;
using System.Drawing;
using System.Windows.Forms;

namespace OblaLio.Journal
{
    /// <summary>
    /// Draws the arrow cursor onto images that do not hold it, such as screen copies on older Windows builds.
    /// </summary>
    public static class JournalCursor2
    {
        /// <summary>
        /// The arrow's outline, with its hot spot at (0, 0).
        /// </summary>
        static readonly Point[] arrow =
        {
            new Point(0, 0), new Point(0, 16), new Point(4, 12), new Point(7, 19),
            new Point(9, 18), new Point(6, 11), new Point(11, 11)
        };

        static bool isVisible;

        /// <summary>
        /// Gets or sets whether the program shows the cursor.
        /// </summary>
        public static bool IsVisible
        {
            get { return isVisible; }
            set { isVisible = value; }
        }

        /// <summary>
        /// Draws the arrow cursor with its hot spot at the given point.
        /// </summary>
        /// <param name="graphics">The graphics to draw on.</param>
        /// <param name="location">The hot spot; (-1, -1) draws it where the cursor is now.</param>
        /// <param name="pressed">When true, the arrow is drawn pressed (black with a white outline).</param>
        public static void DrawCursor(Graphics graphics, Point location, bool pressed)
        {
            if (location.X == -1 && location.Y == -1)
            {
                location = Cursor.Position;
            }

            Point[] points = new Point[arrow.Length];

            for (int i = 0; i < arrow.Length; i++)
            {
                points[i] = new Point(location.X + arrow[i].X, location.Y + arrow[i].Y);
            }

            graphics.FillPolygon(pressed ? Brushes.Black : Brushes.White, points);
            graphics.DrawPolygon(pressed ? Pens.White : Pens.Black, points);
        }
    }
}
