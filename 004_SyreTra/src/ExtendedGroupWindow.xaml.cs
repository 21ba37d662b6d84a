/*
 * Opens a window bound to a new ExtendedGroupViewModel for the given SyreTra instance. If the view
 * model has no close callback, it supplies one that closes this window. The window is placed 10
 * units in from the bottom-right corner of the work area.
 */
using System.Windows;
using System.Windows.Controls;

namespace SyreTra
{
    /// <summary>
    /// Interaction logic for ExtendedGroupWindow.xaml
    /// </summary>
    public partial class ExtendedGroupWindow : Window
    {
        public ExtendedGroupWindow(Evvarix.SyreTra syreTra)
        {
            InitializeComponent();

            var viewModel = new ExtendedGroupViewModel(syreTra);
            this.DataContext = viewModel;
            if (viewModel.CloseAction == null)
                viewModel.CloseAction = new System.Action(() => this.Close());
            this.Top = SystemParameters.WorkArea.Height - this.Height - 10;
            this.Left = SystemParameters.WorkArea.Width - this.Width - 10;
        }
    }
}
