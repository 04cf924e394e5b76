/*
 * Keeps validation messages per property for INotifyDataErrorInfo. ValidateProperty runs the
 * DataAnnotations rules and either stores the failing messages or drops the entry, while AddError
 * and RemoveError set or drop one entry directly. Each change raises ErrorsChanged so bound
 * controls read GetErrors again.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using GalaSoft.MvvmLight;
using VelmeVex.Interface;

namespace VelmeVex.BaseClasses
{
    /// <summary>
    /// Keeps one list of messages per property. ValidateProperty checks a value against the
    /// DataAnnotations attributes of the property of that name.
    /// </summary>
    public abstract class ValidatableViewModelBase : ViewModelBase, IValidatableViewModel
    {
        private readonly Dictionary<string, List<string>> errors = new Dictionary<string, List<string>>();

        public event EventHandler<DataErrorsChangedEventArgs> ErrorsChanged;

        /// <summary>
        /// HasErrors counts properties that have an entry, not messages.
        /// </summary>
        public bool HasErrors => errors.Count > 0;

        public IEnumerable GetErrors(string propertyName)
        {
            // A null name or a property with no entry gives null rather than an empty list.
            return propertyName != null && errors.ContainsKey(propertyName) ? errors[propertyName] : null;
        }

        public void ValidateProperty<T>(string propertyName, T value)
        {
            var results = new List<ValidationResult>();
            var context = new ValidationContext(this) { MemberName = propertyName };

            if (Validator.TryValidateProperty(value, context, results))
            {
                RemoveError(propertyName);
            }
            else
            {
                errors[propertyName] = results.Select(r => r.ErrorMessage).ToList();
                ErrorsChanged?.Invoke(this, new DataErrorsChangedEventArgs(propertyName));
            }
        }

        public void AddError(string propertyName, string error)
        {
            // Replaces any messages already stored for the property, so only this one remains.
            errors[propertyName] = new List<string> { error };
            ErrorsChanged?.Invoke(this, new DataErrorsChangedEventArgs(propertyName));
        }

        public void RemoveError(string propertyName)
        {
            // ErrorsChanged is raised only when an entry was removed, so clearing a property that
            // had no entry raises nothing.
            if (errors.Remove(propertyName))
            {
                ErrorsChanged?.Invoke(this, new DataErrorsChangedEventArgs(propertyName));
            }
        }
    }
}
