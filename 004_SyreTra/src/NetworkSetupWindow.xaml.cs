/*
 * Builds the network setup window, gives it a NetworkSetupViewModel as its DataContext, and sends
 * keyboard and double-click actions on its lists to that view model. Each time the window is shown
 * or hidden, it is moved to the bottom-right of the work area and the step list goes back to its
 * first entry. Any exception from a view model action is shown in an error message box instead of
 * being passed up, and Escape closes the window.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace SyreTra
{
    /// <summary>
    /// Interaction logic for NetworkSetupWindow.xaml
    /// </summary>
    public partial class NetworkSetupWindow : Window
    {
        public NetworkSetupWindow()
        {
            InitializeComponent();
            // The event handlers below read the view model back from DataContext, so it must be
            // set here, after InitializeComponent.
            this.DataContext = new NetworkSetupViewModel();
        }

        /// <summary>
        /// SourceInitialized fires after the constructor, so the view model is already in place
        /// when ViewName is set.
        /// </summary>
        private void Window_SourceInitialized(object sender, EventArgs e)
        {
            (this.DataContext as NetworkSetupViewModel).ViewName = "GridView";
        }

        public void SetWindowSizeAndPos()
        {
            this.Width = 600d;
            // Width is set before Left is computed, and Height keeps its current value. For
            // example, with a 1040×1920 work area and Height 500, Top is 1040 - 500 - 10 = 530 and
            // Left is 1920 - 600 = 1320.
            this.Top = SystemParameters.WorkArea.Height - this.Height - 10d;
            this.Left = SystemParameters.WorkArea.Width - this.Width;
        }

        private void Window_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // This runs on every visibility change, both hiding and showing, so the window is
            // placed again each time it reappears.
            SetWindowSizeAndPos();

            lbSteps.SelectedIndex = 0;                  // refreshes content of window
        }

        #region Event Handlers


        //Key Preview events
        private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            //If the escape key is pressed, close the Window.
            if (e.Key == Key.Escape)
            {
                this.Close();
            }
        }

        private void txtGroupID_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            // Only the last character of the composed text is checked. char.IsNumber also accepts
            // Unicode numeric characters other than 0–9, and setting Handled drops the input.
            if (!char.IsNumber(e.Text, e.Text.Length - 1))
                e.Handled = true;
        }

        private void lbLights1_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            try
            {
                // Pressing Return here does the same thing as double-clicking the same list below.
                if (e.Key == Key.Return)
                {
                    (this.DataContext as NetworkSetupViewModel).DisplayPropertiesWindow();

                }
            }
            catch (Exception ex)
            {
                // The OK/Cancel result is ignored, so either button just closes the message.
                MessageBox.Show(ex.Message, Properties.Resources.Error, MessageBoxButton.OKCancel, MessageBoxImage.Error);
            }
        }

        private void lbLights2_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            try
            {
                if (e.Key == Key.Return)
                {
                    (this.DataContext as NetworkSetupViewModel).IdentifyLight();

                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, Properties.Resources.Error, MessageBoxButton.OKCancel, MessageBoxImage.Error);
            }
        }

        private void lbGroups3_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            try
            {
                if (e.Key == Key.Return)
                {
                    (this.DataContext as NetworkSetupViewModel).IdentifyGroup();

                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, Properties.Resources.Error, MessageBoxButton.OKCancel, MessageBoxImage.Error);
            }
        }

        //Mouse Double-Click Events

        private void lbLights1_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            try
            {
                (this.DataContext as NetworkSetupViewModel).DisplayPropertiesWindow();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, Properties.Resources.Error, MessageBoxButton.OKCancel, MessageBoxImage.Error);
            }
        }

        private void lbLights2_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            try
            {
                (this.DataContext as NetworkSetupViewModel).IdentifyLight();

            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, Properties.Resources.Error, MessageBoxButton.OKCancel, MessageBoxImage.Error);
            }
        }

        private void lbGroups3_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            try
            {
                (this.DataContext as NetworkSetupViewModel).IdentifyGroup();

            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, Properties.Resources.Error, MessageBoxButton.OKCancel, MessageBoxImage.Error);
            }
        }

        #endregion

        private void lbSteps_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
        }
    }
}
