/*
 * Code-behind for a WPF selection dialog that loads its XAML, binds it to the given view model and
 * sets a localized title.
 */
using LormeNix.Common.Properties;

namespace LormeNix.Common.Windows.Select
{
   public partial class SelectTreeBuilderDialog
   {
      public SelectTreeBuilderDialog(SelectTreeDialogViewModel viewModel)
      {
         this.InitializeComponent();

         this.ViewModel = viewModel;
         // XAML bindings resolve against the view model once it is set as the DataContext.
         this.DataContext = this.ViewModel;

         this.Title = LocalizableResourcesUI.SelectDialogTitle;
      }

      public ISelectDialogViewModel ViewModel { get; private set; }
   }
}
