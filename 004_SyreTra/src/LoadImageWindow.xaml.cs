/*
 * Lets the user take a color from the picker control, either the color at a single point or the
 * picker's color for a rectangle dragged over the image, and stores it as three RGB bytes in the
 * view model. Mouse down records the drag start, mouse move redraws a dashed box on the canvas
 * while the left button is held, and mouse up reads the color. The _isAreaSelected flag carries
 * state between these handlers. Escape discards the box.
 */
using ColorPickerControls;
using SyreTra.ViewModel;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;

namespace SyreTra {
    /// <summary>
    /// Interaction logic for LoadImageWindow.xaml
    /// </summary>
    public partial class LoadImageWindow : Window {
        /// <summary>
        /// View model used as DataContext; the constructor also gives it the picker and the
        /// tbAverage text block.
        /// </summary>
        private LoadImageViewModel dc;
        private Point _startPoint;
        private Rectangle _selectedArea;
        /// <summary>
        /// Set only by Draw. Cleared on mouse down and on Escape, so a click without a drag reads
        /// the point color.
        /// </summary>
        private bool _isAreaSelected;

        public LoadImageWindow() {
            InitializeComponent();
            dc = new LoadImageViewModel();
            this.DataContext = dc;
            dc._colorPicker = picker1;
            dc._tbAverage = tbAverage;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e) {
            SetWindowSizeAndPos();
        }

        public void SetWindowSizeAndPos() {
            // Docks the window at the bottom-right corner of the screen's work area.
            this.Top = SystemParameters.WorkArea.Height - this.Height;
            this.Left = SystemParameters.WorkArea.Width - this.Width;
        }

        private void picker1_MouseDown(object sender, MouseButtonEventArgs e) {
            _isAreaSelected = false;
            _startPoint = e.GetPosition(cnvImage);

        }

        private void picker1_MouseMove(object sender, MouseEventArgs e) {
            if (e.LeftButton == MouseButtonState.Pressed) {
                Draw(e.GetPosition(cnvImage));
            }
        }

        private void picker1_MouseUp(object sender, MouseButtonEventArgs e) {
            if (_selectedArea != null && _isAreaSelected) {
                // The area is rebuilt from the drawn rectangle's top-left corner and its size.
                Point corner = new Point(Canvas.GetLeft(_selectedArea), Canvas.GetTop(_selectedArea));
                // For example, a corner of (10,20) and a size of 30x40 gives the rect
                // (10,20)-(40,60).
                picker1.SelectedArea = new Rect(corner, new Point(corner.X + _selectedArea.ActualWidth, corner.Y + _selectedArea.ActualHeight));
                Color c = picker1.SelectedAreaColor;
                dc.rgb = new byte[] { c.R, c.G, c.B };
            } else {
                Color c = picker1.SelectedColor;
                dc.rgb = new byte[] { c.R, c.G, c.B };
            }
        }

        private void Draw(Point m) {
            // Clearing first keeps only one box on the canvas while dragging.
            cnvImage.Children.Clear();
            _selectedArea = new Rectangle();
            // Abs keeps the size positive when dragging up or left, and the corner is the smaller
            // of start and mouse position, so the box lies between the two points.
            _selectedArea.Width = Math.Abs(_startPoint.X - m.X);
            _selectedArea.Height = Math.Abs(_startPoint.Y - m.Y);
            _selectedArea.SetValue(Canvas.LeftProperty, Math.Min(_startPoint.X, m.X));
            _selectedArea.SetValue(Canvas.TopProperty, Math.Min(_startPoint.Y, m.Y));
            
            // The outline is a dashed black line, 2 px thick.
            SolidColorBrush b = new SolidColorBrush();
            b.Color = Colors.Black;
            _selectedArea.StrokeThickness = 2;
            _selectedArea.Stroke = b;
            _selectedArea.StrokeDashArray = new DoubleCollection() { 2};
            cnvImage.Children.Add(_selectedArea);
            _isAreaSelected = true;
        }

        private void Window_KeyUp(object sender, KeyEventArgs e) {
            // Removes the box and clears the flag, so the next mouse up reads the point color.
            if (e.Key == Key.Escape) {
                cnvImage.Children.Clear();
                _selectedArea = null;
                _isAreaSelected = false;
            }
        }
    }
}
