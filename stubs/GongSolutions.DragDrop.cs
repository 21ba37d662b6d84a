// Stand-in for the drag and drop library GongSolutions.Wpf.DragDrop (gong-wpf-dragdrop 1.x, not
// served by the registry). Only what the program uses: IDropTarget, IDropInfo,
// DragDrop.DefaultDropHandler and the attached properties IsDragSource, IsDropTarget and
// DropHandler, which route WPF's own drag and drop (System.Windows.DragDrop) to the handler.
// A drag started on an IsDragSource ItemsControl carries the item under the mouse, or a List<T>
// of the selected items when that item is one of several selected; a drag from outside (files)
// carries WPF's IDataObject. VisualTarget is the element that holds IsDropTarget.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;

namespace GongSolutions.Wpf.DragDrop
{
    public interface IDropTarget
    {
        void DragOver(IDropInfo dropInfo);
        void Drop(IDropInfo dropInfo);
    }

    public interface IDropInfo
    {
        object Data { get; }
        UIElement VisualTarget { get; }
        DragDropEffects Effects { get; set; }
        string DestinationText { get; set; }
    }

    internal class DropInfo : IDropInfo
    {
        public object Data { get; set; }
        public UIElement VisualTarget { get; set; }
        public DragDropEffects Effects { get; set; }
        public string DestinationText { get; set; }
        /// <summary>The IsDragSource control the drag started on; null for drags from outside.</summary>
        internal ItemsControl DragSource;
    }

    /// <summary>
    /// Used for targets without a DropHandler: moves the dragged items into the target list when
    /// its ItemsSource is a modifiable list of a matching item type.
    /// </summary>
    internal class DefaultDropHandler : IDropTarget
    {
        public void DragOver(IDropInfo dropInfo)
        {
            DropInfo info = dropInfo as DropInfo;
            dropInfo.Effects = (info != null && info.DragSource != null && TargetList(info) != null)
                ? DragDropEffects.Move : DragDropEffects.None;
        }

        public void Drop(IDropInfo dropInfo)
        {
            DropInfo info = dropInfo as DropInfo;
            IList target = info == null || info.DragSource == null ? null : TargetList(info);
            if (target == null)
                return;
            IList source = info.DragSource.ItemsSource as IList;
            foreach (object item in Items(info.Data))
            {
                if (source != null && !source.IsFixedSize)
                    source.Remove(item);
                // This stub always appends dropped items at the end of the target list; the
                // library's default handler inserts them at the position under the mouse.
                target.Add(item);
            }
        }

        private static IEnumerable<object> Items(object data)
        {
            return (data is IList) ? ((IList)data).Cast<object>() : new[] { data };
        }

