/*
 * Small window docked at the bottom right of the screen; its width follows the view model's mode,
 * it recomputes size and position whenever its visibility changes, and it closes on Escape.
 */
using System.Windows;
using System.Windows.Input;

namespace SyreTra
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            InitializeComponent();

        }

        private void Window_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            SetWindowSizeAndPos();
        }

        public void SetWindowSizeAndPos()
        {
            // CCT mode gives 130 with the DT cycle enabled and 200 without; any other mode gives
            // 300.
            if (((ViewModel.SyreTraViewModel)DataContext).SyreTraMode == ViewModel.SyreTraMode.CCT)
            {
                if (((ViewModel.SyreTraViewModel)DataContext).DTCycleEnabled)
                {
                    Width = 130;
                }
                else
                {
                    Width = 200;
                }
            }
            else
            {
                Width = 300;
            }

            // Width is set first so that Left uses it; for example, a 1040-pixel work area and
            // Height 100 put Top at 930.
            Top = System.Windows.SystemParameters.WorkArea.Height - Height - 10;
            Left = SystemParameters.PrimaryScreenWidth - Width;
        }

        private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                Close();
            }
        }
    }
}
