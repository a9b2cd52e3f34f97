/*
 * Loads connector metadata from a resource embedded in the assembly that defines the given model
 * type, looking it up by its manifest resource name.
 */
using System;
using System.IO;
using System.Reflection;
using LormeNix.Common.Factories;
using LormeNix.Common.Metadata;

namespace LormeNix.Common.Utilities
{
    public static class TemplateUtils
    {
        /// <summary>
        /// Creates the connector metadata.
        /// </summary>
        public static ConnectorMetadata CreateConnectorMetadata(string xmlNamespacePath, Type connectorModelType)
        {
            var assembly = Assembly.GetAssembly(connectorModelType);
            // Returns null when no resource has that name, and that null is passed on to the
            // reader.
            var xmlStream = assembly.GetManifestResourceStream(xmlNamespacePath);
            return ConnectorMetadataFactory.Create(xmlStream);
        }
    }
}
