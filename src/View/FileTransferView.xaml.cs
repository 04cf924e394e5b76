using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using VelmeVex.Model;
using VelmeVex.ViewModel;

namespace VelmeVex.View
{
    /// <summary>
    /// The two panes of a file-transfer tab. The list events are handed to the view model's
    /// commands; items dragged from one pane are copied into the other.
    /// </summary>
    public partial class FileTransferView : UserControl
    {
        // Drag formats name the pane the items come from.
        private const string LocalItemsFormat = "LocalFileTransferItems";
        private const string RemoteItemsFormat = "RemoteFileTransferItems";

        private Point? dragStart;

        public FileTransferView()
        {
            InitializeComponent();
        }

        private FileTransferViewModel Vm => DataContext as FileTransferViewModel;

        /// <summary>
        /// The commands read the selections, so they start as the (empty) selection of the lists
        /// rather than null.
        /// </summary>
        private void FileTransferView_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (Vm != null)
            {
                Vm.LocalFilesSelected = LocalList.SelectedItems.Cast<FileTransferItem>().ToList();
                Vm.RemoteFilesSelected = RemoteList.SelectedItems.Cast<FileTransferItem>().ToList();
            }
        }

        private void LocalList_GotFocus(object sender, RoutedEventArgs e)
        {
            Vm?.LocalGotFocus.Execute(null);
        }

        private void RemoteList_GotFocus(object sender, RoutedEventArgs e)
        {
            Vm?.RemoteGotFocus.Execute(null);
        }

        private void LocalList_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // A double click beside the rows (empty space, scroll bar) carries no item.
            if ((e.OriginalSource as FrameworkElement)?.DataContext is FileTransferItem item)
            {
                Vm?.LocalDoubleClick.Execute(item);
            }
        }

        private void RemoteList_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if ((e.OriginalSource as FrameworkElement)?.DataContext is FileTransferItem item)
            {
                Vm?.RemoteDoubleClick.Execute(item);
            }
        }

        private void LocalList_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                Vm?.LocalEnterKeyUp.Execute(LocalList.SelectedItem);
                e.Handled = true;
            }
            else if (e.Key == Key.Back)
            {
                Vm?.BackspaceKeyUp.Execute(null);
                e.Handled = true;
            }
        }

        private void RemoteList_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                Vm?.RemoteEnterKeyUp.Execute(RemoteList.SelectedItem);
                e.Handled = true;
            }
            else if (e.Key == Key.Back)
            {
                Vm?.BackspaceKeyUp.Execute(null);
                e.Handled = true;
            }
        }

        private void LocalList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (Vm != null)
            {
                Vm.LocalFilesSelected = LocalList.SelectedItems.Cast<FileTransferItem>().ToList();
            }
        }

        private void RemoteList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (Vm != null)
            {
                Vm.RemoteFilesSelected = RemoteList.SelectedItems.Cast<FileTransferItem>().ToList();
            }
        }

        /// <summary>
        /// A drag starts only from a row, not from the header or the scroll bar.
        /// </summary>
        private void List_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            var list = (ListView)sender;
            var row = ItemsControl.ContainerFromElement(list, (DependencyObject)e.OriginalSource) as ListViewItem;
            dragStart = row != null ? e.GetPosition(null) : (Point?)null;
        }

        private void List_PreviewMouseMove(object sender, MouseEventArgs e)
        {
            if (dragStart == null || e.LeftButton != MouseButtonState.Pressed)
            {
                return;
            }

            var offset = e.GetPosition(null) - dragStart.Value;
            if (System.Math.Abs(offset.X) < SystemParameters.MinimumHorizontalDragDistance &&
                System.Math.Abs(offset.Y) < SystemParameters.MinimumVerticalDragDistance)
            {
                return;
            }

            dragStart = null;
            var list = (ListView)sender;
            var items = list.SelectedItems.Cast<FileTransferItem>().ToList();
            if (items.Count == 0)
            {
                return;
            }

            var format = list == LocalList ? LocalItemsFormat : RemoteItemsFormat;
            DragDrop.DoDragDrop(list, new DataObject(format, items), DragDropEffects.Copy);
        }

        private void LocalList_Drop(object sender, DragEventArgs e)
        {
            DropItems(e, true);
        }

        private void RemoteList_Drop(object sender, DragEventArgs e)
        {
            DropItems(e, false);
        }

        /// <summary>
        /// AddFileTransferItem copies from the active side to the other one, so for items of the
        /// other pane that pane is made active first. Files from Windows Explorer name their
        /// target side instead. A drop on the pane the items came from does nothing.
        /// </summary>
        private void DropItems(DragEventArgs e, bool isLocalTarget)
        {
            if (Vm == null)
            {
                return;
            }

            var otherPaneFormat = isLocalTarget ? RemoteItemsFormat : LocalItemsFormat;
            if (e.Data.GetDataPresent(otherPaneFormat))
            {
                var items = (List<FileTransferItem>)e.Data.GetData(otherPaneFormat);
                if (isLocalTarget)
                {
                    Vm.ActivateRemote();
                }
                else
                {
                    Vm.ActivateLocal();
                }
                Vm.AddFileTransferItem(items);
            }
            else if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                var paths = (string[])e.Data.GetData(DataFormats.FileDrop);
                Vm.AddFileTransferItem(paths, isLocalTarget);
            }
        }
    }
}
