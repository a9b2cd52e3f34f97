/*
 * Pairs a table description with the fields selected from it. Both are set once by the constructor
 * and cannot be reassigned from outside.
 */
namespace LormeNix.Common.DataContracts
{
    public class GenerateScriptSelectionInfo
    {
        public GenerateScriptSelectionInfo(TableInfo tableInfo, SelectedFieldsInfo selectedFieldsInfo)
        {
            this.TableInfo        = tableInfo;
            this.SelectedFieldsInfo = selectedFieldsInfo;
        }

        public TableInfo TableInfo { get; private set; }

        public SelectedFieldsInfo SelectedFieldsInfo { get; private set; }
    }
}
