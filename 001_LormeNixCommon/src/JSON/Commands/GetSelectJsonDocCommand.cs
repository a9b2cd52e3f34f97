/*
 * Builds the load-script select for a single requested table and returns it wrapped in a JSON
 * descriptor document. Execute parses one request, builds a TableInfo from just its name and
 * qualifiers, and asks the query builder for a load-script select. It then places that SQL, the
 * connection string and the field identifiers into a DataSourceDescriptor. SelectJsonDoc reshapes
 * the descriptor into the document layout, which is serialised to a string and returned with the
 * table key.
 */
using System.Linq;
using System.Runtime.Serialization;
using LormeNix.Common.DataContracts;
using LormeNix.Common.Factories;
using LormeNix.Common.Services;
using LormeNix.Common.Utilities;

namespace LormeNix.Common.JSON.Commands
{
    public class GetSelectJsonDocCommand : IJsonRequestCommand
    {
        private readonly IQueryBuilderService queryBuilderService;
        private readonly ISourceMetadataService sourceMetadataService;
        private readonly IConnectionPropertiesFactory connectionPropertiesFactory;

        public GetSelectJsonDocCommand(IQueryBuilderService queryBuilderService, ISourceMetadataService sourceMetadataService,
            IConnectionPropertiesFactory connectionPropertiesFactory)
        {
            this.queryBuilderService = queryBuilderService;
            this.sourceMetadataService = sourceMetadataService;
            this.connectionPropertiesFactory = connectionPropertiesFactory;
        }

        public DataContractResponse Execute(string connectionString, string userId, string credentialsConnectionString, string[] userParameters)
        {
            // Only element 0 is read, and it must be a single QueryBuilderInfo object rather than
            // a list.
            var jsonRequest = userParameters[0];

            var queryBuilderInfo = JsonUtils.ParseJson<QueryBuilderInfo>(jsonRequest);
            // No cache is consulted here: the table comes only from the request's name and
            // qualifiers.
            var tableInfo = new TableInfo(queryBuilderInfo.TableName, queryBuilderInfo.TableQualifiers);
            var selectedFields = SelectionMetadataUtils.BuildSelectedFields(queryBuilderInfo).ToArray();

            var connectionProps = connectionPropertiesFactory.CreateFromConnectionString(connectionString, userId, credentialsConnectionString);
            var sourceInfoMetadata = sourceMetadataService.GetSourceInfoMetadata(connectionProps);
            // Each selected field is referenced by its FullName and alias as built by
            // SelectionMetadataUtils.
            var fields = new SelectedFieldsInfo(queryBuilderInfo.TableName, selectedFields.Select(f => new SelectedFieldInfo(f.FullName, f.Alias)), null);

            var sql = queryBuilderService.BuildLoadScriptSelect(sourceInfoMetadata, tableInfo, fields, queryBuilderInfo.TableQualifiers);           

            //*** Update Script That goes to client ***
            var schemaName = "data_source_descriptor_schema.json#";
            var id = "SmartLoadDataSourceDescriptor";            
            // The descriptor's data field list takes the IdentifierName of each request field, in
            // request order. Dropped fields are passed as null.
            var dataSourceDescriptor = new DataSourceDescriptor(schemaName, id, tableInfo.TableName, connectionString, sql, queryBuilderInfo.Fields.Select(f => f.IdentifierName).ToList(), null);

            // Now create a script as expected by JS 
            var jsonDoc = new SelectJsonDoc(dataSourceDescriptor);
            // The document is serialised here and sent back as a string inside the response, so
            // the caller receives JSON nested within JSON.
            var selectScript = JsonUtils.ToJson(jsonDoc);


            return new Response(tableInfo.Key, selectScript);
        }

        

        [DataContract]
        class SelectJsonDoc
        {
            public SelectJsonDoc(DataSourceDescriptor descriptor)
            {
                SchemaName = descriptor.SchemaName;
                Id = descriptor.Id;

                const string keyFieldName = "";
                const string hierarchyName = "";

                ConnectionRef = new ConnectionRefAttr(descriptor.ConnectionRef);
                SelectDescriptor = new SelectDescriptorAttr(descriptor.SelectContent, descriptor.DroppedFields);
                // The load descriptor and the raw table both receive the descriptor's table name
                // and data fields, so the two stay in step.
                loadDescriptor = new LoadDescriptorAttr(keyFieldName, hierarchyName, descriptor.TableName, descriptor.DataFields);
                rawTable = new RawTableAttr(descriptor.TableName, descriptor.DataFields);
            }

            /// <summary>
            /// The JSON member names give the document its layout: "$schema", "id",
            /// "connectionRef", "selectDescriptor", "loadDescriptor" and "rawTable".
            /// </summary>
            [DataMember(Name = "$schema")]
            internal string SchemaName { get; set; }

            [DataMember(Name = "id")]
            internal string Id { get; set; }

            [DataMember(Name = "connectionRef")]
            internal ConnectionRefAttr ConnectionRef { get; set; }

            [DataMember(Name = "selectDescriptor")]
            internal SelectDescriptorAttr SelectDescriptor { get; set; }

            [DataMember(Name = "loadDescriptor")]
            internal LoadDescriptorAttr loadDescriptor;

            [DataMember(Name = "rawTable")]
            internal RawTableAttr rawTable;
        }

        [DataContract]
        class Response : DataContractResponse
        {
            public Response(string tableKey, string scriptText)
            {
                TableKey = tableKey;
                Text = scriptText;
                // Success is always true here. A parse or build failure surfaces as an exception
                // instead.
                Success = true;
            }

            [DataMember(Name = "tableKey")]
            internal string TableKey { get; set; }

            /// <summary>
            /// The serialised SelectJsonDoc string is returned under the "script" member.
            /// </summary>
            [DataMember(Name = "script")]
            internal string Text { get; set; }
        }
    }
}
