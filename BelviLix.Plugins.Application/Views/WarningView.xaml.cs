using System.Windows;

namespace BelviLix.Plugins.Application.Views
{
    // DataContext is the warning text; ShowDialog gives true on OK.
    public partial class WarningView : Window
    {
        public WarningView()
        {
            InitializeComponent();
        }

        private void OnOk(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }
    }
}
