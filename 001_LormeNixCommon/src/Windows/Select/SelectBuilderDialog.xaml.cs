/*
 * Window code-behind that binds the given SelectDialogViewModel as its data context, sets a
 * localized title, and calls SetViewClosed on the view model when the window closes.
 */
using LormeNix.Common.Properties;
using System;
using System.Windows;


namespace LormeNix.Common.Windows.Select
{
    public partial class SelectBuilderDialog
    {
        public SelectBuilderDialog(SelectDialogViewModel viewModel)
        {
            InitializeComponent();

            ViewModel = viewModel;
            this.DataContext = ViewModel;
            this.Title = LocalizableResourcesUI.SelectDialogTitle;
        }

        public ISelectDialogViewModel ViewModel { get; private set; }

        /// <summary>
        /// The ViewModel property is typed as an interface, so the handler casts it back to the
        /// concrete view model.
        /// </summary>
        private void SelectBuilderDialog_OnClosed(object sender, EventArgs e)
        {
            (ViewModel as SelectDialogViewModel).SetViewClosed();
        }

    }
}
