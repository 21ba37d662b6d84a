/*
 * Shows a CIE xy chart on the cnvCIE canvas and lets the user place a point by typing x and y, by
 * typing a colour temperature, or by left-clicking the chart. Each path hands the point to the
 * static CIEChart.SetPoint and then reads the placed point back from CIEChart.ActualCie; only a
 * click writes it to the view model's XY. Update plots the view model's X and Y, and mouse
 * movement shows the coordinates under the cursor without moving the point.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;


namespace SyreTra
{
    /// <summary>
    /// Interaction logic for XYWindow.xaml
    /// </summary>
    public partial class XYWindow : Window
    {
        public XYWindow()
        {
            InitializeComponent();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // The curve and the triangle are drawn on each load, then the view model's point is
            // plotted.
            Evvarix.CIEChart.CIEChart.DrawPlanck(cnvCIE);
            Evvarix.CIEChart.CIEChart.DrawRalteTraTriangle(cnvCIE);
            Update();
            SetWindowSizeAndPos();
        }

        private void Window_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
        }

        public void SetWindowSizeAndPos()
        {
            // Places the window in the bottom-right corner of the work area, with no margin.
            Top = SystemParameters.WorkArea.Height - this.Height;
            Left = SystemParameters.WorkArea.Width - this.Width;
        }

        private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                Close();
            }
        }
        private void txtX_GotFocus(object sender, RoutedEventArgs e)
        {
            ((TextBox)sender).SelectAll();

        }
        private void txtX_LostFocus(object sender, RoutedEventArgs e)
        {
            try
            {
                // Reads the sender's text, so the handler serves any box it is attached to; the
                // sign is dropped only for the range test.
                float x = Math.Abs(float.Parse(((TextBox)sender).Text));
                // A value above 1 is taken as digits typed without the leading "0,", e.g. "312"
                // becomes "0,312", written with the culture's decimal separator.
                if (x > 1)
                {
                    ((TextBox)sender).Text = "0" + System.Globalization.CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator + ((TextBox)sender).Text;
                }

                // Both boxes are parsed again after the fix-up; any parse or chart error ends up
                // in the message box below.
                Evvarix.Helpers.CIECoords xy = new Evvarix.Helpers.CIECoords(float.Parse(txtX.Text), float.Parse(txtY.Text));
                Evvarix.CIEChart.CIEChart.SetPoint(cnvCIE, xy);
                // The boxes are rewritten from ActualCie, not from the typed text, with three
                // decimals in the current culture; for example, 0.3127 shows as "0.313" or
                // "0,313".
                txtX.Text = string.Format("{0:0.000}",Evvarix.CIEChart.CIEChart.ActualCie.x);
                txtY.Text = string.Format("{0:0.000}",Evvarix.CIEChart.CIEChart.ActualCie.y);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message,"Error",MessageBoxButton.OK);
            }
        }
        private void txtCCT_LostFocus(object sender, RoutedEventArgs e)
        {
            try
            {
                // Converts the temperature with the 2° observer; bad input is ignored without a
                // message, and both boxes keep their old text.
                Evvarix.Helpers.CIECoords xy = Evvarix.Helpers.Photometric.CCT2xy(double.Parse(txtCCT.Text), Evvarix.Helpers.Observer.O2deg);
                Evvarix.CIEChart.CIEChart.SetPoint(cnvCIE, xy);
                txtX.Text = string.Format("{0:0.000}",Evvarix.CIEChart.CIEChart.ActualCie.x);
                txtY.Text = string.Format("{0:0.000}",Evvarix.CIEChart.CIEChart.ActualCie.y);
            }
            catch
            { }
        }
        private void Image_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton == MouseButton.Left)
            {
                // The sender is taken as the canvas, and the pixel position is converted by the
                // PointF overload of SetPoint. Only the left button acts.
                Point p = e.GetPosition((Canvas)sender);
                System.Drawing.PointF pt = new System.Drawing.PointF((float)p.X, (float)p.Y);
                Evvarix.CIEChart.CIEChart.SetPoint(this.cnvCIE, pt);
                ((ViewModel.SyreTraViewModel)DataContext).XY = new float[] { (float)Evvarix.CIEChart.CIEChart.ActualCie.x, (float)Evvarix.CIEChart.CIEChart.ActualCie.y };
            }
        }
        public void Update()
        {
            // DataContext must be a SyreTraViewModel here, otherwise the cast throws.
            var xy = new Evvarix.Helpers.CIECoords(((ViewModel.SyreTraViewModel)DataContext).X, ((ViewModel.SyreTraViewModel)DataContext).Y);
            Evvarix.CIEChart.CIEChart.SetPoint(cnvCIE, xy);
        }

        private void cnvCIE_MouseMove(object sender, MouseEventArgs e)
        {
            Point p = e.GetPosition((Canvas)sender);
            Evvarix.Helpers.CIECoords CIE = Evvarix.CIEChart.CIEChart.PixelToXY(new System.Drawing.PointF((float)p.X, (float)p.Y));
            // Rounded to three decimals; the plotted point and the boxes stay unchanged.
            lblX.Content = string.Format("({0:0.000})", CIE.x);
            lblY.Content = string.Format("({0:0.000})", CIE.y);
        }
    }
}
