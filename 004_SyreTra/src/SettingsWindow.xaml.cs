/*
 * Code-behind for the settings window: it binds a new SettingsViewModel and docks the window at
 * the bottom right of the screen each time its visibility changes. It closes on Escape, handles
 * the sequence file picker, tests the connection to the NeoLink box address, and shows a notice
 * when f.lux runs while redshift is switched on.
 */
using Evvarix;
using Evvarix.Helpers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

using System.Windows.Interop;
using System.Windows.Media.Effects;

using Microsoft.Win32;

namespace SyreTra
{
	/// <summary>
	/// Interaction logic for SettingsWindow.xaml
	/// </summary>
	public partial class SettingsWindow : Window
	{
        public SettingsWindow()
		{

			this.InitializeComponent();
            DataContext = new ViewModel.SettingsViewModel();		
        }

        /// <summary>
        /// Example: with a work area 1040 high and a window 600 high, Top is 430, leaving 10 pixels
        /// above the bottom of the work area; on a primary screen 1920 wide, Left is 1410, so the
        /// window's right edge meets the screen edge.
        /// </summary>
        public void SetWindowSizeAndPos()
        {
            this.Width = 510;
            Top = SystemParameters.WorkArea.Height - this.Height - 10;
            Left = SystemParameters.PrimaryScreenWidth - this.Width;
        }

        /// <summary>
        /// Runs on both showing and hiding, so the position and the first category are reset every
        /// time.
        /// </summary>
        private void Window_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            SetWindowSizeAndPos();
            lbCategories.SelectedIndex = 0;
        }

        private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                Close();
            }
        }



        private void btnSequencefile_Click(object sender, RoutedEventArgs e)
        {
            OpenFileDialog dlg = new OpenFileDialog();
            dlg.Filter = "XML files (*.xml)|*.xml";
            if (dlg.ShowDialog() == true)
            {
                // The view model keeps the old file unless the new one is a valid sequence file.
                (DataContext as ViewModel.SettingsViewModel).SequenceFullPath = dlg.FileName;
            }
        }

        private void btnPingNeolink_Click(object sender, RoutedEventArgs e)
        {
            // An address that IPAddress.Parse cannot read throws and is reported in the error box,
            // as is any exception from the ping.
            try
            {
                // Pings the address as typed, before OK stores it.
                bool found = BelvaBex.ColorControlDevice.ping(System.Net.IPAddress.Parse(txtIPNeolonkBox.Text));
                MessageBox.Show(found ? Properties.Resources.Connected : Properties.Resources.NotConnected, Properties.Resources.NeoLinkBox, MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (System.Exception ex)
            {
                MessageBox.Show(ex.Message, Properties.Resources.Error, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void cbRedshift_Checked(object sender, RoutedEventArgs e)
        {

        }

        private void cbRedshift_Click(object sender, RoutedEventArgs e)
        {
            // Only checking the box triggers the notice, and the box stays checked either way.
            if (cbRedshift.IsChecked == true)
            {
                if (MyMonitor.isfluxRunning())
                {
                    MessageBox.Show("f.lux is active","Info",MessageBoxButton.OK,MessageBoxImage.Information);
                }
            }

        }
    }
}
