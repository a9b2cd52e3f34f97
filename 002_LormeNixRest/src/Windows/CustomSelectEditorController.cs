/*
 * Handles commands from the select dialog, and only "AutodetectButton" acts. It asks
 * RestMetadataService to detect the response type from the current connection properties. It
 * returns one update that writes that type into the responseType property, and it never produces a
 * user notification.
 */
using System.Collections.Generic;
using LormeNix.Rest.DataContracts;
using LormeNix.Rest.Logging;
using LormeNix.Rest.Parser;
using LormeNix.Rest.Services;
using LormeNix.Common.DataContracts;
using LormeNix.Common.Exceptions;
using LormeNix.Common.Metadata;
using LormeNix.Common.Services;
using LormeNix.Common.Source;
using LormeNix.Common.Utilities;
using LormeNix.Common.Windows;
using LormeNix.Common.Windows.Models;
using System.Security.Cryptography.X509Certificates;
using LormeNix.Rest.Properties;

namespace LormeNix.Rest.Windows
{
	public class CustomSelectEditorController : DefaultEditorController
	{
        public CustomSelectEditorController(){}

		public override List<PropertyUpdateInfo> ExecuteCommand(string commandId, IExecuteCommandParameters parameters, out IUserNotificationInfo userNotificationInfo)
	    {
		    userNotificationInfo = null;

		    if (commandId == "AutodetectButton")
		    {
			    // The as-cast passes null when the properties are not RestConnectionProperties.
			    return GetResponseTypePropertyUpdate(parameters.Properties as RestConnectionProperties);
		    }
			


			// Any other command id yields null, meaning no property updates.
			return null;
		}

		private List<PropertyUpdateInfo> GetResponseTypePropertyUpdate(RestConnectionProperties properties)
		{
			var type = RestMetadataService.DetectResponseType(properties);

			// responseType is the same custom property key that BuildRestTableMetadata later reads
			// to choose the source type.
			var updateInfo = PropertyUpdateInfoFactory.CreateValueUpdate("responseType", type.ToResponseString());
			return new List<PropertyUpdateInfo>{updateInfo};
		}

	}
}
