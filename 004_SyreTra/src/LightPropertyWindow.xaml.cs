/*
 * Property window for one light that builds a LightPropertyViewModel from the device data and
 * controller and lets it close the window through CloseAction. Loading calls IdentifyLight with
 * 100 and closing calls it with 0, and both swallow any exception.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using SyreTra;
using BelvaBex;

namespace SyreTra
{
  public partial class LightPropertyWindow
  {
    public LightPropertyWindow(DeviceData d, ColorControlDevice ccd)
    {
      InitializeComponent();
      LightPropertyViewModel dc = new LightPropertyViewModel(d, ccd);
      DataContext = dc;
      // Supplies a close callback only when the view model has none of its own.
      if (dc.CloseAction == null)
        dc.CloseAction = () => { this.Close();};
      Title = SyreTra.Properties.Resources.Properties + " - " + d.AddressHex;
      // Uses the XAML-declared size to place the window 10 pixels above the bottom edge and flush
      // with the right edge of the primary screen.
      this.Top = SystemParameters.PrimaryScreenHeight - Height - 10;
      this.Left = SystemParameters.PrimaryScreenWidth - Width;
    }

    private void txtX_PreviewTextInput(object sender, TextCompositionEventArgs e)
    {
      // Rejects input whose first character is neither a digit nor punctuation. Otherwise it
      // rejects the key only if the box already holds text that fails to parse as a decimal. The
      // check runs on the text before the new character is added, so typing 5 into 1.2 passes
      // because 1.2 parses.
      if (!Char.IsNumber(e.Text[0]) && !Char.IsPunctuation(e.Text[0]))
      {
        e.Handled = true;
      }
      else
      {
        decimal d;
        if ((sender as TextBox).Text.Length > 0 )
        {
          if ( !decimal.TryParse((sender as TextBox).Text, out d) )
            e.Handled = true;
        }
      }
    }

    private void Window_Loaded(object sender, RoutedEventArgs e)
    {

      try
      {
        (this.DataContext as LightPropertyViewModel).IdentifyLight(100);
        txtX.Focus();
      }
      catch{};
    }

    private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
    {
      try
      {
        (this.DataContext as LightPropertyViewModel).IdentifyLight(0);
      }
      catch { };
    }

    private void txtX_GotFocus(object sender, RoutedEventArgs e)
    {
      // Selects all the text on focus so that typing replaces the current value.
      if (sender is TextBox)
        (sender as TextBox).Select(0, (sender as TextBox).Text.Length);
    }
  }
}
