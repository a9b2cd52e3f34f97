using System.Collections.Generic;
using LormeNix.Rest.DataContracts;
using LormeNix.Rest.Logging;
using LormeNix.Rest.Parser;
using LormeNix.Rest.Services;
using LormeNix.SDK.Common.DataContracts;
using LormeNix.SDK.Common.Exceptions;
using LormeNix.SDK.Common.Metadata;
using LormeNix.SDK.Common.Security;
using LormeNix.SDK.Common.Services;
using LormeNix.SDK.Common.Services.Models;
using LormeNix.SDK.Common.Source;
using LormeNix.SDK.Common.Utilities;
using LormeNix.SDK.Common.Windows;
using LormeNix.SDK.Common.Windows.Models;
using System.Security.Cryptography.X509Certificates;
using LormeNix.Rest.Connections.Helpers;
using LormeNix.Rest.Properties;
using LormeNix.Rest.Utils.OAuth;
using LormeNix.SDK.Common.DataContracts.Options;
using LormeNix.SDK.Common.Security.Authentication.OAuth2.Models;
using LormeNix.Rest.Utils.OAuth.Okta.ApiClients;

namespace LormeNix.Rest.Windows
{
	public class CustomSelectEditorController : DefaultEditorController
	{
        public CustomSelectEditorController(){}

		public override List<PropertyUpdateInfo> ExecuteCommand(string commandId, IExecuteCommandParameters parameters, out IUserNotificationInfo userNotificationInfo)
	    {
		    userNotificationInfo = null;

		    // Only the autodetect button is handled; any other command returns null, meaning no
		    // property updates.
		    if (commandId == "AutodetectButton")
		    {
			    // If the properties are not RestConnectionProperties, the cast yields null and
			    // detection receives null.
			    return GetResponseTypePropertyUpdate(parameters.Properties as RestConnectionProperties);
		    }
			


			return null;
		}

		private List<PropertyUpdateInfo> GetResponseTypePropertyUpdate(RestConnectionProperties properties)
		{
			// Detection uses the current property values from the dialog.
			var type = RestMetadataService.DetectResponseType(properties);

			// Overwrites the responseType property with the detected type in its response string
			// form.
			var updateInfo = PropertyUpdateInfoFactory.CreateValueUpdate("responseType", type.ToResponseString());
			return new List<PropertyUpdateInfo>{updateInfo};
		}

	}
}
