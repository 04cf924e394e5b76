// Stand-in for the ChromeTabs WPF tab-strip library: a plain WPF control with only what this program binds.
// A TabControl whose default template (Themes/Generic.xaml) shows a horizontal strip of headers, each
// with a close button, a "+" button after them, and the selected content below. Headers can be
// dragged onto one another to ask for a reorder.
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;

[assembly: ThemeInfo(ResourceDictionaryLocation.None, ResourceDictionaryLocation.SourceAssembly)]

namespace ChromeTabs
{
    public class ChromeTabControl : TabControl
    {
        public static readonly DependencyProperty AddTabCommandProperty =
            DependencyProperty.Register(nameof(AddTabCommand), typeof(ICommand), typeof(ChromeTabControl));
        public static readonly DependencyProperty CloseTabCommandProperty =
            DependencyProperty.Register(nameof(CloseTabCommand), typeof(ICommand), typeof(ChromeTabControl));
        public static readonly DependencyProperty ReorderTabCommandProperty =
            DependencyProperty.Register(nameof(ReorderTabCommand), typeof(ICommand), typeof(ChromeTabControl));
        public static readonly DependencyProperty CanMoveTabsProperty =
            DependencyProperty.Register(nameof(CanMoveTabs), typeof(bool), typeof(ChromeTabControl), new PropertyMetadata(false));
        public static readonly DependencyProperty ShowAddButtonProperty =
            DependencyProperty.Register(nameof(ShowAddButton), typeof(bool), typeof(ChromeTabControl), new PropertyMetadata(false));

        static ChromeTabControl()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(ChromeTabControl), new FrameworkPropertyMetadata(typeof(ChromeTabControl)));
        }

        /// <summary>Run by the "+" button.</summary>
        public ICommand AddTabCommand
        {
            get => (ICommand)GetValue(AddTabCommandProperty);
            set => SetValue(AddTabCommandProperty, value);
        }

        /// <summary>Run by a header's close button, with that header's item as parameter.</summary>
        public ICommand CloseTabCommand
        {
            get => (ICommand)GetValue(CloseTabCommandProperty);
            set => SetValue(CloseTabCommandProperty, value);
        }

        /// <summary>Run with a <see cref="TabReorder"/> when a header is dropped on another.</summary>
        public ICommand ReorderTabCommand
        {
            get => (ICommand)GetValue(ReorderTabCommandProperty);
            set => SetValue(ReorderTabCommandProperty, value);
        }

        public bool CanMoveTabs
        {
            get => (bool)GetValue(CanMoveTabsProperty);
            set => SetValue(CanMoveTabsProperty, value);
        }

        public bool ShowAddButton
        {
            get => (bool)GetValue(ShowAddButtonProperty);
            set => SetValue(ShowAddButtonProperty, value);
        }

        private TabItem dragSource;
        private Point dragStart;

        protected override void PrepareContainerForItemOverride(DependencyObject element, object item)
        {
            base.PrepareContainerForItemOverride(element, item);
            ((UIElement)element).AllowDrop = true;
        }

        protected override void OnPreviewMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            base.OnPreviewMouseLeftButtonDown(e);
            dragSource = CanMoveTabs && !IsInButton(e.OriginalSource) ? HeaderOf(e.OriginalSource) : null;
            dragStart = e.GetPosition(this);
        }

        protected override void OnPreviewMouseMove(MouseEventArgs e)
        {
            base.OnPreviewMouseMove(e);
            if (dragSource == null)
                return;
            if (e.LeftButton != MouseButtonState.Pressed)
            {
                dragSource = null;
                return;
            }
            Vector moved = e.GetPosition(this) - dragStart;
            if (Math.Abs(moved.X) < SystemParameters.MinimumHorizontalDragDistance &&
                Math.Abs(moved.Y) < SystemParameters.MinimumVerticalDragDistance)
                return;
            TabItem source = dragSource;
            dragSource = null;
            DragDrop.DoDragDrop(source, new DataObject(typeof(TabItem), source), DragDropEffects.Move);
        }

        protected override void OnDrop(DragEventArgs e)
        {
            base.OnDrop(e);
            var source = e.Data.GetData(typeof(TabItem)) as TabItem;
            TabItem target = HeaderOf(e.OriginalSource);
            if (!CanMoveTabs || source == null || target == null)
                return;
            int from = ItemContainerGenerator.IndexFromContainer(source);
            int to = ItemContainerGenerator.IndexFromContainer(target);
            if (from < 0 || to < 0 || from == to)
                return;
            var reorder = new TabReorder(from, to);
            if (ReorderTabCommand != null && ReorderTabCommand.CanExecute(reorder))
                ReorderTabCommand.Execute(reorder);
            e.Handled = true;
        }

        // The header (tab item of this control) that holds the given element, or null.
        private TabItem HeaderOf(object element) =>
            element is Visual visual ? ContainerFromElement(visual) as TabItem : null;

        // True when the element is inside a button (the close or add button), which must not start a drag.
        private bool IsInButton(object element)
        {
            for (var d = element as Visual; d != null && d != this; d = VisualTreeHelper.GetParent(d) as Visual)
            {
                if (d is ButtonBase)
                    return true;
            }
            return false;
        }
    }
}
