/*
 * Minimal typed key-value cache: look up a value by key, or store one.
 */
namespace obvoVio.ReportingServices.Plugin.Abstractions
{
    public interface ICache
    {
        bool TryGetValue<T>(string key, out T value);
        void Set<T>(string key, T value);
    }
}
