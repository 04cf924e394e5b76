using System.Windows;

namespace VelmeVex
{
    /// <summary>
    /// Asks before deleting: the confirmation dialog with a Delete button. Confirmed is true only
    /// when Delete closed it; Cancel is the default button, so Enter does not delete.
    /// </summary>
    public class DeleteConfirmationDialog : ConfirmationDialog
    {
        public DeleteConfirmationDialog(Window owner, string message, bool isError) : base(owner, message, isError)
        {
            if (!isError)
            {
                Title = "Delete";
                HeadingText.Text = "Delete";
            }
            OkButton.Content = "Delete";
            OkButton.IsDefault = false;
            CancelButton.IsDefault = true;
        }
    }
}
