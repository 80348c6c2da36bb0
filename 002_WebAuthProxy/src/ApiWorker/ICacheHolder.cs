namespace WebAuthProxy.ApiWorker
{
    /// <summary>
    /// Interface to HttpContext.Cache, but useful for unit testing by mocking it.
    /// </summary>
    public interface ICacheHolder
    {
        object Get(string key);

        /// <summary>
        /// The stored value must be dropped when fileDependency changes.
        /// </summary>
        void Set(string key, object value, string fileDependency);

        string ResolveFilePath(string key);
    }
}
