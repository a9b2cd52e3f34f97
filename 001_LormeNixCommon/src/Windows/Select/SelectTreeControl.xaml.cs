/*
 * Code-behind for a tree control that copies the tree's newly selected node into the dialog view
 * model held in DataContext.
 */
using System.Windows.Controls;
using Unity;

namespace LormeNix.Common.Windows.Select
{
    /// <summary>
    /// Interaction logic for SelectTreeControl.xaml
    /// </summary>
    public partial class SelectTreeControl : UserControl
    {
        public SelectTreeControl()
        {
            InitializeComponent();
        }

        private void TreeView_OnSelectedItemChanged(object sender, System.Windows.RoutedPropertyChangedEventArgs<object> e)
        {
            var dlgModel = (SelectTreeDialogViewModel)DataContext;
            // Both casts require a SelectTreeDialogViewModel DataContext and HierarchicalTableVm
            // tree nodes; a null NewValue passes through as null.
            dlgModel.SelectedDataSourceObject = (HierarchicalTableVm) e.NewValue;
        }
    }
}
