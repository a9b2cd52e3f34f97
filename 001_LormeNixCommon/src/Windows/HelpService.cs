using System;
using System.Diagnostics;
using System.IO;
using LormeNix.Common.Services;

namespace LormeNix.Common.Windows
{
	/// <summary>
	/// Opens the connector's help page (IConnectorMetadataService.HelpUrl) with the program that
	/// the system assigns to it. An absolute URL gets the topic as its fragment; a file name or
	/// relative path is taken from the connector's folder. No help URL shows nothing.
	/// </summary>
	public class HelpService
	{
		private readonly IConnectorMetadataService connectorMetadataService;

		public HelpService(IConnectorMetadataService connectorMetadataService)
		{
			this.connectorMetadataService = connectorMetadataService;
		}

		public void ShowHelp(string topic)
		{
			var helpUrl = connectorMetadataService.HelpUrl;
			string target;
			switch (GetHelpUrlType(helpUrl))
			{
				case HelpUrlType.Unknown:
					return;
				case HelpUrlType.AbsoluteUrl:
					target = string.IsNullOrEmpty(topic) ? helpUrl : helpUrl + "#" + topic;
					break;
				case HelpUrlType.AbsoluteFilePath:
					target = helpUrl;
					break;
				default:
					target = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, helpUrl.Replace('/', Path.DirectorySeparatorChar));
					break;
			}

			Process.Start(target);
		}

		private static HelpUrlType GetHelpUrlType(string helpUrl)
		{
			if (string.IsNullOrWhiteSpace(helpUrl))
				return HelpUrlType.Unknown;
			Uri uri;
			if (Uri.TryCreate(helpUrl, UriKind.Absolute, out uri) && !uri.IsFile)
				return HelpUrlType.AbsoluteUrl;
			if (Path.IsPathRooted(helpUrl))
				return HelpUrlType.AbsoluteFilePath;
			return helpUrl.IndexOfAny(new[] { '/', '\\' }) < 0 ? HelpUrlType.FileName : HelpUrlType.RelativeUrl;
		}
	}
}
