namespace LormeNix.Common.Services
{
    /// <summary>
    /// Installation mode of the host product.
    /// </summary>
    public enum InstallationMode
    {
        /// <summary>
        /// Desktop installation.
        /// </summary>
        Desktop = 0,

        /// <summary>
        /// Enterprise installation.
        /// </summary>
        Enterprise = 1
    }
}
