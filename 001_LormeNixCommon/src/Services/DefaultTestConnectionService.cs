/*
 * Tests a connection by creating a source connection from the given properties and calling
 * TestConnect on it. On success the returned message is replaced with a localized success text. An
 * exception becomes the message and, when available, a detail message, and the result stays false.
 * The connection is closed in every case.
 */
using LormeNix.Common.Factories;
using LormeNix.Common.Metadata;
using LormeNix.Common.Properties;
using System;

namespace LormeNix.Common.Services
{
    public class DefaultTestConnectionService : ITestConnectionService
    {
        private readonly IConnectionPropertiesFactory connectionPropertiesFactory;
        private readonly ISourceConnectionFactory sourceConnectionFactory;

        public DefaultTestConnectionService(IConnectionPropertiesFactory connectionPropertiesFactory, ISourceConnectionFactory sourceConnectionFactory)
        {
            this.connectionPropertiesFactory = connectionPropertiesFactory;
            this.sourceConnectionFactory = sourceConnectionFactory;
        }

        public bool Test(IConnectionProperties properties, out string message, out string detailMessage)
        {
            var sourceConnection = sourceConnectionFactory.Create(properties);

            var success = false;
            try
            {
                success = sourceConnection.TestConnect(out message, out detailMessage);
                if (success)
                {
                    message = LocalizableResourcesUI.ConnectionTestSuccessMessage;
                }
            }
            catch (Exception ex)
            {
                message = ex.Message;
                // A detail message is taken only from exceptions that implement IDetailMessage;
                // otherwise it is empty.
                detailMessage = ex is IDetailMessage ? (ex as IDetailMessage).DetailMessage : string.Empty;
            }
            finally
            {
                // Runs even when TestConnect throws, so the connection created above is always
                // closed.
                sourceConnection.Close();
            }

            return success;
        }
    }
}
