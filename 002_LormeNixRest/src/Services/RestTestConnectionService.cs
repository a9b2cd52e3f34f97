/*
 * Tests a REST connection in two stages: property validation first, then a live call through
 * RestClient.Test. A validation failure returns false with a formatted message and sends no
 * request.
 */
using System.Linq;
using LormeNix.Rest.DataContracts;
using LormeNix.Rest.Properties;
using LormeNix.Common.Metadata;
using LormeNix.Common.Services;
using GarvovexView.Qvx.QvxLibrary;
using System;

namespace LormeNix.Rest.Services
{
    public class RestTestConnectionService : ITestConnectionService
    {
        public bool Test(IConnectionProperties properties, out string message, out string detailMessage)
        {
            detailMessage = null;
            var result = string.Empty;
            var restConnectionProperties = properties as RestConnectionProperties;
            var invalidProperty = PropertiesValidator.Create(restConnectionProperties).Validate().FirstOrDefault();
            // Only a non-empty Value marks a property as invalid; its Key names the property in
            // the message.
            if (!string.IsNullOrEmpty(invalidProperty.Value))
            {
                message = string.Format(LocalizableResourcesUI.RestTestConnectionService_Test_Incorrect_property_value, invalidProperty.Key, invalidProperty.Value);
                return false;
            }

            // RestClient.Test returns null on success and an error text otherwise. A thrown
            // exception counts as failure through its Message.
            try
            {
                result = RestClient.Test(restConnectionProperties);
            }
            catch (Exception exception)
            {
                result = exception.Message;
            }

            // detailMessage stays null on every path.
            message = result ?? LocalizableResourcesUI.RestTestConnectionService_Test_ConnectionSucceeded;
            return result == null;
        }
    }
}
