/*
 * Shared opt-in logic holds the email address in an OptIn model and validates it with the email
 * rule. On save it sends the model to a remote service, stores it locally and marks the user as
 * opted in. Derived classes decide in Continue when to validate and save.
 */
using VelmeVex.OptIn;
using VelmeVex.OptIn.SalesForce;
using VelmeVex.ValidationRules;
using System.Windows.Input;
using GalaSoft.MvvmLight.Command;
using System.Collections.Generic;
using System.Windows.Controls;
using System.Globalization;
using System.Threading.Tasks;
using VelmeVex.Model;
using System.Reflection;
using log4net;
using System.Windows;

namespace VelmeVex.ViewModel.OptIn
{
    internal abstract class BaseOptInViewModel : BaseViewModel
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        protected bool isSavingInProgress;

        /// <summary>
        /// The storage and the manager are each given their own OptInRegistry instance.
        /// </summary>
        protected readonly IOptInLocalStorage<Model.OptIn> optInLocalStorage = new OptInLocalStorage<Model.OptIn>(new OptInRegistry());

        protected readonly IOptInService optInService =
                       new SalesForceService(new SalesForceConfigurationProvider(),
                                             new OptInToUserInformationConverter(),
                                             new OptInResultFactory());

        protected readonly IOptInManager optInManager = new OptInManager(new OptInRegistry());

        protected readonly Model.OptIn optIn = new Model.OptIn();

        protected readonly ValidationRule emailAddressRule = new EmailAddressRule();

        /// <summary>
        /// Continue receives the window so that subclasses can close it when they are done.
        /// </summary>
        public BaseOptInViewModel()
        {
            ContinueCommand = new RelayCommand<Window>(Continue);
        }

        public string EmailAddress
        {
            // Backed by the model, so SaveResults sends whatever was last typed.
            get => optIn.EmailAddress;

            set
            {
                optIn.EmailAddress = value;

                OnPropertyChanged("EmailAddress");
            }
        }

        public bool IsSavingInProgress
        {
            get => isSavingInProgress;

            set
            {
                isSavingInProgress = value;

                OnPropertyChanged("IsSavingInProgress");
            }
        }

        public ICommand ContinueCommand { get; }

        public abstract void Continue(Window window);

        public bool Validate()
        {
            var validationResult = emailAddressRule.Validate(EmailAddress, CultureInfo.CurrentCulture);

            if (!validationResult.IsValid)
            {
                // Passing an error list here, and an empty list below, replaces the field's errors
                // on every call.
                this.SetPropertyErrors("EmailAddress", new List<string> { (string)validationResult.ErrorContent });
            }
            else
            {
                this.SetPropertyErrors("EmailAddress", new List<string>());
            }

            return validationResult.IsValid;
        }

        protected void ClearEmailAddress()
        {
            // Going through the property notifies views, and HasErrors is lowered without
            // validating, so an empty field shows no error.
            EmailAddress = "";

            HasErrors = false;
        }

        protected async Task<bool> SaveResults(Model.OptIn optIn)
        {
            var result = await optInService.SendAsync(optIn);

            if (!result.Success)
            {
                // The failure is shown to the user and logged, but the steps below still run.
                MessageBox.Show($"We cannot save your email address due to: {result.ErrorMessage}", "Alert", MessageBoxButton.OK, MessageBoxImage.Warning);

                log.Error($"Cannot save OptIn information due to: {result.ErrorMessage}");
            }

            // The local copy and the opted-in flag are set whichever way the send went; only the
            // return value carries the outcome.
            optInLocalStorage.Save(optIn);

            optInManager.HasUserOptedIn = true;

            return result.Success;
        }
    }
}
