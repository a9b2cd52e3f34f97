/*
 * Builds a preview table for a query: it opens a source connection, parses the query, creates a
 * data reader and asks it for at most MaxRowCount rows, 25 by default. The first returned row is
 * taken as column names and the rest as data, and the result is published through PreviewData so
 * bindings refresh.
 */
using System;
using System.Collections.Generic;
using System.Data;

using Unity;

using LormeNix.Common.DataContracts;
using LormeNix.Common.Factories;
using LormeNix.Common.Metadata;
using LormeNix.Common.Services;
using LormeNix.Common.Source;
using LormeNix.Common.Windows.Models;

namespace LormeNix.Common.Windows
{
	public class PreviewDataViewModel : ViewModelBase
	{
		private readonly ISourceConnectionFactory sourceConnectionFactory;

		private readonly IConnectorSourceDataReaderFactory connectorSourceDataReaderFactory;

		private readonly IQueryParserService queryParserService;

		private DataTable previewData;

		[InjectionConstructor]
		public PreviewDataViewModel(ISourceConnectionFactory sourceConnectionFactory, IConnectorSourceDataReaderFactory connectorSourceDataReaderFactory, IQueryParserService queryParserService)
		{
			this.sourceConnectionFactory = sourceConnectionFactory;
			this.connectorSourceDataReaderFactory = connectorSourceDataReaderFactory;
			this.queryParserService = queryParserService;
			MaxRowCount = 25;
		}

		public DataTable PreviewData
		{
			get
			{
				return previewData;
			}

			set
			{
				if (value != previewData)
				{
					previewData = value;
					OnPropertyChanged("PreviewData");
				}
			}
		}

		public int MaxRowCount { get; set; }

		public void Preview(IConnectionProperties connectionProperties, string query)
		{
			// Surrounding whitespace and trailing semicolons are removed, so "select 1;; " becomes
			// "select 1"; null or blank queries pass through unchanged.
			var cleanedQuery = !string.IsNullOrWhiteSpace(query) ? query.Trim().TrimEnd(';') : query;
			var sourceConnection = sourceConnectionFactory.Create(connectionProperties);
			var sourceQueryDescriptor = queryParserService.Parse(sourceConnection, cleanedQuery);
			var sourceDataReader = connectorSourceDataReaderFactory.Create(sourceConnection, sourceQueryDescriptor);
			PreviewData = GetPreviewDataTable(sourceDataReader.PreviewData(MaxRowCount));
		}

		private DataTable GetPreviewDataTable(IEnumerable<PreviewDataRow> rows)
		{
			DataTable previewTable = new DataTable();
			int rowIndex = 0;

			foreach (var row in rows)
			{
				// The first row holds the header names, so it adds columns instead of a data row;
				// with no rows the table has no columns.
				if (rowIndex == 0)
				{
					int index = 0;
					foreach (var columnName in row.Values)
					{
						CreateColumn(previewTable, columnName, ref index);
					}
				}
				else
				{
					DataRow tableRow = previewTable.NewRow();
					for (int index = 0; index < row.Values.Length; index++)
					{
						tableRow[index] = row.Values[index];
					}

					previewTable.Rows.Add(tableRow);
				} 

				rowIndex++;
			}

			return previewTable;
		}

		private static void CreateColumn(DataTable table, string columnName, ref int index)
		{
			// Columns are named by position, "0", "1" and so on, and the real name goes into
			// Caption.
			var dataColumn = table.Columns.Add(index.ToString());
			// WPF reads one underscore in a header as an access key marker, so doubling keeps it
			// visible: "ORDER_ID" is stored as "ORDER__ID".
			columnName = columnName.Replace("_", "__");
			dataColumn.Caption = columnName;
			index = index + 1;
		}
	}
}
