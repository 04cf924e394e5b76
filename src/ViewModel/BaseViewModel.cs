using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;

namespace VelmeVex.ViewModel
{
    /// <summary>
    /// Base of the opt-in view models: property change and per-property errors that the caller
    /// sets as a whole; HasErrors is set by the caller after its own validation.
    /// </summary>
    internal abstract class BaseViewModel : INotifyPropertyChanged, INotifyDataErrorInfo
    {
        private readonly Dictionary<string, List<string>> propertyErrors = new Dictionary<string, List<string>>();
        private bool hasErrors;

        public event PropertyChangedEventHandler PropertyChanged;

        public event EventHandler<DataErrorsChangedEventArgs> ErrorsChanged;

        public bool HasErrors
        {
            get => hasErrors;
            set
            {
                hasErrors = value;
                if (!hasErrors)
                {
                    // Clearing the flag also clears the messages, so the field shows no error.
                    foreach (var propertyName in new List<string>(propertyErrors.Keys))
                    {
                        SetPropertyErrors(propertyName, new List<string>());
                    }
                }
                OnPropertyChanged("HasErrors");
            }
        }

        public IEnumerable GetErrors(string propertyName)
        {
            return propertyName != null && propertyErrors.ContainsKey(propertyName) ? propertyErrors[propertyName] : null;
        }

        protected void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// An empty list removes the property's errors.
        /// </summary>
        protected void SetPropertyErrors(string propertyName, List<string> errors)
        {
            if (errors.Count == 0)
            {
                propertyErrors.Remove(propertyName);
            }
            else
            {
                propertyErrors[propertyName] = errors;
            }
            ErrorsChanged?.Invoke(this, new DataErrorsChangedEventArgs(propertyName));
        }
    }
}
