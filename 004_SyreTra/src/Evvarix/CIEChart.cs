using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using Evvarix.Helpers;
using Evvarix.MemoryMap;

namespace Evvarix.CIEChart
{
    /// <summary>
    /// Draws on the XY window's canvas, which lies over a CIE 1931 xy diagram: the canvas's width
    /// spans x 0..0.8 and its height y 0.9..0 (top to bottom). A point is kept inside the RALTETRA
    /// triangle, the colours the lamps' three channels can mix; its corners are the setting
    /// [CIEChart] RALTETRATriangle ("x1;y1;x2;y2;x3;y3", red, green, blue).
    /// </summary>
    public static class CIEChart
    {
        private const double X_RANGE = 0.8, Y_RANGE = 0.9;
        private const string DEFAULT_TRIANGLE = "0.700;0.300;0.170;0.700;0.135;0.040";
        private const string POINT_NAME = "ptCIE";
        // canvas size in pixels, taken from the canvas at each drawing
        private static double _width = 1, _height = 1;

        /// <summary>
        /// The point last set, after it was kept inside the triangle.
        /// </summary>
        public static CIECoords ActualCie { get; private set; }

        public static void DrawPlanck(Canvas c)
        {
            TakeSize(c);
            Polyline locus = new Polyline { Stroke = Brushes.Black, StrokeThickness = 1 };
            for (int cct = 1000; cct <= 20000; cct += cct < 4000 ? 100 : 500)
                locus.Points.Add(XYToPixel(Photometric.CCT2xy(cct, Observer.O2deg)));
            c.Children.Add(locus);
        }

        public static void DrawRalteTraTriangle(Canvas c)
        {
            TakeSize(c);
            Polygon triangle = new Polygon { Stroke = Brushes.White, StrokeThickness = 1 };
            foreach (CIECoords corner in Triangle())
                triangle.Points.Add(XYToPixel(corner));
            c.Children.Add(triangle);
        }

        public static void SetPoint(Canvas c, CIECoords xy)
        {
            TakeSize(c);
            CIECoords accepted;
            RALTETRASimulatorCalculation.CheckInTriangle(xy, Triangle(), out accepted);
            ActualCie = accepted;

            Ellipse point = null;
            foreach (UIElement e in c.Children)
            {
                if (e is Ellipse && ((Ellipse)e).Name == POINT_NAME)
                    point = (Ellipse)e;
            }
            if (point == null)
            {
                point = new Ellipse { Name = POINT_NAME, Width = 8, Height = 8, Stroke = Brushes.Black, StrokeThickness = 2 };
                c.Children.Add(point);
            }
            Point p = XYToPixel(accepted);
            Canvas.SetLeft(point, p.X - point.Width / 2);
            Canvas.SetTop(point, p.Y - point.Height / 2);
        }

        public static void SetPoint(Canvas c, System.Drawing.PointF pixel)
        {
            TakeSize(c);
            SetPoint(c, PixelToXY(pixel));
        }

        public static CIECoords PixelToXY(System.Drawing.PointF pixel)
        {
            return new CIECoords(pixel.X / _width * X_RANGE, (1 - pixel.Y / _height) * Y_RANGE);
        }

        private static Point XYToPixel(CIECoords xy)
        {
            return new Point(xy.x / X_RANGE * _width, (1 - xy.y / Y_RANGE) * _height);
        }

        private static void TakeSize(Canvas c)
        {
            if (c.ActualWidth > 0 && c.ActualHeight > 0)
            {
                _width = c.ActualWidth;
                _height = c.ActualHeight;
            }
        }

        private static CIECoords[] Triangle()
        {
            string[] v = Settings.GetInstance().Read<string>("CIEChart", "RALTETRATriangle", DEFAULT_TRIANGLE).Split(';');
            CIECoords[] corners = new CIECoords[3];
            for (int i = 0; i < 3; i++)
                corners[i] = new CIECoords(double.Parse(v[2 * i], CultureInfo.InvariantCulture), double.Parse(v[2 * i + 1], CultureInfo.InvariantCulture));
            return corners;
        }
    }
}
