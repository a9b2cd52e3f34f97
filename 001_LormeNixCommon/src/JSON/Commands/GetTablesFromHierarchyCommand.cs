/*
 * Loads a table hierarchy for a connection and returns it in a serializable response. Execute
 * builds a parameter dictionary from the user parameters, the connector's select prerequisite and
 * optional JSON instance properties, then queries the metadata service. A non-empty result is
 * merged into the table info cache, and the cache is saved before the response is built.
 * CacheService is filled by Unity property injection, so the command must be resolved through the
 * container.
 */
using LormeNix.Common.Utilities;
using Unity;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using LormeNix.Common.Metadata;
using LormeNix.Common.DataContracts;
using LormeNix.Common.Factories;
using LormeNix.Common.Services;

namespace LormeNix.Common.JSON.Commands
{
	public class GetTablesFromHierarchyCommand : IJsonRequestCommand
	{
		// ## Members

		private readonly ISourceMetadataService metadataService;
		private readonly IConnectionPropertiesFactory connectionPropertiesFactory;
		private readonly IConnectorMetadataService connectorMetadataService;


		// ## Properties

		[Dependency]
		public TableInfoCacheService CacheService { get; set; }


		// ## Construction

		public GetTablesFromHierarchyCommand(ISourceMetadataService metadataService, IConnectionPropertiesFactory connectionPropertiesFactory, IConnectorMetadataService connectorMetadataService)
		{
			this.metadataService = metadataService;
			this.connectionPropertiesFactory = connectionPropertiesFactory;
			this.connectorMetadataService = connectorMetadataService;
		}


		// ## Methods

		public DataContractResponse Execute(string connectionString, string userId, string credentialsConnectionString, string[] userParameters)
		{
			ConnectionProperties properties = this.connectionPropertiesFactory.CreateFromConnectionString(connectionString, userId, credentialsConnectionString);

			// userParameters must hold at least four entries: index 2 gives key and index 3 gives
			// parentKey. A shorter array throws IndexOutOfRangeException.
			Dictionary<string, object> customParameters = new Dictionary<string, object>();
			customParameters.Add("key", userParameters[2]);
			customParameters.Add("parentKey", userParameters[3]);

			IEnumerable<Property> instanceProperties = null;
			// Index 4 is optional; when it is present and not blank, it is parsed as a JSON list
			// of Property objects.
			if (userParameters.Length > 4)
			{
				string instancePropertiesJson = userParameters[4];
				if (!string.IsNullOrWhiteSpace(instancePropertiesJson))
				{
					instanceProperties = JsonUtils.ParseJson<List<Property>>(instancePropertiesJson);
				}
			}
			SelectPrerequisiteType selectPrerequisiteType;
			// The out value decides which of database and owner get a null entry. For example,
			// Owner with parameters [a, b, "T1", "P1"] yields key=T1, parentKey=P1, database=null.
			this.connectorMetadataService.GetRequiredSelectProperties(properties.SetKey, out selectPrerequisiteType);
			// None means no select prerequisite, so both database and owner are cleared; Owner
			// clears only database, and Database clears only owner.
			if (selectPrerequisiteType == SelectPrerequisiteType.None || selectPrerequisiteType == SelectPrerequisiteType.Owner)
			{
				customParameters["database"] = null;
			}
			if (selectPrerequisiteType == SelectPrerequisiteType.None || selectPrerequisiteType == SelectPrerequisiteType.Database)
			{
				customParameters["owner"] = null;
			}
			// Instance properties are added after the entries above, so a property whose name is
			// already a key makes Dictionary.Add throw ArgumentException.
			if (instanceProperties != null)
			{
				ApplyCustomParametersFromProperties(customParameters, instanceProperties);
			}

			var parameters = GetTableMetadataParameters.Create(customParameters);
            bool completeHierarchyLoad;
			IEnumerable<HierarchicalTableInfo> tables = this.metadataService.GetTableHierarchy(properties, parameters, out completeHierarchyLoad);

            // Only a non-empty result touches the cache; it is updated in memory first and then
            // persisted by SaveCurrentState.
            if (tables.Any())
            {
	            TableInfoCache cache = this.CacheService.GetCache();

	            cache.UpdateCache(tables);

	            this.CacheService.SaveCurrentState();
            }

            return new Response(tables, completeHierarchyLoad);
		}
        /// <summary>
        /// Recurses into each SubPropertyList before adding the parent itself, so names must be
        /// unique across the whole tree.
        /// </summary>
        public static void ApplyCustomParametersFromProperties(IDictionary<string, object> customParameters,
            IEnumerable<Property> properties)
        {
            properties.ForEach(prop =>
            {
                object value = prop.Value;
                // A blank checkbox value gives false; otherwise bool.Parse accepts only "true" or
                // "false" in any case and throws FormatException on anything else.
                if (prop.Value != null && prop.InputType == "checkbox")
                {
                    string valueString = prop.Value.ToString(System.Globalization.CultureInfo.InvariantCulture);
                    value = !String.IsNullOrWhiteSpace(valueString) && bool.Parse(valueString);
                }
                if (prop.SubPropertyList != null)
                {
                    ApplyCustomParametersFromProperties(customParameters, prop.SubPropertyList);
                }
                customParameters.Add(prop.Name, value);
            });

        }
		[DataContract]
		private class Response : DataContractResponse
		{
			public Response(IEnumerable<HierarchicalTableInfo> tables, bool completeHierarchyLoad)
			{
				this.Tables = tables.ToArray();
                this.CompleteHierarchyLoad = completeHierarchyLoad;
                this.Success = true;
			}

			[DataMember(Name = "tables")]
			internal HierarchicalTableInfo[] Tables { get; set; }
			[DataMember(Name ="completeHierarchyLoad")]
            internal bool CompleteHierarchyLoad { get; set; }
		}
	}
}
