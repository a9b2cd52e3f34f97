namespace LormeNix.Parse
{
    /// <summary>
    /// Lookup cache for keys by name.
    /// </summary>
    public interface IKeyCache
    {
        string Get(string name);
        /// <summary>
        /// Fetches a fresh key for the name instead of a held one.
        /// </summary>
        string GetNew(string name);
        void Clear();
    }
}
