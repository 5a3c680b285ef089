/*
 * Abstract base for the ventilation commands of a plug-in. Each command follows the same chain: it
 * picks or reads something in the drawing through the services, opens the connection module's
 * product operation, and inserts or shows the product that comes back. A null at any step ends the
 * command, mostly without a message. The services are static, so every instance of every subclass
 * shares the same ones. Subclasses supply the room settings and the systems selection dialog that
 * the room commands call.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using BelviLix.Plugins.Application.ViewModels;
using BelviLix.Plugins.Common;
using BelviLix.Plugins.Models;
using BelviLix.Plugins.Models.Extensions;
using BelviLix.Plugins.Models.Spaces;
using BelviLix.Plugins.Models.Ventilation;
using BelviLix.Plugins.Services;
using BelviLix.Plugins.Ventilation;
using Microsoft.Win32;
using static MagiDefines;

namespace BelviLix.Plugins.Application.Ventilation
{
    // The ventilation commands: products come from the connection module and go into the drawing through the ventilation service.
    public abstract class VentilationApplication : PluginApplication
    {
        protected VentilationApplication(string pluginName) : base(pluginName)
        {
        }

        public static VentilationService VentilationService { get; set; }
        public static SpaceService SpaceService { get; set; }
        public static PipingService PipingService { get; set; }

        public VentilationConnectionModule VentilationConnModule { get; set; }

        /// <summary>
        /// ViewRoom calls this with the picked room ids and shows a message when the result is null
        /// or has no values.
        /// </summary>
        public abstract RoomSettings GetRoomSettings(List<string> idList);

        // values[0]: whether the user has to pick the systems; values[1]: the default systems by type. Null on cancel.
        public abstract List<BelviLixProjectSystem> VentilationSystemsSelection(object[] values);

        /// <summary>
        /// Both overloads start the same insert operation. They differ only in what goes to the
        /// service: a flag to show the insert view, or an insert mode.
        /// </summary>
        public virtual void CommandInsert(Version pluginVersion, bool showInsertView = false, InsertProductsViewConfig viewConfig = null, int operation = 0)
        {
            AirDevice device = VentilationConnModule.StartInsertOperation(pluginVersion, CustomerData.ApplicationName, operation);
            if (device != null)
            {
                VentilationService.InsertAirDevice(device, showInsertView, viewConfig);
            }
        }

        public virtual void CommandInsert(Version pluginVersion, InsertMode insertMode, InsertProductsViewConfig viewConfig = null, int operation = 0)
        {
            AirDevice device = VentilationConnModule.StartInsertOperation(pluginVersion, CustomerData.ApplicationName, operation);
            if (device != null)
            {
                VentilationService.InsertAirDevice(device, insertMode, viewConfig);
            }
        }

        /// <summary>
        /// Only a product whose class equals productClass, ignoring case, is inserted; any other
        /// product gets a message naming the expected class.
        /// </summary>
        public virtual void CommandInsertDuctAccessory(Version pluginVersion, InsertProductsViewConfig viewConfig = null, string productClass = "dSilencerType")
        {
            AirDevice device = VentilationConnModule.StartInsertOperation(pluginVersion, CustomerData.ApplicationName, 0);
            if (device == null)
            {
                return;
            }
            if (!string.Equals(device.Class, productClass, StringComparison.OrdinalIgnoreCase))
            {
                ShowText("The selected product is not of the type " + productClass + ".");
                return;
            }
            VentilationService.InsertDuctAccessory(device, viewConfig);
        }

        public virtual void CommandInsertSilencer(Version pluginVersion)
        {
            // The type pattern drops any product that is not a Silencer, without a message.
            if (VentilationConnModule.StartInsertOperation(pluginVersion, CustomerData.ApplicationName, 0) is Silencer silencer)
            {
                VentilationService.InsertSilencer(silencer);
            }
        }

        // A single exhaust or outdoor cowl, connected to the first exhaust or outdoor system of the given ones.
        public virtual void CommandInsertRoofHoodPackage(Version pluginVersion, List<BelviLixProjectSystem> systems = null)
        {
            AirDevice device = VentilationConnModule.StartInsertOperation(pluginVersion, CustomerData.ApplicationName, 0);
            if (device == null)
            {
                return;
            }
            // When no variant is selected the first one is used, and its user code and airflow
            // fill the package.
            AirDeviceVariant variant = device.GetSelectedVariant() ?? device.Variants.First();
            // Class dExhaustType makes an exhaust cowl and every other class an outdoor one. Both
            // airflows get the same value, but only one side is marked as included and holds the
            // device.
            bool exhaust = device.Class == "dExhaustType";
            // Each system id stays null when no systems are given or none of them has the needed
            // type.
            VentilationService.InsertAirDevicePackage(new AirDevicePackage
            {
                Devices = { device },
                UserCode = variant.UserCode,
                IncludesExhaustDevice = exhaust,
                ExhaustDevice = exhaust ? device : null,
                ExhaustAirflow = variant.AirFlow,
                ExhaustSystemID = systems?.FirstOrDefault(s => s.SystemTypeID == EWA_SystemType.ESTP_EXHAUST)?.ID,
                IncludesOutdoorDevice = !exhaust,
                OutdoorDevice = exhaust ? null : device,
                OutdoorAirflow = variant.AirFlow,
                OutdoorSystemID = systems?.FirstOrDefault(s => s.SystemTypeID == EWA_SystemType.ESTP_OUTDOOR)?.ID
            });
        }

        public virtual void CommandInsertFanCoil(InsertMode insertMode, bool userPipeSelection = true, PlatformSettings platformSettings = null, InsertProductsViewConfig viewConfig = null)
        {
            // Given platform settings replace the customer's before the insert, so the insert sees
            // them.
            if (platformSettings != null)
            {
                CustomerData.PlatformSettings = platformSettings;
            }
            List<BelviLixProjectSystem> pipeSystems = null;
            // With userPipeSelection false the pipe dialog is skipped and pipeSystems stays null.
            // A cancelled dialog ends the command.
            if (userPipeSelection && !PipingService.SelectHeatingAndCoolingPipes(out pipeSystems))
            {
                return;
            }
            // The product model matches the pre-selected systems by their plug-in type.
            foreach (BelviLixProjectSystem system in pipeSystems ?? new List<BelviLixProjectSystem>())
            {
                system.PluginSystemType = PipeSystemPluginType(system);
            }
            // The fan coil operation takes the version stored in the customer data, since this
            // command has no version parameter.
            AirDevice fanCoil = VentilationConnModule.StartInsertOperation(CustomerData.PluginAppVersion, CustomerData.ApplicationName, 0);
            if (fanCoil != null)
            {
                VentilationService.InsertAirDevice(fanCoil, insertMode, viewConfig, pipeSystems);
            }
        }

        /// <summary>
        /// Supply or return by the system's type, heating or cooling by its pipe system type; undefined for other pipe systems.
        /// </summary>
        private static PluginSystemTypes PipeSystemPluginType(BelviLixProjectSystem system)
        {
            // ESTP_PIPE counts as supply and any other system type as return. A hot water supply
            // pipe system therefore gives SUPPLY_HEATING on an ESTP_PIPE system and RETURN_HEATING
            // on any other.
            bool supply = system.SystemTypeID == EWA_SystemType.ESTP_PIPE;
            if (system.PipeSystemType == Utils.PipeSystemType.PIPESYSTEM_HOTWATER_SUPPLY)
            {
                return supply ? PluginSystemTypes.SUPPLY_HEATING : PluginSystemTypes.RETURN_HEATING;
            }
            if (system.PipeSystemType == Utils.PipeSystemType.PIPESYSTEM_CHILLEDWATER_SUPPLY)
            {
                return supply ? PluginSystemTypes.SUPPLY_COOLING : PluginSystemTypes.RETURN_COOLING;
            }
            return PluginSystemTypes.UNDEFINED;
        }

        public virtual void CommandViewFanCoil(string userPrompt)
        {
            // Only a fan coil is shown; a cancel or any other product does nothing.
            if (VentilationService.GetAirDevice(out bool cancelled, out bool preSelected, userPrompt) is FanCoil fanCoil)
            {
                ShowProduct(fanCoil);
            }
        }

        public virtual void ViewProduct(Version pluginVersion)
        {
            AirDevice device = VentilationService.GetAirDevice(out bool cancelled, out bool preSelected);
            if (device != null)
            {
                ShowProduct(device);
            }
        }

        // Reads the duct the fan goes on; a cancelled read stops the command.
        public virtual void CommandInsertDuctFan(string pluginPlatform, Version pluginVersion, InsertProductsViewConfig viewConfig, bool bendIsAllowed = true)
        {
            FanDuctData fanDuctData = VentilationService.ReadFanDuctData(CustomerData.ApplicationName + ":", bendIsAllowed);
            if (fanDuctData != null)
            {
                InsertDuctFan(pluginPlatform, pluginVersion, viewConfig, fanDuctData, bendIsAllowed);
            }
        }

        // The configurator opens on the duct's data; the fan it returns goes onto the duct.
        public void InsertDuctFan(string pluginPlatform, Version pluginVersion, InsertProductsViewConfig viewConfig, FanDuctData fanDuctData, bool bendIsAllowed)
        {
            // ConnectionMode.New starts a new fan from the duct data, while the update command
            // opens the existing variant.
            Fan fan = VentilationConnModule.StartInsertFanOperation(pluginPlatform, pluginVersion, CustomerData.ApplicationName, ConnectionMode.New, fanDuctData);
            if (fan != null)
            {
                VentilationService.InsertDuctAccessory(fan, viewConfig);
            }
        }

        // The configurator opens on the picked fan and its duct; the fan it returns replaces the picked one.
        public void CommandUpdateDuctFan(string pluginPlatform, Version pluginVersion, InsertProductsViewConfig viewConfig)
        {
            var ductData = new FanDuctData();
            // The service fills ductData from the picked fan's duct, and a null variant means no
            // fan was picked.
            AirDeviceVariant variant = VentilationService.SelectDuctFanForUpdate(ref ductData);
            if (variant == null)
            {
                return;
            }
            Fan fan = VentilationConnModule.StartInsertFanOperation(pluginPlatform, pluginVersion, CustomerData.ApplicationName, ConnectionMode.Open, ductData, variant);
            if (fan != null)
            {
                // The updated fan goes in through InsertAirDevice in InsertForMcOnly mode, not as
                // a duct accessory like a new fan.
                VentilationService.InsertAirDevice(fan, InsertMode.InsertForMcOnly, viewConfig);
            }
        }

        // A product file that the configurator saved, read by the connection module.
        public void CommandImportDuctAccessory(InsertProductsViewConfig viewConfig)
        {
            var dialog = new OpenFileDialog { Filter = "Product file (*.xml)|*.xml" };
            // Cancelling the file dialog ends the command.
            if (dialog.ShowDialog() != true)
            {
                return;
            }
            AirDevice device = VentilationConnModule.StartImportAirDeviceOperation(dialog.FileName);
            if (device != null)
            {
                VentilationService.InsertDuctAccessory(device, viewConfig);
            }
        }

        // The selected variant of the picked fan, or null when no fan is picked.
        public AirDeviceVariant CommandViewDuctFan()
        {
            AirDevice device = VentilationService.GetAirDevice(out bool cancelled, out bool preSelected, CustomerData.ApplicationName + ": Select fan");
            // A picked product that is not a fan type also gives null.
            return device != null && device.IsFanType() ? device.GetSelectedVariant() : null;
        }

        public bool GetSelectionToolCADProjectLink(ProjectLinkInfo projectLinkInfo)
        {
            string projectId = SpaceService.GetProjectLink();
            // A null or empty link returns false and leaves projectLinkInfo unchanged; otherwise
            // its ProjectId is set.
            if (string.IsNullOrEmpty(projectId))
            {
                return false;
            }
            projectLinkInfo.ProjectId = projectId;
            return true;
        }

        // A product goes into the picked room, connected to the systems chosen for the room's products.
        public virtual void EditRoom(Version pluginVersion, RoomSelectionType selType = RoomSelectionType.SingleAndMulti, double roomHeight = 0, InsertProductsViewConfig viewConfig = null,
            Func<List<ProductInstance>, object[]> systemsSelectionAllowanceFunc = null, bool singleOnly = true, SupportedRoomShapes allowedRoomShapes = SupportedRoomShapes.RectangleOnly,
            bool showErrorMessageForDisallowedShapes = false)
        {
            List<string> rooms = SpaceService.SelectRooms(selType, roomHeight, singleOnly, allowedRoomShapes, showErrorMessageForDisallowedShapes);
            // Each step runs only when the one before gave a result. No rooms means no systems
            // dialog, and a cancelled systems dialog (null) means no insert operation.
            List<BelviLixProjectSystem> systems = rooms?.Count > 0 ? SelectRoomSystems(rooms, systemsSelectionAllowanceFunc) : null;
            AirDevice device = systems == null ? null : VentilationConnModule.StartInsertOperation(pluginVersion, CustomerData.ApplicationName, 0);
            if (device != null)
            {
                // Here true shows the insert view, and the chosen systems go along with the
                // device.
                VentilationService.InsertAirDevice(device, true, viewConfig, systems);
            }
        }

        // The settings of the picked room.
        public virtual void ViewRoom(Version pluginVersion, RoomSelectionType selType, double roomHeight)
        {
            List<string> rooms = SpaceService.SelectRooms(selType, roomHeight, true, SupportedRoomShapes.AllShapes, false);
            if (rooms?.Count > 0)
            {
                RoomSettings settings = GetRoomSettings(rooms);
                // Each setting is shown as "item: value" on its own line.
                ShowText(settings == null || settings.Values.Count == 0 ? "The room has no settings." : string.Join("\n", settings.Values.Select(v => v.Item + ": " + v.Value)));
            }
        }

        // The airflow of the picked rooms' air devices per system, only of the chosen systems when any are chosen.
        public virtual void ViewRoomAirDistribution(Version pluginVersion, RoomSelectionType selType, double roomHeight, Func<List<ProductInstance>, object[]> systemsSelectionAllowanceFunc = null)
        {
            List<string> rooms = SpaceService.SelectRooms(selType, roomHeight, false, SupportedRoomShapes.AllShapes, false);
            List<BelviLixProjectSystem> systems = rooms?.Count > 0 ? SelectRoomSystems(rooms, systemsSelectionAllowanceFunc) : null;
            if (systems == null)
            {
                return;
            }
            // An empty systems list applies no filter, so all air devices are kept. Each group
            // sums its devices' airflow: devices of 50 and 70 l/s on system S1 give "System S1:
            // 120 l/s (2 products)".
            var lines = SpaceService.GetRoomProducts(rooms).OfType<AirDeviceInstance>()
                .Where(p => systems.Count == 0 || systems.Exists(s => s.ID == p.SystemId))
                .GroupBy(p => p.SystemId)
                .Select(g => string.Format(CultureInfo.InvariantCulture, "System {0}: {1:0} l/s ({2} products)", g.Key, g.Sum(p => p.AirFlow), g.Count()));
            ShowText(lines.Any() ? string.Join("\n", lines) : "The room has no air devices.");
        }

        // The total sound power level of the picked rooms' products.
        public virtual void ViewRoomSound(Version pluginVersion, RoomSelectionType selType, double roomHeight)
        {
            List<string> rooms = SpaceService.SelectRooms(selType, roomHeight, false, SupportedRoomShapes.AllShapes, false);
            if (rooms?.Count > 0)
            {
                List<double> levels = SpaceService.GetRoomProducts(rooms).Select(p => SpaceService.GetSoundPowerLevel(p.Id)).ToList();
                // Levels add by energy, as 10·log10(Σ10^(L/10)), so two products of 40 dB give
                // 43.0 dB, not 80.
                ShowText(levels.Count == 0 ? "The room has no products." : string.Format(CultureInfo.InvariantCulture, "Sound power level of the {0} products: {1:0.0} dB",
                    levels.Count, 10 * Math.Log10(levels.Sum(level => Math.Pow(10, level / 10)))));
            }
        }

        private List<BelviLixProjectSystem> SelectRoomSystems(List<string> rooms, Func<List<ProductInstance>, object[]> systemsSelectionAllowanceFunc)
        {
            // Without a function the dialog gets {false, null}, so the user need not pick and no
            // default systems are given. A function sees the rooms' products and decides both
            // values.
            return VentilationSystemsSelection(systemsSelectionAllowanceFunc?.Invoke(SpaceService.GetRoomProducts(rooms)) ?? new object[] { false, null });
        }

        private void ShowProduct(AirDevice device)
        {
            // A device with no selected variant still shows its class, and the variant's values
            // come out empty.
            AirDeviceVariant variant = device.GetSelectedVariant();
            var lines = new List<string> { device.Class + " " + variant?.ProductCode, "User code: " + variant?.UserCode, string.Format(CultureInfo.InvariantCulture, "Airflow: {0:0} l/s", variant?.AirFlow) };
            lines.AddRange(variant?.AdditionalProperties.Select(p => p.Item + ": " + p.Value) ?? Enumerable.Empty<string>());
            ShowText(string.Join("\n", lines));
        }

        private void ShowText(string text)
        {
            // Every message uses the application name as its caption.
            MessageBox.Show(text, CustomerData?.ApplicationName);
        }
    }
}
