namespace LormeNix.Common
{
    /// <summary>
    /// Enumeration representing whether the connector is being executed in
    /// GarvovexView.exe, the GarvovexView Desktop designer, or a standalone, out-of-process call to the
    /// connector for the help pages or connection/select dialog interactions.
    /// </summary>
    public enum ExecutionMode
    {
        /// <summary>
        /// Connector is being called from GarvovexView.exe or a GarvovexView webserver
        /// </summary>
        AppClient,

        /// <summary>
        /// Connector is being called from GarvovexView Desktop designer
        /// </summary>
        Interactive,

        /// <summary>
        /// Connector is being called as a GarvovexView ODAG service connector
        /// </summary>
        Service,

        /// <summary>
        /// Connector is being called as a standalone, out-of-process call to return html
        /// for help pages.
        /// </summary>
        Help
    }
}
