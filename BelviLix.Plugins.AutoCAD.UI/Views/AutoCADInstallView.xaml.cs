using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using BelviLix.Plugins.AutoCAD.UI.ViewModels;
using BelviLix.Plugins.Models.AHU;

namespace BelviLix.Plugins.AutoCAD.UI.Views
{
    /// <summary>
    /// ShowDialog: true on OK (View mode has none); connections left without a project system are
    /// confirmed first.
    /// </summary>
    public partial class AutoCADInstallView : Window
    {
        private readonly AutoCADInstallViewModel viewModel;

        public AutoCADInstallView(AutoCADInstallViewModel viewModel)
        {
            this.viewModel = viewModel;
            DataContext = viewModel;
            InitializeComponent();
            preview.SetGSPreview(viewModel.Preview);
            viewModel.Preview.SetControl(preview);
        }

        private void OnOk(object sender, RoutedEventArgs e)
        {
            var missing = viewModel.ConnectionsWithoutSystem();
            if (missing.Count == 0
                || MessageBox.Show("These connections have no system:\n" + string.Join("\n", missing)
                    + "\n\nInstall anyway?", Title, MessageBoxButton.YesNo) == MessageBoxResult.Yes)
            {
                DialogResult = true;
            }
        }

        /// <summary>
        /// A url document opens its link, a pdf document its temp file.
        /// </summary>
        private void OnOpenDocument(object sender, RoutedEventArgs e)
        {
            if (((ListView)sender).SelectedItem is DocumentProperty document)
            {
                string target = document.Type?.ToLower() == "url" ? document.Content : document.FileName;
                if (!string.IsNullOrEmpty(target))
                {
                    Process.Start(target);
                }
            }
        }
    }
}
