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
        Enterprise = 1,

        /// <summary>
        /// Cloud installation.
        /// </summary>
        Cloud = 2,

        /// <summary>
        /// Installation under the GarvovexView host.
        /// </summary>
        GarvovexView = 3,

        /// <summary>
        /// On-premise server installation.
        /// </summary>
        OnPremise = 4
    }
}
