using System.Collections.ObjectModel;
using System.Linq;
using LormeNix.Common.Windows.Select;
using Xunit;

namespace LormeNix.Tests.Common
{
    public class SelectTreeModelsTests
    {
        /// <summary>
        /// A table as the select tree dialog builds it: its data fields, then its key fields, with its nested tables.
        /// </summary>
        private static HierarchicalTableVm Table(string name, bool pk, bool fk, string[] fields, params HierarchicalTableVm[] nested)
        {
            var table = new HierarchicalTableVm { Name = name, NestedTables = new ObservableCollection<HierarchicalTableVm>(nested) };
            table.NestedTables.ToList().ForEach(t => t.Parent = table);
            table.Fields = new ObservableCollection<HierarchicalTableFieldVm>(fields.Select(f => new HierarchicalTableFieldVm { Name = f, Parent = table }));
            if (pk)
                table.Fields.Add(table.PkFieldVm = new HierarchicalTableFieldVm { Name = "__KEY_" + name, IsEnabled = false, IsFk = true });
            if (fk)
                table.Fields.Add(table.FkFieldVm = new HierarchicalTableFieldVm { Name = "__FK_" + name, IsEnabled = false, IsFk = true });
            return table;
        }

        [Fact]
        public void UntickingOneOfAllDataFields_LeavesTheTablePartlyTicked()
        {
            var leaf = Table("leaf", false, true, new[] { "l1" });
            var middle = Table("middle", true, true, new[] { "m1", "m2", "m3" }, leaf);
            Table("root", true, false, new[] { "r1" }, middle);
            leaf.Fields[0].IsChecked = true;
            middle.Fields.Take(3).ToList().ForEach(f => f.IsChecked = true);
            Assert.True(middle.IsChecked);

            // The middle table's key to the leaf is ticked, its key to the root is not.
            middle.Fields[0].IsChecked = false;

            Assert.Null(middle.IsChecked);
        }
    }
}
