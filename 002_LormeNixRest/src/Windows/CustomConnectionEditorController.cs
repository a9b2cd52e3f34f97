/*
 * Fills the certificate fields of the connection dialog. When the thumbprint property is evaluated
 * and useCertificate is "Installed", it reads the chosen store location and store name. It then
 * lists the certificates installed there as the thumbprint's select list. When the store location
 * property is evaluated, it offers the location choices and selects the first one. A null return
 * means no update.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Web.Hosting;
using LormeNix.Rest.DataContracts;
using LormeNix.Rest.Logging;
using LormeNix.Rest.Properties;
using LormeNix.Rest.Services;
using LormeNix.Common.DataContracts;
using LormeNix.Common.Exceptions;
using LormeNix.Common.Metadata;
using LormeNix.Common.Services;
using LormeNix.Common.Source;
using LormeNix.Common.Utilities;
using LormeNix.Common.Windows;
using LormeNix.Common.Windows.Models;

namespace LormeNix.Rest.Windows
{
	public class CustomConnectionEditorController : DefaultEditorController
	{
		protected override IEnumerable<PropertyUpdateInfo> EvaluatePropertyChangeCustom(PropertyModel propertyModel, PropertyModel changedPropertyModel = null) {
			// Returns null, leaving the list as it is, when certificates are not "Installed" or no
			// store location is chosen yet.
			if (propertyModel.Name== "certificateThumbprint") {//fill service client certificate
				// First throws if the dialog has no property model with this name.
				if (propertyModels.First(m => m.Name == "useCertificate").Value != "Installed")
					return null;
				var storeLocationName = propertyModels.First(m => m.Name == "certificateStoreLocation");
				if (String.IsNullOrEmpty(storeLocationName.Value))
					return null;
			    StoreLocation storeLocation;
			    // Parsing is case-sensitive, so the value must be an exact member name such as
			    // "LocalMachine"; anything else throws. The store name gets no empty check, so an
			    // empty value reaches TryParse and throws.
			    if (!Enum.TryParse(storeLocationName.Value, false, out storeLocation))
			        throw new InvalidOperationException(String.Format("certificateStoreLocation property value '{0}' is not valid", storeLocationName.Value));
				var storeNameName = propertyModels.First(m => m.Name == "certificateStoreName");
			    StoreName storeName;
                if (!Enum.TryParse(storeNameName.Value, false, out storeName))
			        throw new InvalidOperationException(String.Format("certificateStoreName property value '{0}' is not valid", storeNameName.Value));
                // Each certificate entry is reversed: its Value becomes the pair's first argument
                // and its Key the second.
                var certificatesInfo=CertificatesResolver.GetInstalledCertificatesInfo(storeName, storeLocation).Select(c => new NameValuePair(c.Value,c.Key)).ToList();
                var clientCertificateThumbprint = PropertyUpdateInfoFactory.CreateSelectListUpdate(propertyModel.Name, certificatesInfo);
                return new List<PropertyUpdateInfo>{clientCertificateThumbprint};
			}
            if (propertyModel.Name == "certificateStoreLocation")
            {
                var updates=new List<PropertyUpdateInfo>();
                var storeLocations = new List<NameValuePair>();
                // When Platform.RunningUnderSenseServer() is true, "Current user" is left out and
                // Local Machine is the only choice.
                if (!Platform.RunningUnderSenseServer())
                    storeLocations.Add(new NameValuePair("Current user", "CurrentUser"));
                storeLocations.Add(new NameValuePair("Local Machine", "LocalMachine"));
                updates.Add(PropertyUpdateInfoFactory.CreateSelectListUpdate(propertyModel.Name, storeLocations));
                // Sets the value to the first entry on every evaluation, which is CurrentUser
                // normally and LocalMachine when only that choice exists.
                updates.Add(PropertyUpdateInfoFactory.CreateValueUpdate(propertyModel.Name, storeLocations[0].Value));
			    return updates;
			}
			return null;
		}
    }
}
