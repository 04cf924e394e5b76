/*
 * Opt-in dialog without a skip path: Continue closes the window only after the address validates
 * and the save finishes.
 */
using System.Windows;
using System.Reflection;
using log4net;

namespace VelmeVex.ViewModel.OptIn
{
    internal class RequiredOptInViewModel : BaseOptInViewModel
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public override async void Continue(Window window)
        {
            var validationSucceeded = Validate();
            HasErrors = !validationSucceeded;

            // Raised after the errors are updated so that bindings re-read the field.
            OnPropertyChanged("EmailAddress");

            // An invalid address leaves the window open.
            if (validationSucceeded)
            {
                IsSavingInProgress = true;

                await SaveResults(optIn);

                IsSavingInProgress = false;

                window.Close();
            }
        }
    }
}
