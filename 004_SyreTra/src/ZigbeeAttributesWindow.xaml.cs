/*
 * Window listing one Zigbee device's attributes, grouped by cluster, for the device's short
 * address. The view model gets two callbacks: CloseAction closes the window, and
 * DisplayAttributesAction rebuilds listItems as a header row per cluster followed by that
 * cluster's attribute rows. Loading the window and pressing F5 both ask the view model to refresh
 * attributes. dgv_LoadingRow sets each row's colour and enabled state as the grid creates it.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Pelralin;
using BelvaBex;

namespace SyreTra
{
  public partial class ZigbeeAttributesWindow
  {
    /// <summary>
    /// Lets callers tell which device this window shows; it is set once in the constructor.
    /// </summary>
    public UInt16 ShortAddress { get; private set; }

    private ZigbeeAttributesViewModel vm;

    public ZigbeeAttributesWindow(ZenriRa ccd, UInt16 wAddress)
    {
      InitializeComponent();
      vm = new ZigbeeAttributesViewModel(ccd, wAddress);
      DataContext = vm;


      if (vm.CloseAction == null)
        vm.CloseAction = () => { this.Close(); };

      if (vm.DisplayAttributesAction == null)
        vm.DisplayAttributesAction = () => { this.DisplayAttributes(); };


      Top = 10;
      Left = 10;
      ShortAddress = wAddress;
      // Shows the address as four hex digits, so 4660 becomes Device 0x1234.
      Title = String.Format("Device 0x{0:X4}", wAddress);
    }

    private void DisplayAttributes ()
    {
      try
      {
        // Clearing first makes each call replace the displayed list instead of appending to it.
        vm.listItems.Clear();

        foreach (var kvpCluster in vm.Attributes)
        {
          // Cluster header row whose identifier is the cluster key in four hex digits; IsCluster
          // marks it for dgv_LoadingRow to style and disable.
          var dataItemCluster = new DataItem()
          {
            Identifier = String.Format("{0:X4}", (Int32)kvpCluster.Key),
            Name = string.Format(kvpCluster.Key.ToString()),
            Value = String.Empty,
            ReadOnly = null,
            attr = null,
            IsCluster = true
          };

          vm.listItems.Add(dataItemCluster);

          foreach (KeyValuePair<Int32, ZB_Attribute> kvpAttribute in kvpCluster.Value)
          {
            var itemAttribute = new DataItem()
            {
              Identifier = string.Format("{0:X4}:{1:X4}", ((Int32)kvpAttribute.Value.ClusterId), kvpAttribute.Value.Identifier),
              Name = kvpAttribute.Value.Name,
              Value = kvpAttribute.Value.DisplayValue,
              ReadOnly = kvpAttribute.Value.ReadOnly,
              attr = kvpAttribute.Value,
              IsCluster = false
            };
            vm.listItems.Add(itemAttribute);
          }
        }
      }
      catch (Exception e)
      {
        // Any failure while building the list is shown to the user, and rows added before the
        // failure stay in the list.
        MessageBox.Show(e.Message);
      }
    }

    private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
    {
      if (e.Key == Key.Escape)
        Close();
      if ( e.Key == Key.F5 )
      {
        vm.RefreshAttributes();
      }
    }

    private void Window_Closed(object sender, EventArgs e)
    {
      // The window is closed already: CloseWindow then only unsubscribes from ZCL errors.
      vm.CloseAction = () => { };
      vm.CloseWindow();
    }

    private void Window_Loaded(object sender, RoutedEventArgs e)
    {
      vm.RefreshAttributes();
    }

    private void dgv_LoadingRow(object sender, DataGridRowEventArgs e)
    {
      // Styling is applied as the grid creates each row; rows whose item is not a DataItem are
      // left untouched.
      var row = e.Row.Item as DataItem;
      if (row != null)
      {
        // check if item is readOnly (like manufaturer, model, serial etc...)
        if (row.IsCluster)
        { // cluster row
          e.Row.Background = new SolidColorBrush(Colors.YellowGreen);
          e.Row.FontWeight = FontWeights.Bold;
          e.Row.IsEnabled = false;
        }
        else
        { // attribute row
          e.Row.FontWeight = FontWeights.Normal;
          // Read-only attributes are white and disabled. Writable ones are yellow and enabled when
          // Status is 0, and grey and disabled otherwise. A writable row with no attribute keeps
          // the default look.
          if (row.ReadOnly == true)
          {
            e.Row.Background = new SolidColorBrush(Colors.White);
            e.Row.IsEnabled = false;
          }
          else
          { // cell is writable, display attribute status
            if (row.attr != null)
            {
              if (row.attr.Status == 0)
              {
                e.Row.Background = new SolidColorBrush(Colors.Yellow);
                e.Row.IsEnabled = true;
              }
              else
              {
                e.Row.Background = new SolidColorBrush(Colors.LightGray);
                e.Row.IsEnabled = false;
              }
            }
          }
        }
      }
    }
  }
}
