/*
 * Code-behind of the fan view window. It binds to the given variant and lists only the variant's
 * visible additional properties.
 */
using System.Windows;
using BelviLix.Plugins.Models;
using BelviLix.Plugins.Models.Ventilation;

namespace BelviLix.Plugins.Application.Views
{
    // Shows the selected fan variant and its visible additional properties (modeless).
    public partial class AxialFanView : Window
    {
        public AxialFanView(AirDeviceVariant variant, CustomerData customerData)
        {
            // The data context is set before InitializeComponent, so the bindings find the variant
            // when the XAML loads.
            DataContext = variant;
            InitializeComponent();
            Title = customerData.GetApplicationNameVersion();
            properties.ItemsSource = variant.AdditionalProperties.FindAll(p => p.Visible);
        }

        private void OnClose(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
