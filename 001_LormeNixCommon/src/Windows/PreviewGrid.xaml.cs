/*
 * Shows a preview DataTable in a grid and exposes DataSource and MaxRowCountVisibility as
 * dependency properties for binding.
 */
using System.Windows;
using System.Windows.Controls;
using System.Data;

namespace LormeNix.Common.Windows
{
	/// <summary>
	/// Interaction logic for PreviewGrid.xaml
	/// </summary>
	public partial class PreviewGrid : UserControl
	{
		public static readonly DependencyProperty DataSourceProperty = DependencyProperty.Register("DataSource", typeof(DataTable), typeof(PreviewGrid));

		public static readonly DependencyProperty MaxRowCountVisibilityProperty = DependencyProperty.Register("MaxRowCountVisibility", typeof(Visibility), typeof(PreviewGrid));

		public DataTable DataSource
		{
			get
			{
				return (DataTable)GetValue(DataSourceProperty);
			}

			set
			{
				SetValue(DataSourceProperty, value);
			}
		}

		public Visibility MaxRowCountVisibility
		{
			get
			{
				return (Visibility)GetValue(MaxRowCountVisibilityProperty);
			}

			set
			{
				SetValue(MaxRowCountVisibilityProperty, value);
			}
		}

		public PreviewGrid()
		{
			InitializeComponent();
		}
		
		private void PreviewDatagrid_OnAutoGeneratingColumn(object sender, DataGridAutoGeneratingColumnEventArgs e)
		{
			if (DataSource != null)
			{
				e.Column.Header = DataSource.Columns[e.Column.Header.ToString()].Caption;
			}
		}
	}
}
