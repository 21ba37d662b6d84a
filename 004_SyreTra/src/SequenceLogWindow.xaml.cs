/*
 * Log window at the top-right of the primary screen that hides instead of closing when the user
 * closes it or presses Escape. Only the public Close removes that guard and really closes it.
 * AddLogEntry may be called from any thread and re-invokes itself on the UI thread.
 */
using System.Windows;
using System.Windows.Input;
using SyreTra;

namespace SyreTra
{
  public partial class SequenceLogWindow
  {
    public SequenceLogWindow()
    {
      InitializeComponent();
      Top = 10;
      Left = SystemParameters.PrimaryScreenWidth - this.Width - 10;
    }

    private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
    {
      if (e.Key == Key.Escape)
        Hide();
    }

    private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
    {
      e.Cancel = true; // cancel any closing request and just hide the window
      Hide();
    }

    public void Close()
    {
      // Detaching the handler first stops Window_Closing from cancelling this close.
      Closing -= Window_Closing; // remove handler, allow close
      base.Close();
    }

    private void btnClear_Click(object sender, RoutedEventArgs e)
    {
      txtLog.Clear();
    }

    public void AddLogEntry(string logEntry)
    {
      if (!Application.Current.CheckAccess())
      {
        Application.Current.Dispatcher.Invoke(() => AddLogEntry(logEntry));
        return;
      }
      // Clears the box once it exceeds 10000 characters, so it never holds much more than that
      // plus one entry. Entries are appended as given, with no separator added.
      if (txtLog.Text.Length > 10000)
        txtLog.Clear();
      txtLog.AppendText(logEntry);
      txtLog.ScrollToEnd();
    }
  }
}
