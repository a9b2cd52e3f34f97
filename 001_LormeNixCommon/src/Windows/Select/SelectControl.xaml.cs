/*
 * Code-behind that mirrors the list control's selection changes into the view model's
 * SelectedFields collection.
 */
using System.Windows.Controls;


namespace LormeNix.Common.Windows.Select
{
    public partial class SelectControl
    {
        public SelectControl()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Removals are applied before additions. DataContext must be a SelectDialogViewModel, and
        /// each item is cast to SelectBuilderField.
        /// </summary>
        private void Selector_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            foreach (var removedField in e.RemovedItems)
            {
                (this.DataContext as SelectDialogViewModel).SelectedFields.Remove(removedField as SelectBuilderField);
            }

            foreach (var addedField in e.AddedItems)
            {
                (this.DataContext as SelectDialogViewModel).SelectedFields.Add(addedField as SelectBuilderField);
            }
        }
    }
}
