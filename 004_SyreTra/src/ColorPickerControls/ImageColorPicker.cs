using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace ColorPickerControls
{
    /// <summary>
    /// Image that reads colours from its picture: the pixel under the last mouse press or release,
    /// or the average over a selected area (both in the control's own coordinates).
    /// </summary>
    public class ImageColorPicker : Image
    {
        private Point _position;

        public Rect SelectedArea { get; set; }

        public Color SelectedColor
        {
            get { return AverageColor(new Rect(_position, new Size(0, 0))); }
        }

        public Color SelectedAreaColor
        {
            get { return AverageColor(SelectedArea); }
        }

        protected override void OnMouseDown(MouseButtonEventArgs e)
        {
            _position = e.GetPosition(this);
            base.OnMouseDown(e);
        }

        protected override void OnMouseUp(MouseButtonEventArgs e)
        {
            _position = e.GetPosition(this);
            base.OnMouseUp(e);
        }

        /// <summary>
        /// Averages the picture's pixels under the area; the shown size is scaled to the picture's
        /// pixels and the area is kept inside the picture (at least one pixel).
        /// </summary>
        private Color AverageColor(Rect area)
        {
            BitmapSource source = Source as BitmapSource;
            if (source == null || ActualWidth <= 0 || ActualHeight <= 0 || area.IsEmpty)
                return Colors.Black;
            double sx = source.PixelWidth / ActualWidth;
            double sy = source.PixelHeight / ActualHeight;
            int x = Math.Max(0, Math.Min(source.PixelWidth - 1, (int)(area.X * sx)));
            int y = Math.Max(0, Math.Min(source.PixelHeight - 1, (int)(area.Y * sy)));
            int w = Math.Max(1, Math.Min(source.PixelWidth - x, (int)Math.Round(area.Width * sx)));
            int h = Math.Max(1, Math.Min(source.PixelHeight - y, (int)Math.Round(area.Height * sy)));

            byte[] pixels = new byte[w * h * 4];
            new FormatConvertedBitmap(source, PixelFormats.Bgra32, null, 0).CopyPixels(new Int32Rect(x, y, w, h), pixels, w * 4, 0);
            long b = 0, g = 0, r = 0;
            for (int i = 0; i < pixels.Length; i += 4)
            {
                b += pixels[i];
                g += pixels[i + 1];
                r += pixels[i + 2];
            }
            int n = w * h;
            return Color.FromRgb((byte)(r / n), (byte)(g / n), (byte)(b / n));
        }
    }
}
