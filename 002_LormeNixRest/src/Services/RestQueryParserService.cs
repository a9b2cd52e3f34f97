/*
 * Turns a query string into a source descriptor. The lexer feeds the parser, and the parsed root
 * table and all its nested tables are flattened into one master table whose fields are all typed
 * as strings. An extra field with a name unique among those fields is appended. Any override
 * parameters from the query, and optionally an input-symbol limit, are attached.
 */
using System;
using LormeNix.Common.Exceptions;
using LormeNix.Common.Services;
using LormeNix.Rest.Logging;
using LormeNix.Rest.Parser;
using LormeNix.Rest.Properties;
using LormeNix.Rest.Query;
using LormeNix.Common.Source;
using GarvovexView.Qvx.QvxLibrary;
using System.Linq;
using LormeNix.Common.DataContracts;
using LormeNix.Common.Utilities;

namespace LormeNix.Rest.Services
{
    public class RestQueryParserService : IQueryParserService
    {
        SourceQueryDescriptor IQueryParserService.Parse(ISourceConnection sourceConnection, string query)
        {
            // The interface call passes no metadata parameters, so no symbol limit is set on that
            // path.
            return Parse(sourceConnection, query);
        }

        public SourceQueryDescriptor Parse(ISourceConnection sourceConnection, string query,
            GetTableMetadataParameters tableMetadataParameters = null)
        {
            var lexer = new Lexer(query);
            var parser = new Query.Parser(lexer.Lexems);
            QueryParseResult res;
            try
            {
                res = parser.ParseQuery();
            }
            catch (Exception e)
            {
                // Any parser failure, whatever its type, becomes a QueryParserError with the
                // original message plus a syntax hint.
                throw new InvalidConnectAndSelectException(
                    $"{e.Message} {System.Environment.NewLine} {LocalizableResourcesUI.RestQueryParserService_Parse_Check_syntax}",
                    InvalidConnectAndSelectReason.QueryParserError);
            }

            var rootTable = res.RootTableMetadata;
            // Links the tables to their parents before AllTables is walked below.
            rootTable.SetParent();

            var allFields = rootTable.AllTables.SelectMany(t => t.Fields)
                .Select(f => new FieldInfo(f.Alias, "", "string", null) { Alias = f.Alias });
            var masterTableDescriptor = new RestSourceQueryDescriptor("RestConnectorMasterTable", "", allFields, rootTable);
            
            // Starts from "__extra_" and applies the "_u{}" suffix pattern only if that name is
            // already taken by a field.
            string extraFieldName = Unique.MakeUniqueName("__extra_", masterTableDescriptor.Fields, f => f.Name, "_u{}");

            masterTableDescriptor.Fields.Add(new FieldInfo(extraFieldName,null,null,null));

            masterTableDescriptor.ExtraFieldName = extraFieldName;
            masterTableDescriptor.WithConnectionOverrideParameters = res.WithConnectionOverrideParameters;
            
            if (tableMetadataParameters != null)
            {
                masterTableDescriptor.LimitInputSymbolsCount = MetadataHelpers.GetLimit(tableMetadataParameters);
            }

            return masterTableDescriptor;
        }
    }
}
