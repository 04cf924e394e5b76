/*
 * Persists an opt-in's email address under one registry value and rebuilds a fresh T from it on
 * read; the new() constraint lets Read create that instance, and no other field is stored.
 */
namespace VelmeVex.OptIn
{
    internal sealed class OptInLocalStorage<T> : IOptInLocalStorage<T>
        where T : IOptIn, new()
    {
        private IOptInRegistry registry;

        public OptInLocalStorage(IOptInRegistry registry)
        {
            this.registry = registry;
        }

        public void Save(T optIn)
        {
            registry.Set("OptInEmailAddress", optIn.EmailAddress);
        }

        public T Read()
        {
            var optIn = new T();
            optIn.EmailAddress = registry.GetString("OptInEmailAddress", string.Empty);
            return optIn;
        }
    }
}
