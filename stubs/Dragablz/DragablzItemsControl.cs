// Stand-in for the Dragablz library: DragablzItemsControl, an items control whose items the user
// puts in a new order by dragging them, with its item container, its position monitor and the drag
// and order events.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace Dragablz
{
    public delegate void DragablzDragStartedEventHandler(object sender, DragablzDragStartedEventArgs e);

    public delegate void DragablzDragCompletedEventHandler(object sender, DragablzDragCompletedEventArgs e);

    public delegate void OrderChangedEventHandler(object sender, OrderChangedEventArgs e);

    public class DragablzDragStartedEventArgs : RoutedEventArgs
    {
        internal DragablzDragStartedEventArgs(RoutedEvent routedEvent, DragablzItem dragablzItem) : base(routedEvent, dragablzItem)
        {
            DragablzItem = dragablzItem;
        }

        public DragablzItem DragablzItem { get; }

        protected override void InvokeEventHandler(Delegate genericHandler, object genericTarget)
        {
            ((DragablzDragStartedEventHandler)genericHandler)(genericTarget, this);
        }
    }

    public class DragablzDragCompletedEventArgs : RoutedEventArgs
    {
        internal DragablzDragCompletedEventArgs(RoutedEvent routedEvent, DragablzItem dragablzItem) : base(routedEvent, dragablzItem)
        {
            DragablzItem = dragablzItem;
        }

        public DragablzItem DragablzItem { get; }

        protected override void InvokeEventHandler(Delegate genericHandler, object genericTarget)
        {
            ((DragablzDragCompletedEventHandler)genericHandler)(genericTarget, this);
        }
    }

    /// <summary>NewOrder holds the control's items in their displayed order, top first.</summary>
    public class OrderChangedEventArgs : EventArgs
    {
        internal OrderChangedEventArgs(object[] newOrder)
        {
            NewOrder = newOrder;
        }

        public object[] NewOrder { get; }
    }

    /// <summary>
    /// The monitor for the control's vertical stack of items, told by a DragablzItemsControl whenever
    /// the displayed order of its items changes.
    /// </summary>
    public sealed class VerticalPositionMonitor
    {
        public event OrderChangedEventHandler? OrderChanged;

        internal void OnOrderChanged(object sender, object[] newOrder)
        {
            OrderChanged?.Invoke(sender, new OrderChangedEventArgs(newOrder));
        }
    }

    /// <summary>
    /// Shows its items in a vertical stack. The items collection itself is never reordered: the control
    /// keeps its own display order, which a drag changes live as the dragged item passes over others.
    /// New items join at the bottom. PositionMonitor's OrderChanged reports the display order after
    /// each drag only, as the library does; adding or removing items raises nothing.
    /// </summary>
    public class DragablzItemsControl : ItemsControl
    {
        private readonly List<object> _order = new List<object>();

        public DragablzItemsControl()
        {
            ItemsPanel = new ItemsPanelTemplate(new FrameworkElementFactory(typeof(DragablzStackPanel)));
        }

        public VerticalPositionMonitor? PositionMonitor { get; set; }

        internal int DisplayIndexOf(DependencyObject container)
        {
            return _order.IndexOf(ItemContainerGenerator.ItemFromContainer(container));
        }

        /// <summary>
        /// Moves the dragged item past every item whose middle the pointer has crossed, so items of
        /// different heights do not swap back and forth.
        /// </summary>
        internal void MoveDuringDrag(DragablzItem dragged, Point pointer)
        {
            int draggedIndex = DisplayIndexOf(dragged);
            Panel panel = (Panel)VisualTreeHelper.GetParent(dragged);
            Point inPanel = TranslatePoint(pointer, panel);
            int newIndex = draggedIndex;
            foreach (UIElement child in panel.Children)
            {
                int index = DisplayIndexOf(child);
                Rect bounds = child.TransformToAncestor(panel).TransformBounds(new Rect(child.RenderSize));
                double middle = bounds.Top + bounds.Height / 2;
                if (index > draggedIndex && inPanel.Y > middle)
                {
                    newIndex = Math.Max(newIndex, index);
                }
                else if (index < draggedIndex && inPanel.Y < middle)
                {
                    newIndex = Math.Min(newIndex, index);
                }
            }
            if (newIndex != draggedIndex)
            {
                object item = _order[draggedIndex];
                _order.RemoveAt(draggedIndex);
                _order.Insert(newIndex, item);
                panel.InvalidateArrange();
            }
        }

        internal void ReportOrder()
        {
            PositionMonitor?.OnOrderChanged(this, _order.ToArray());
        }

        protected override DependencyObject GetContainerForItemOverride()
        {
            return new DragablzItem();
        }

        protected override void OnItemsChanged(NotifyCollectionChangedEventArgs e)
        {
            base.OnItemsChanged(e);
            List<object> items = Items.Cast<object>().ToList();
            // Items still present keep their place; new ones go to the bottom.
            _order.RemoveAll(item => !items.Contains(item));
            foreach (object item in items)
            {
                if (!_order.Contains(item))
                {
                    _order.Add(item);
                }
            }
        }
    }

    /// <summary>
    /// The item container. A press and a move past the system drag distance start a drag: the item
    /// follows the pointer through the list until the button is released.
    /// </summary>
    public class DragablzItem : ContentControl
    {
        public static readonly RoutedEvent DragStarted = EventManager.RegisterRoutedEvent(
            nameof(DragStarted), RoutingStrategy.Bubble, typeof(DragablzDragStartedEventHandler), typeof(DragablzItem));

        public static readonly RoutedEvent DragCompleted = EventManager.RegisterRoutedEvent(
            nameof(DragCompleted), RoutingStrategy.Bubble, typeof(DragablzDragCompletedEventHandler), typeof(DragablzItem));

        private Point? _pressPoint;
        private bool _isDragging;

        static DragablzItem()
        {
            BackgroundProperty.OverrideMetadata(typeof(DragablzItem), new FrameworkPropertyMetadata(Brushes.Transparent));
        }

        public DragablzItem()
        {
            FrameworkElementFactory presenter = new FrameworkElementFactory(typeof(ContentPresenter));
            FrameworkElementFactory border = new FrameworkElementFactory(typeof(Border));
            border.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(BackgroundProperty));
            border.SetValue(Border.PaddingProperty, new TemplateBindingExtension(PaddingProperty));
            border.AppendChild(presenter);
            Template = new ControlTemplate(typeof(DragablzItem)) { VisualTree = border };
        }

        private DragablzItemsControl? Owner
        {
            get { return ItemsControl.ItemsControlFromItemContainer(this) as DragablzItemsControl; }
        }

        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonDown(e);
            _pressPoint = e.GetPosition(Owner);
            CaptureMouse();
            e.Handled = true;
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            DragablzItemsControl owner = Owner!;
            if (_pressPoint == null || !IsMouseCaptured)
            {
                return;
            }
            Point pointer = e.GetPosition(owner);
            if (!_isDragging)
            {
                if (Math.Abs(pointer.Y - _pressPoint.Value.Y) < SystemParameters.MinimumVerticalDragDistance
                    && Math.Abs(pointer.X - _pressPoint.Value.X) < SystemParameters.MinimumHorizontalDragDistance)
                {
                    return;
                }
                _isDragging = true;
                Opacity = 0.6;
                RaiseEvent(new DragablzDragStartedEventArgs(DragStarted, this));
            }
            owner.MoveDuringDrag(this, pointer);
        }

        protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonUp(e);
            if (IsMouseCaptured)
            {
                ReleaseMouseCapture();
            }
        }

        protected override void OnLostMouseCapture(MouseEventArgs e)
        {
            base.OnLostMouseCapture(e);
            _pressPoint = null;
            if (!_isDragging)
            {
                return;
            }
            _isDragging = false;
            Opacity = 1;
            RaiseEvent(new DragablzDragCompletedEventArgs(DragCompleted, this));
            Owner?.ReportOrder();
        }
    }

    /// <summary>The items panel: stacks the containers top to bottom in the owner's display order.</summary>
    internal class DragablzStackPanel : Panel
    {
        protected override Size MeasureOverride(Size availableSize)
        {
            Size measure = new Size(availableSize.Width, double.PositiveInfinity);
            double width = 0;
            double height = 0;
            foreach (UIElement child in InternalChildren)
            {
                child.Measure(measure);
                width = Math.Max(width, child.DesiredSize.Width);
                height += child.DesiredSize.Height;
            }
            return new Size(width, height);
        }

        protected override Size ArrangeOverride(Size finalSize)
        {
            DragablzItemsControl owner = (DragablzItemsControl)ItemsControl.GetItemsOwner(this);
            IEnumerable<UIElement> children = InternalChildren.Cast<UIElement>()
                .OrderBy(child => owner.DisplayIndexOf(child));
            double top = 0;
            foreach (UIElement child in children)
            {
                child.Arrange(new Rect(0, top, finalSize.Width, child.DesiredSize.Height));
                top += child.DesiredSize.Height;
            }
            return finalSize;
        }
    }
}
