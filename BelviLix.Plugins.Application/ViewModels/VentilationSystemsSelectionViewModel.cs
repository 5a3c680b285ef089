/*
 * Sorts the project's systems into supply and return lists for ventilation, heating and cooling.
 * It then turns the default system IDs into list indexes for the dialog's preselection. Water
 * systems are split by pipe system type, so a system used for both heating and cooling appears in
 * the heating list and the cooling list.
 */
using BelviLix.Plugins.Common;
using static BelviLix.Plugins.Models.CustomerData;
using System;
using System.Collections.Generic;
using System.Resources;
using static BelviLix.Plugins.Utils;

namespace BelviLix.Plugins.Application.ViewModels
{
    public class VentilationSystemsSelectionViewModel
    {
        /// <summary>
        /// These initializers read the platform settings once, when the instance is created.
        /// </summary>
        public bool IsAutoCadPlatform { get; set; } = CustomerSpecificData.PlatformSettings.IsAutoCad;
        public bool IsRevitPlatform { get; set; } = CustomerSpecificData.PlatformSettings.IsRevit;
        public List<BelviLixProjectSystem> VentilationSupplySystems { get; set; } = new List<BelviLixProjectSystem>();
        public List<BelviLixProjectSystem> VentilationExtractSystems { get; set; } = new List<BelviLixProjectSystem>();
        public List<BelviLixProjectSystem> HeatingSupplySystems { get; set; } = new List<BelviLixProjectSystem>();
        public List<BelviLixProjectSystem> HeatingReturnSystems { get; set; } = new List<BelviLixProjectSystem>();
        public List<BelviLixProjectSystem> CoolingSupplySystems { get; set; } = new List<BelviLixProjectSystem>();
        public List<BelviLixProjectSystem> CoolingReturnSystems { get; set; } = new List<BelviLixProjectSystem>();
        public string Platform { get; set; }
        /// <summary>
        /// Keys are system kinds; values are the IDs to preselect. It may be null.
        /// </summary>
        private Dictionary<PluginSystemTypes, string> DefaultSystemIds { get; set; }
        public int VentilationSupplyIndex { get; set; }
        public int VentilationExtractIndex { get; set; }
        public int HeatingSupplyIndex { get; set; }
        public int HeatingReturnIndex { get; set; }
        public int CoolingSupplyIndex { get; set; }
        public int CoolingReturnIndex { get; set; }
        public BelviLixProjectSystem SelectedVentilationSupplySystem { get; set; }
        public BelviLixProjectSystem SelectedVentilationExtractSystem { get; set; }
        public BelviLixProjectSystem SelectedHeatingSupplySystem { get; set; }
        public BelviLixProjectSystem SelectedHeatingReturnSystem { get; set; }
        public BelviLixProjectSystem SelectedCoolingSupplySystem { get; set; }
        public BelviLixProjectSystem SelectedCoolingReturnSystem { get; set; }

        public VentilationSystemsSelectionViewModel(Dictionary<PluginSystemTypes, string> defaultSystemIds, List<BelviLixProjectSystem> allSystems)
        {
            Platform = CustomerSpecificData.PlatformSettings.PlatformId;
            DefaultSystemIds = defaultSystemIds;
            foreach (var system in allSystems)
            {
                // Systems with any other type ID are left out of every list. A water system whose
                // pipe type is not one of the three listed cases is also left out.
                switch (system.SystemTypeID)
                {
                    case MagiDefines.EWA_SystemType.EWA_SupplyAir:
                        VentilationSupplySystems.Add(system);
                        break;
                    case MagiDefines.EWA_SystemType.EWA_ExhaustAir:
                        VentilationExtractSystems.Add(system);
                        break;
                    case MagiDefines.EWA_SystemType.EWA_HeatingWaterSupply:
                        switch (system.PipeSystemType)
                        {
                            case PipeSystemType.Heating:
                                HeatingSupplySystems.Add(system);
                                break;
                            case PipeSystemType.Cooling:
                                CoolingSupplySystems.Add(system);
                                break;
                            // The same object is added to both lists, so its index can differ
                            // between the two.
                            case PipeSystemType.HeatingAndCooling:
                                HeatingSupplySystems.Add(system);
                                CoolingSupplySystems.Add(system);
                                break;
                        }
                        break;
                    case MagiDefines.EWA_SystemType.EWA_HeatingWaterReturn:
                        switch (system.PipeSystemType)
                        {
                            case PipeSystemType.Heating:
                                HeatingReturnSystems.Add(system);
                                break;
                            case PipeSystemType.Cooling:
                                CoolingReturnSystems.Add(system);
                                break;
                            case PipeSystemType.HeatingAndCooling:
                                HeatingReturnSystems.Add(system);
                                CoolingReturnSystems.Add(system);
                                break;
                        }
                        break;
                }
            }
            // With no default map, every index stays at 0, which is the first entry of each list.
            if (DefaultSystemIds == null) { return; }
            // One variable is reused by every lookup below; each TryGetValue overwrites it.
            string id = String.Empty;
            if (DefaultSystemIds.TryGetValue(PluginSystemTypes.VentilationSupply, out id) && !String.IsNullOrEmpty(id))
            {
                // FindIndex returns -1 when the ID is not in the list. A missing key or an empty
                // ID leaves the index at 0. The ID match uses string Equals, so it is
                // case-sensitive.
                VentilationSupplyIndex = VentilationSupplySystems.FindIndex(sys => sys.ID.Equals(id));
            }
            if (DefaultSystemIds.TryGetValue(PluginSystemTypes.VentilationExtract, out id) && !String.IsNullOrEmpty(id))
            {
                VentilationExtractIndex = VentilationExtractSystems.FindIndex(sys => sys.ID.Equals(id));
            }
            if (DefaultSystemIds.TryGetValue(PluginSystemTypes.HeatingSupply, out id) && !String.IsNullOrEmpty(id))
            {
                HeatingSupplyIndex = HeatingSupplySystems.FindIndex(sys => sys.ID.Equals(id));
            }
            if (DefaultSystemIds.TryGetValue(PluginSystemTypes.HeatingReturn, out id) && !String.IsNullOrEmpty(id))
            {
                HeatingReturnIndex = HeatingReturnSystems.FindIndex(sys => sys.ID.Equals(id));
            }
            if (DefaultSystemIds.TryGetValue(PluginSystemTypes.CoolingSupply, out id) && !String.IsNullOrEmpty(id))
            {
                CoolingSupplyIndex = CoolingSupplySystems.FindIndex(sys => sys.ID.Equals(id));
            }
            if (DefaultSystemIds.TryGetValue(PluginSystemTypes.CoolingReturn, out id) && !String.IsNullOrEmpty(id))
            {
                CoolingReturnIndex = CoolingReturnSystems.FindIndex(sys => sys.ID.Equals(id));
            }
        }
    }
}
