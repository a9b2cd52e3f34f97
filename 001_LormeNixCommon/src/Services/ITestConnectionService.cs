using LormeNix.Common.Metadata;

namespace LormeNix.Common.Services
{
    /// <summary>
    /// Provides test connection functionality.
    /// </summary>
    public interface ITestConnectionService
    {
        /// <summary>
        /// Tests whether the connection properties are valid.
        /// </summary>
        /// <param name="properties">Connection properties.</param>
        /// <param name="message">Test result message.</param>
        /// <param name="detailMessage">Detail message that may add more info regarding test result.</param>
        /// <returns>True if connection succeeded.</returns>
        bool Test(IConnectionProperties properties, out string message, out string detailMessage);
    }
}
