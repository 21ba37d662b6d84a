/*
 * Window for a controller's Zigbee networks that refreshes the network list when loaded and
 * exposes the view model's HasNetworkChanged for the caller to read.
 */
using System.Windows;
using SyreTra;
using BelvaBex;

namespace SyreTra
{
  public partial class ZigbeeNetworksWindow
  {
    private ZigbeeNetworksViewModel vm;

    public bool HasNetworkChanged { get { return vm.HasNetworkChanged; } }

    public ZigbeeNetworksWindow(ZenriRa ccd)
    {
      InitializeComponent();
      vm = new ZigbeeNetworksViewModel(ccd);
      DataContext = vm;


      if (vm.CloseAction == null)
        vm.CloseAction = () => { this.Close(); };
      // The vertical position uses the work area, which excludes the taskbar, while the horizontal
      // position uses the full primary screen width.
      Top = SystemParameters.WorkArea.Height - this.Height - 10;
      Left = SystemParameters.PrimaryScreenWidth - this.Width;

    }

    private void Window_Loaded(object sender, System.Windows.RoutedEventArgs e)
    {
      vm.RefreshNetworks();
    }
  }
}
