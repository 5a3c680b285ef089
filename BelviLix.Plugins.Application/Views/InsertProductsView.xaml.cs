/*
 * Code-behind of the insert products dialog. The view model's config hides groups of columns, and
 * OK closes the dialog with a true result.
 */
using System.Windows;
using System.Windows.Controls;
using BelviLix.Plugins.Application.ViewModels;

// In the namespace that VentilationACADService imports, which does not import Application.Views.
namespace BelviLix.Plugins.Application.Ventilation
{
    // The rows edit the products in place; ShowDialog gives true on OK.
    public partial class InsertProductsView : Window
    {
        public InsertProductsView(InsertProductsViewModel viewModel)
        {
            DataContext = viewModel;
            InitializeComponent();
            InsertProductsViewConfig config = viewModel.Config;
            SetVisible(config.ShowUpdateProductColumns, markColumn);
            SetVisible(config.ShowOperationColumn, operationColumn);
            SetVisible(config.ShowSpaceColumn, spaceColumn);
            SetVisible(config.ShowUserCodeColumn, userCodeColumn);
            SetVisible(config.ShowAirflowColumn, airflowColumn);
            // One flag governs all the system columns together, including the pipe and drainage
            // ones.
            SetVisible(config.ShowSystemSelectionColumn, systemColumn, coolingSupplyColumn, coolingReturnColumn, heatingSupplyColumn, heatingReturnColumn, drainageColumn);
        }

        private static void SetVisible(bool visible, params DataGridColumn[] columns)
        {
            foreach (DataGridColumn column in columns)
            {
                // Collapsed takes the column out of the layout rather than leaving a blank space.
                column.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        private void OnOk(object sender, RoutedEventArgs e)
        {
            // Setting DialogResult also closes a dialog that was opened with ShowDialog.
            DialogResult = true;
        }
    }
}
