using System.Windows;
using BelviLix.Plugins.Application.ViewModels;

namespace BelviLix.Plugins.Application.Views
{
    // Each list starts at its index and the choices go to the Selected* members. ShowDialog: true on OK, false on cancel or close.
    public partial class VentilationSystemsSelectionView : Window
    {
        public VentilationSystemsSelectionView(VentilationSystemsSelectionViewModel viewModel)
        {
            DataContext = viewModel;
            InitializeComponent();
        }

        private void OnOk(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }
    }
}
