/*
 * Contract that returns a table's row count, as a long, over a source connection.
 */
using LormeNix.Common.Source;
using LormeNix.Common.DataContracts;

namespace LormeNix.Common.Metadata
{
    public interface IRowCountCapability
    {
        long GetRowCount(ISourceConnection sourceConnection, TableInfo tableInfo);
    }
}
