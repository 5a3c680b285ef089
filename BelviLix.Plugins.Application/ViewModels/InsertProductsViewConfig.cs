/*
 * Plain set of display switches with no logic; ShowSpaceColumn, ShowSystemSelectionColumn and
 * ShowAirflowColumn start true and every other switch starts false, so a fresh instance turns on
 * only those three.
 */
using Welvidor.WPFAPI;

namespace BelviLix.Plugins.Application.ViewModels
{
    public class InsertProductsViewConfig
    {
        public bool ShowProductsToDelete {get;set;}
        public bool ShowOperationColumn { get; set; }
        public bool ShowUserCodeColumn { get; set; }
        public bool ShowSpaceColumn { get; set; } = true;
        public bool ShowSymbolSelection { get; set; }
        public bool ShowAirflowArrowSelection { get; set; }
        public bool ShowUpdateProductColumns { get; set; }
        public bool ShowSystemSelectionColumn { get; set; } = true;
        public bool ShowDefaultSystemButton { get; set; }
        public bool ShowAirflowColumn { get; set; } = true;
    }
}
