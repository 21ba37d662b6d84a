/*
 * Window for editing the scenes and sequences of a device group held in a named sequence file. The
 * constructor only stores the group and file name and sets the title. Window_Loaded creates the
 * view model, feeds its Scenes and Sequences to the two tree items, and tree selection changes are
 * then forwarded to it.
 */
using System;
using System.Windows;
using Microsoft.Win32;

namespace SyreTra
{
  /// <summary>
  ///   Interaktionslogik für SceneDefinitionWindow.xaml
  /// </summary>
  public partial class SceneDefinitionWindow
  {
    BelvaBex.ColorControlDeviceGroups _ccd;
    String _sequenceFileName;
    SceneDefinitionViewModel _vm;
      
    public SceneDefinitionWindow(BelvaBex.ColorControlDeviceGroups ccd, String SequenceFileName)
    {
      InitializeComponent();
      _ccd = ccd;
      _sequenceFileName = SequenceFileName;
      Title = _sequenceFileName;
    }

    private void Window_Loaded(object sender, RoutedEventArgs e)
    {
      InitializeComponent();
      _vm = new SceneDefinitionViewModel(_ccd, _sequenceFileName);
      DataContext = _vm;
      if (_vm.CloseAction == null)
        _vm.CloseAction = () => { this.Close(); };
      Top = SystemParameters.PrimaryScreenHeight - Height - 10;
      Left = SystemParameters.PrimaryScreenWidth - Width;

      tviScenes.ItemsSource = _vm.Scenes;
      tviSequences.ItemsSource = _vm.Sequences;
    }

    private void trvScenes_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
    {
      // Relies on _vm, which exists only after Window_Loaded has run.
      this._vm.OnSelectedItemChanged(e.NewValue);
    }
  }
}