        private static IList TargetList(DropInfo info)
        {
            ItemsControl itemsControl = info.VisualTarget as ItemsControl;
            IList list = itemsControl == null ? null : itemsControl.ItemsSource as IList;
            if (list == null || list.IsFixedSize || list.IsReadOnly)
                return null;
            Type listType = list.GetType().GetInterfaces()
                .FirstOrDefault(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IList<>));
            Type itemType = listType == null ? typeof(object) : listType.GetGenericArguments()[0];
            return Items(info.Data).All(o => itemType.IsInstanceOfType(o)) ? list : null;
        }
    }

    public static class DragDrop
    {
        private const string DataFormat = "GongSolutions.Wpf.DragDrop";
        private static readonly IDropTarget _defaultDropHandler = new DefaultDropHandler();
        private static Point _dragStartPosition;
        private static object _dragItem;
        private static ItemsControl _dragSource;

        public static IDropTarget DefaultDropHandler
        {
            get { return _defaultDropHandler; }
        }

        public static readonly DependencyProperty IsDragSourceProperty = DependencyProperty.RegisterAttached(
            "IsDragSource", typeof(bool), typeof(DragDrop), new UIPropertyMetadata(false, IsDragSourceChanged));

        public static readonly DependencyProperty IsDropTargetProperty = DependencyProperty.RegisterAttached(
            "IsDropTarget", typeof(bool), typeof(DragDrop), new UIPropertyMetadata(false, IsDropTargetChanged));

        public static readonly DependencyProperty DropHandlerProperty = DependencyProperty.RegisterAttached(
            "DropHandler", typeof(IDropTarget), typeof(DragDrop));

        public static bool GetIsDragSource(UIElement target) { return (bool)target.GetValue(IsDragSourceProperty); }
        public static void SetIsDragSource(UIElement target, bool value) { target.SetValue(IsDragSourceProperty, value); }
        public static bool GetIsDropTarget(UIElement target) { return (bool)target.GetValue(IsDropTargetProperty); }
        public static void SetIsDropTarget(UIElement target, bool value) { target.SetValue(IsDropTargetProperty, value); }
        public static IDropTarget GetDropHandler(UIElement target) { return (IDropTarget)target.GetValue(DropHandlerProperty); }
        public static void SetDropHandler(UIElement target, IDropTarget value) { target.SetValue(DropHandlerProperty, value); }

        private static void IsDragSourceChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            UIElement element = (UIElement)d;
            element.PreviewMouseLeftButtonDown -= DragSource_PreviewMouseLeftButtonDown;
            element.PreviewMouseMove -= DragSource_PreviewMouseMove;
            if ((bool)e.NewValue)
            {
                element.PreviewMouseLeftButtonDown += DragSource_PreviewMouseLeftButtonDown;
                element.PreviewMouseMove += DragSource_PreviewMouseMove;
            }
        }

        private static void IsDropTargetChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            UIElement element = (UIElement)d;
            element.AllowDrop = (bool)e.NewValue;
            element.PreviewDragEnter -= DropTarget_PreviewDragOver;
            element.PreviewDragOver -= DropTarget_PreviewDragOver;
            element.PreviewDrop -= DropTarget_PreviewDrop;
            if ((bool)e.NewValue)
            {
                element.PreviewDragEnter += DropTarget_PreviewDragOver;
                element.PreviewDragOver += DropTarget_PreviewDragOver;
                element.PreviewDrop += DropTarget_PreviewDrop;
            }
        }

        private static void DragSource_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Remembers the item under the mouse; the drag starts once the mouse has moved far enough.
            _dragItem = null;
            ItemsControl itemsControl = sender as ItemsControl;
            DependencyObject container = itemsControl == null ? null
                : ItemsControl.ContainerFromElement(itemsControl, e.OriginalSource as DependencyObject);
            if (container != null)
            {
                _dragItem = itemsControl.ItemContainerGenerator.ItemFromContainer(container);
                _dragStartPosition = e.GetPosition(itemsControl);
            }
        }

        private static void DragSource_PreviewMouseMove(object sender, MouseEventArgs e)
        {
            ItemsControl itemsControl = sender as ItemsControl;
            if (_dragItem == null || itemsControl == null || e.LeftButton != MouseButtonState.Pressed)
                return;
            Vector moved = e.GetPosition(itemsControl) - _dragStartPosition;
            if (Math.Abs(moved.X) < SystemParameters.MinimumHorizontalDragDistance &&
                Math.Abs(moved.Y) < SystemParameters.MinimumVerticalDragDistance)
                return;

            object data = _dragItem;
            IList selected = itemsControl is ListBox ? ((ListBox)itemsControl).SelectedItems
                : itemsControl is MultiSelector ? ((MultiSelector)itemsControl).SelectedItems : null;
            if (selected != null && selected.Count > 1 && selected.Contains(_dragItem))
            {
                Type itemType = _dragItem.GetType();
                if (selected.Cast<object>().Any(o => o == null || o.GetType() != itemType))
                    itemType = typeof(object);
                IList list = (IList)Activator.CreateInstance(typeof(List<>).MakeGenericType(itemType));
                foreach (object o in selected)
                    list.Add(o);
                data = list;
            }
            _dragItem = null;
            _dragSource = itemsControl;
            try
            {
                System.Windows.DragDrop.DoDragDrop(itemsControl, new DataObject(DataFormat, data),
                    DragDropEffects.Copy | DragDropEffects.Move);
            }
            finally
            {
                _dragSource = null;
            }
        }

        private static DropInfo CreateDropInfo(object sender, DragEventArgs e)
        {
            DropInfo info = new DropInfo();
            info.Data = e.Data.GetDataPresent(DataFormat) ? e.Data.GetData(DataFormat) : e.Data;
            info.VisualTarget = (UIElement)sender;
            info.Effects = DragDropEffects.None;
            info.DragSource = e.Data.GetDataPresent(DataFormat) ? _dragSource : null;
            return info;
        }

        private static IDropTarget HandlerOf(object sender)
        {
            return GetDropHandler((UIElement)sender) ?? DefaultDropHandler;
        }

        private static void DropTarget_PreviewDragOver(object sender, DragEventArgs e)
        {
            DropInfo info = CreateDropInfo(sender, e);
            HandlerOf(sender).DragOver(info);
            e.Effects = info.Effects & e.AllowedEffects;
            e.Handled = true;
        }

        private static void DropTarget_PreviewDrop(object sender, DragEventArgs e)
        {
            DropInfo info = CreateDropInfo(sender, e);
            IDropTarget handler = HandlerOf(sender);
            handler.DragOver(info);
            handler.Drop(info);
            e.Effects = info.Effects & e.AllowedEffects;
            e.Handled = true;
        }
    }
}
