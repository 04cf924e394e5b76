/*
 * Creates OptInResult instances behind an interface so callers depend only on IOptInResult.
 */
namespace VelmeVex.OptIn
{
    internal sealed class OptInResultFactory : IOptInResultFactory
    {
        public IOptInResult Create(bool success)
        {
            return new OptInResult(success);
        }

        public IOptInResult Create(bool success, string errorMessage)
        {
            return new OptInResult(success, errorMessage);
        }
    }
}
