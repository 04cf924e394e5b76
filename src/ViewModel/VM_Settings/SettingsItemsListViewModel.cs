using System;
using System.Collections.ObjectModel;
using System.Reflection;
using System.Windows.Data;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using log4net;
using VelmeVex.Model;

namespace VelmeVex.ViewModel.VM_Settings
{
    /// <summary>
    /// The list of saved sessions in the settings tab. Picking, creating and deleting a session
    /// raise events that the session editor handles; the sender is always this list.
    /// </summary>
    public class SettingsItemsListViewModel : ViewModelBase
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private readonly MainWindow mainWindow;

        private object selectedObject;

        public SettingsItemsListViewModel(MainWindow mainWindow)
        {
            log.Debug("SettingsItemsListViewModel(MainWindow mainWindow)");
            this.mainWindow = mainWindow;

            NewItemCommand = new RelayCommand(OnNewItem);
            DeleteItemCommand = new RelayCommand(OnDeleteItem);
        }

        public event EventHandler ItemSelected;

        public event EventHandler NewItemRequested;

        public event EventHandler ItemDeleted;

        public ObservableCollection<Session> Items => mainWindow.AppViewModel.Sessions;

        /// <summary>
        /// Bound to the list's selection: a session picked in the view is shown in the editor.
        /// </summary>
        public object SelectedObject
        {
            get => selectedObject;
            set
            {
                if (Equals(selectedObject, value))
                {
                    return;
                }

                selectedObject = value;
                RaisePropertyChanged(() => SelectedObject);

                if (selectedObject != null)
                {
                    ItemSelected?.Invoke(this, EventArgs.Empty);
                }
            }
        }

        public RelayCommand NewItemCommand { get; }

        public RelayCommand DeleteItemCommand { get; }

        /// <summary>
        /// Marks the item as selected in the list without raising ItemSelected; the editor already
        /// shows it.
        /// </summary>
        public void SelectItem(object item)
        {
            selectedObject = item;
            RaisePropertyChanged(() => SelectedObject);
        }

        public void UnSelectItem()
        {
            SelectItem(null);
        }

        /// <summary>
        /// Sessions are plain objects, so the list shows an edit only once it is refreshed; the
        /// selection is put back afterwards.
        /// </summary>
        public void ListUpdate()
        {
            var selected = selectedObject;
            CollectionViewSource.GetDefaultView(Items).Refresh();
            SelectItem(selected);
        }

        private void OnNewItem()
        {
            log.Debug("OnNewItem()");
            UnSelectItem();
            NewItemRequested?.Invoke(this, EventArgs.Empty);
        }

        private void OnDeleteItem()
        {
            log.Debug("OnDeleteItem()");

            if (!(selectedObject is Session session))
            {
                return;
            }

            var dialog = new DeleteConfirmationDialog(mainWindow, $"Do you really want to delete the session '{session.SessionName}'?", false)
            {
                Topmost = true
            };
            dialog.Focus();
            dialog.ShowDialog();

            if (!dialog.Confirmed)
            {
                return;
            }

            Items.Remove(session);
            JumpListManager.SetNewJumpList(Items);
            UnSelectItem();
            ItemDeleted?.Invoke(this, EventArgs.Empty);
        }
    }
}
