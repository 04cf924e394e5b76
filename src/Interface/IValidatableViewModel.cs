using System.ComponentModel;

namespace VelmeVex.Interface
{
    /// <summary>
    /// A view model that keeps validation errors per property name and shows them through
    /// INotifyDataErrorInfo.
    /// </summary>
    public interface IValidatableViewModel : INotifyDataErrorInfo
    {
        void ValidateProperty<T>(string propertyName, T value);
        void AddError(string propertyName, string error);
        void RemoveError(string propertyName);
    }
}
