/*
 * Builds a SceneSetupViewModel from the given Evvarix.SyreTra object and uses it as the window's
 * DataContext. On load, it docks the window at the bottom-right of the work area and sizes four
 * group boxes to the window. Text boxes select all their text on focus, and a value above 1 gets
 * "0," put in front of it.
 */
using System;
using System.Windows;
using SyreTra.ViewModel;
using Evvarix;
namespace SyreTra {
    /// <summary>
    /// Interaction logic for SceneSetupWindow.xaml
    /// </summary>
    public partial class SceneSetupWindow : Window {
        private SceneSetupViewModel _vm;
        public SceneSetupWindow(Evvarix.SyreTra syreTra) {
            InitializeComponent();
            _vm = new SceneSetupViewModel(syreTra);
            this.DataContext = _vm;
        }

        

        private void Window_Loaded(object sender, RoutedEventArgs e) {
            SetWindowSizeAndPos();
        }

        public void SetWindowSizeAndPos() {
            this.Top = SystemParameters.WorkArea.Height - this.Height;
            this.Left = SystemParameters.WorkArea.Width - this.Width;
            // Leaves a 25 px margin; the other three groups copy this width.
            grpAddress.Width = this.ActualWidth - 25;
            grpSceneType.Width = grpAddress.Width;
            grpAction.Width = grpAddress.Width;
            grpSettings.Width = grpAddress.Width;

        }

        private void txtX_GotFocus(object sender, RoutedEventArgs e) {
            (sender as System.Windows.Controls.TextBox).SelectAll();
        }

        private void txtX_LostFocus(object sender, RoutedEventArgs e) {
            try {
                // For example, "5" parses to 5, which is above 1, so the text becomes "0,5".
                float temp = Math.Abs(float.Parse((sender as System.Windows.Controls.TextBox).Text));
                if (temp > 1) {
                    (sender as System.Windows.Controls.TextBox).Text = "0," + (sender as System.Windows.Controls.TextBox).Text;
                }

            } catch (Exception ex) {
                // Text that cannot be parsed, such as empty input, shows the message and is left
                // unchanged.
                MessageBox.Show(ex.Message, "Error", MessageBoxButton.OK);
            }
        }
    }
}
