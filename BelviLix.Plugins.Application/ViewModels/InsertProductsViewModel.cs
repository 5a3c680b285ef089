/*
 * Builds the rows of the insert products dialog. Each product gets a ProductModel that refers to
 * the same system, piping and drainage lists and the same settings, so a change to a shared list
 * shows in every row.
 */
using System.Collections.Generic;
using System.Linq;
using BelviLix.Plugins.Common;
using BelviLix.Plugins.Models.Ventilation;

namespace BelviLix.Plugins.Application.ViewModels
{
    // One ProductModel row a product, all sharing the project systems; Config says which columns show.
    public class InsertProductsViewModel
    {
        public List<ProductModel> Products { get; }
        public InsertProductsViewConfig Config { get; }

        public InsertProductsViewModel(List<AirDevice> products, List<BelviLixProjectSystem> systems, List<BelviLixProjectSystem> pipingSystems, bool systemsComboEnabled,
            List<BelviLixProjectSystem> preSelectedSystems, PlatformSettings settings, InsertProductsViewConfig viewConfig, List<BelviLixProjectSystem> drainageSystems)
        {
            // A missing config falls back to the defaults, so the view can always read Config.
            Config = viewConfig ?? new InsertProductsViewConfig();
            Products = products.Select(product => new ProductModel
            {
                Product = product,
                Systems = systems,
                PipingSystems = pipingSystems,
                DrainageSystems = drainageSystems,
                PreSelectedSystems = preSelectedSystems,
                SystemsComboEnabled = systemsComboEnabled,
                Settings = settings
            }).ToList();
            // Each new view model replaces this static list, so the rows can reach the other rows
            // of the latest dialog.
            ProductModel.AllProductsModels = Products;
        }
    }
}
