/*
 * Immutable outcome of an opt-in submission: a success flag and an optional error message, which
 * stays null when the one-argument constructor is used.
 */
namespace VelmeVex.OptIn
{
    internal sealed class OptInResult : IOptInResult
    {
        private readonly bool success;
        private readonly string errorMessage;

        public OptInResult(bool success)
        {
            this.success = success;
        }

        public OptInResult(bool success, string errorMessage)
        {
            this.success = success;
            this.errorMessage = errorMessage;
        }
        public bool Success
        {
            get { return success; }
        }

        public string ErrorMessage
        {
            get { return errorMessage; }
        }
    }
}
