/*
 * Wraps one AHU for the install list. It creates its selections view model and marks the AHU
 * selected or not from the last chosen ID. It also decides whether the install control is shown:
 * never for components, otherwise as the caller requests.
 */
using BelviLix.Plugins.Common;
using BelviLix.Plugins.Models.AHU;
using System.Collections.Generic;
using System.Windows;
using Welvidor.WPFAPI.ViewModels;

namespace BelviLix.Plugins.Application.ViewModels
{
    public class InstallPluginAhuViewModel : VMBase
    {
        private bool canInstall = true;
        public InstallPluginAhuViewModel(PluginPlatform pluginPlatform, PluginAhu ahu, List<BelviLixProjectSystem> systems, bool canInstall, InstallViewMode mode, string lastAhuID = "")
        {
            Ahu = ahu;

            // A component opened from the insert command always gets selections built with true,
            // whatever canInstall was passed. All other cases pass the caller's value.
            if (ahu.IsComponent && mode == InstallViewMode.InsertCommand)
            {
                BelviLixSelectionsVM = new BelviLixSelectionsViewModel(pluginPlatform, systems, Ahu, true);
            }
            else
            {
                BelviLixSelectionsVM = new BelviLixSelectionsViewModel(pluginPlatform, systems, Ahu, canInstall);
            }
            
            // With a last ID given, only the AHU whose ID matches stays selected. With no ID,
            // Selected is left as it was.
            if (!string.IsNullOrEmpty(lastAhuID))
            {
                ahu.Selected = false;
                if(Ahu.ID == lastAhuID)
                {
                    ahu.Selected = true;
                }
            }

            // Components never show the install control, even when canInstall is true.
            if (ahu.IsComponent)
            {
                this.canInstall = false;
            }
            else
            {
                this.canInstall = canInstall;
            }
        }

        public PluginAhu Ahu { get; set; }

        public Visibility CanInstall
        {
            get
            {
                if (canInstall)
                    return Visibility.Visible;
                else
                    return Visibility.Collapsed;
            }
        }

        public bool Expanded { get; set; }
        public BelviLixSelectionsViewModel BelviLixSelectionsVM { get; set; }
    }
}
