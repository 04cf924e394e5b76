/*
 * Declares the opt-in contracts: a record holding an email address, a key-value store of flags and
 * strings, a holder of the user's opt-in state, local storage for one record, a success-or-error
 * result with its factory, and an asynchronous service that sends a record.
 */
using System.Threading.Tasks;

namespace VelmeVex.OptIn
{
    public interface IOptIn
    {
        string EmailAddress { get; set; }
    }

    internal interface IOptInRegistry
    {
        bool GetBoolean(string key);
        string GetString(string key, string defaultValue);
        void Set(string key, object value);
    }

    internal interface IOptInManager
    {
        bool HasUserOptedIn { get; set; }
        bool HasUserSkippedOptIn { get; set; }
        bool ShouldShowOptInDialog { get; }
        bool IsOptInEnabled { get; }
        bool IsOptInRequired { get; }
    }

    /// <summary>
    /// The new() constraint lets implementations create a T themselves.
    /// </summary>
    internal interface IOptInLocalStorage<T> where T : IOptIn, new()
    {
        void Save(T optIn);
        T Read();
    }

    internal interface IOptInResult
    {
        bool Success { get; }
        string ErrorMessage { get; }
    }

    internal interface IOptInResultFactory
    {
        IOptInResult Create(bool success);
        IOptInResult Create(bool success, string errorMessage);
    }

    internal interface IOptInService
    {
        Task<IOptInResult> SendAsync(IOptIn optIn);
    }
}
