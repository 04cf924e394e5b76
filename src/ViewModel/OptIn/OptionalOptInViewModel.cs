/*
 * Opt-in dialog where entering an email is optional. With the field off, Continue records a skip
 * and closes the window. With it on, the address must validate and is saved before the window
 * closes.
 */
using System.Windows;
using System.Reflection;
using log4net;

namespace VelmeVex.ViewModel.OptIn
{
    internal class OptionalOptInViewModel : BaseOptInViewModel
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        protected bool enableEmailAddress;

        public bool EnableEmailAddress
        {
            get => enableEmailAddress;

            set
            {
                enableEmailAddress = value;

                if (!enableEmailAddress)
                {
                    // Turning the field off empties the address and clears its errors, so no
                    // leftover input is saved later.
                    ClearEmailAddress();
                }

                OnPropertyChanged("EnableEmailAddress");
                // DisableEmailAddress is computed, so its change notification has to be raised by
                // hand here.
                OnPropertyChanged("DisableEmailAddress");
            }
        }

        public bool DisableEmailAddress => !EnableEmailAddress;

        public OptionalOptInViewModel()
        {
            // Assigning through the setter means the dialog starts with the field off and the
            // address empty.
            EnableEmailAddress = false;
        }

        public override async void Continue(Window window)
        {
            if (EnableEmailAddress)
            {
                var validationSucceeded = Validate();
                HasErrors = !validationSucceeded;

                OnPropertyChanged("EmailAddress");

                if (validationSucceeded)
                {
                    IsSavingInProgress = true;

                    await SaveResults(optIn);

                    IsSavingInProgress = false;

                    // The window closes after either save outcome; a failed send has already shown
                    // a message box.
                    window.Close();
                }

            }
            else
            {
                log.Info("User has skipped enabling typying in email address.");
                optInManager.HasUserSkippedOptIn = true;

                window.Close();
            }
        }
    }
}
