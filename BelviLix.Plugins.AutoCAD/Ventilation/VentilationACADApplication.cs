/*
 * Connects the plugin's ventilation workflow to AutoCAD. The constructor places AutoCAD-specific
 * ventilation, space and piping services in the base application's shared service slots. Most
 * command overrides first call InitializeApp to refresh the platform settings and then hand off to
 * the base command. Room settings are read from an xrecord stored under each room id, then
 * deserialized and merged. System selection pools the drawing's ventilation and heating/cooling
 * systems, then either asks the user to choose or matches them against default IDs.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.Windows;
using BelviLix.Plugins.AutoCAD.ACAD;
using BelviLix.Plugins.AutoCAD.Piping;
using BelviLix.Plugins.AutoCAD.Utils;
using BelviLix.Plugins.Application.ViewModels;
using BelviLix.Plugins.Application.Views;
using BelviLix.Plugins.Common;
using BelviLix.Plugins.MagiCOM;
using BelviLix.Plugins.Models.Ventilation;
using BelviLix.Plugins.Services;
using BelviLix.Plugins.Application.Ventilation;
using BelviLix.Plugins.Models.Spaces;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System;
using BelviLix.Plugins.AutoCAD.Spaces;
namespace BelviLix.Plugins.AutoCAD.Ventilation
{
    /// <summary>
    /// Commands reach the AutoCAD drawing only through the services assigned in the constructor, so
    /// those must be set before any command runs.
    /// </summary>
    public class VentilationACADApplication : Application.Ventilation.VentilationApplication
    {

		public VentilationACADApplication(string pluginName) : base(pluginName)
		{
			// This must come first: the next line casts this instance to VentilationACADService
			// and builds the space service around it.
			VentilationApplication.VentilationService = new VentilationACADService();
			VentilationApplication.SpaceService = new SpaceACADService((VentilationACADService)VentilationApplication.VentilationService);
            VentilationApplication.PipingService = new PipingACADService();
        }

        /// <summary>
        /// The module set on the application is handed on to the ventilation service, which reads it.
        /// </summary>
        public new VentilationConnectionModule VentilationConnModule
        {
            get
            {
                return base.VentilationConnModule;
            }
            // The chained assignment stores the value on the base first, then gives that same
            // value to the AutoCAD ventilation service, so the two stay in step.
            set
            {
                ((VentilationACADService)VentilationApplication.VentilationService).ConnectionModule =
                    base.VentilationConnModule = value;
            }
        }

        public override void CommandInsert(Version pluginVersion, bool showInsertView = false, InsertProductsViewConfig viewConfig = null, int operation = 0)
        {
            InitializeApp();
            base.CommandInsert(pluginVersion, showInsertView, viewConfig, operation);
        }

        public override void CommandInsert(Version pluginVersion, InsertMode insertMode, InsertProductsViewConfig viewConfig = null, int operation = 0)
        {
            // Passing false only refreshes the platform settings; no message appears if the host
            // add-on is missing.
            InitializeApp(false);
            base.CommandInsert(pluginVersion, insertMode, viewConfig, operation);
        }

        public override void CommandInsertDuctAccessory(Version pluginVersion, InsertProductsViewConfig viewConfig = null, string productClass = "dSilencerType")
        {
	        InitializeApp(false);
            base.CommandInsertDuctAccessory(pluginVersion, viewConfig, productClass);
        }

        public override void EditRoom(Version pluginVersion, RoomSelectionType selType = RoomSelectionType.SingleAndMulti, double roomHeight = 0,
	        InsertProductsViewConfig viewConfig = null,
	        Func<List<BelviLix.Plugins.Models.Spaces.ProductInstance>, object[]> systemsSelectionAllowanceFunc = null,
	        bool singleOnly = true, SupportedRoomShapes allowedRoomShapes = SupportedRoomShapes.RectangleOnly,
	        bool showErrorMessageForDisallowedShapes = false)
        {
           
            InitializeApp(true);
            base.EditRoom(pluginVersion, selType, roomHeight, viewConfig, systemsSelectionAllowanceFunc, singleOnly, allowedRoomShapes, showErrorMessageForDisallowedShapes);
        }

        public override void ViewRoomAirDistribution(Version pluginVersion, RoomSelectionType selType, double roomHeight, Func<List<BelviLix.Plugins.Models.Spaces.ProductInstance>, object[]> systemsSelectionAllowanceFunc = null)
        {
            InitializeApp(true);
            base.ViewRoomAirDistribution(pluginVersion, selType, roomHeight, systemsSelectionAllowanceFunc);
        }

        public override void ViewRoom(Version pluginVersion, RoomSelectionType selType, double roomHeight)
        {
            InitializeApp(true);
            base.ViewRoom(pluginVersion, selType, roomHeight);
        }

        public override void ViewRoomSound(Version pluginVersion, RoomSelectionType selType,  double roomHeight)
        {
            InitializeApp(true);
            base.ViewRoomSound(pluginVersion, selType, roomHeight);
        }

        public override void ViewProduct(Version pluginVersion)
        {
            InitializeApp(true);
            base.ViewProduct(pluginVersion);
        }

		public override RoomSettings GetRoomSettings(List<string> idList)
		{
			try
			{
				// One entry is deserialized per id, in idList order, and the whole list goes to
				// Validate on a new RoomSettings, whose result is returned.
				var roomSettings = new List<RoomSettings>();
				foreach (var roomId in idList)
				{
					// The xrecord key is the configured variable name with "_roomSettings"
					// appended, under the customer's xrecord application name.
					var xRecord = XDataUtils.GetXrecord(roomId, CustomerData.XRecordApplicationName, CustomerData.XRecordVariableName + "_roomSettings");
					roomSettings.Add(XmlSerializeUtils.DeserializeObject<RoomSettings>(xRecord, null));
				}

				return new RoomSettings().Validate(roomSettings);
			}
			catch
			{
				// Any failure, such as a missing xrecord or XML that does not deserialize, makes
				// the whole call return null instead of a partial result.
				return null;
			}
		}

        public override List<BelviLixProjectSystem> VentilationSystemsSelection(object[] values)
        {
            // values[0] must be a boxed bool, or the cast throws. values[1] becomes null if it is
            // not a Dictionary<PluginSystemTypes, string>.
            var isRequired = (bool)values[0];
            var defaultSystems = values[1] as Dictionary<PluginSystemTypes, string>;

            var selectedSystems = new List<BelviLixProjectSystem>();
            var pluginUtilsInstance = MagiComUtils.GetMagiComUtilsInstance();
           
            var projectSystems = new List<BelviLixProjectSystem>();
            // Ventilation systems come first, then piping heating and cooling systems, so both
            // kinds can be picked in the dialog or matched by ID.
            projectSystems.AddRange(AutoCadSystemsService.GetVentilationSystems());
            projectSystems.AddRange(AutoCadSystemsService.GetPipingHeatingAndCoolingSystems());

            if (isRequired)
            {
                var vm = new VentilationSystemsSelectionViewModel(defaultSystems, projectSystems);
                var view = new VentilationSystemsSelectionView(vm);

                var result = view.ShowDialog();
                // ShowDialog returns bool?, so only an explicit false (cancel) returns null.
                if (result == false)
                {
                    return null;
                }

                // Each chosen system object is tagged with the role it was picked for, so callers
                // can tell the four entries apart.
                vm.SelectedCoolingSupplySystem.PluginSystemType = PluginSystemTypes.CoolingSupply;
                vm.SelectedHeatingSupplySystem.PluginSystemType = PluginSystemTypes.HeatingSupply;
                vm.SelectedVentilationSupplySystem.PluginSystemType = PluginSystemTypes.VentilationSupply;
	            vm.SelectedVentilationExtractSystem.PluginSystemType = PluginSystemTypes.VentilationExtract;
                // Fixed order: ventilation supply, ventilation extract, heating supply, cooling
                // supply.
                selectedSystems = new List<BelviLixProjectSystem>{vm.SelectedVentilationSupplySystem, vm.SelectedVentilationExtractSystem, vm.SelectedHeatingSupplySystem, vm.SelectedCoolingSupplySystem };
            }
            else
            {
                if (defaultSystems == null)
                {
                    // With no defaults and no dialog, an empty list is returned, not null.
                    return selectedSystems;
                }

                foreach (var system in projectSystems)
                {
                    // A system is added once for each default entry whose value equals its ID. If
                    // "S1" is the default for both supply and extract, it appears twice. The order
                    // follows projectSystems, not the dictionary. PluginSystemType is not set on
                    // this path.
                    selectedSystems.AddRange(defaultSystems.Where(defaultId => system.ID.Equals(defaultId.Value))
                        .Select(defaultId => system));
                }
            }

            return selectedSystems;
        }

        /// <summary>
        /// Inserts a fan coil unit into the AutoCAD document
        /// </summary>
        /// <param name="insertMode">If a new fancoil unit should be inserted or an existing one changed</param>
        /// <param name="userPipeSelection">If the user can select pipes from the PID schema or the user will have predefined data to use</param>
        /// <param name="platformSettings">The pre-existing platform settings data</param>
        public override void CommandInsertFanCoil(InsertMode insertMode, bool userPipeSelection = true, 
	        PlatformSettings platformSettings = null, InsertProductsViewConfig viewConfig = null)
        {
            // This uses the default check, so a missing host add-on shows an error first.
            InitializeApp();
            base.CommandInsertFanCoil(insertMode, userPipeSelection, platformSettings, viewConfig);
        }

        public override void CommandViewFanCoil(string userPrompt)
        {
            InitializeApp();
            base.CommandViewFanCoil(userPrompt);
        }

        public override void CommandInsertDuctFan(string pluginPlatform, Version pluginVersion, InsertProductsViewConfig viewConfig,  bool bendIsAllowed = true)
        {
            InitializeApp(false);
            // When the host add-on is absent, an empty FanDuctData is passed on unchanged.
            var fanDuctData = new FanDuctData();
            if (MagiComUtils.GetMagiComUtilsInstance().IsBelviLixLoaded())
            {
                // The read uses the application name followed by ":" as its prefix. A null result
                // stops the command before anything is inserted.
                fanDuctData = VentilationApplication.VentilationService.ReadFanDuctData(CustomerData.ApplicationName + ":", bendIsAllowed);
                if (fanDuctData == null)
                    return;
            }

            // This calls the base InsertDuctFan with the data gathered here, not the base
            // CommandInsertDuctFan.
            base.InsertDuctFan(pluginPlatform, pluginVersion, viewConfig,  fanDuctData, bendIsAllowed);
        }

        public override void CommandInsertRoofHoodPackage(Version pluginVersion, List<BelviLixProjectSystem> systems = null)
        {
            InitializeApp();
                // If no systems are passed, only the drawing's ventilation systems are offered,
                // without the piping ones.
                base.CommandInsertRoofHoodPackage(pluginVersion, systems ?? AutoCadSystemsService.GetVentilationSystems());
        }

        public override void CommandInsertSilencer(Version pluginVersion)
        {
            InitializeApp();
            base.CommandInsertSilencer(pluginVersion);
        }

        /// <summary>
        /// Reads the platform settings again on every command, so each command sees the current
        /// ones. When checkBelviLix is true and the host add-on is not loaded, the user is shown an
        /// error message. The exception is caught here and not rethrown, so the caller still goes
        /// on to its base call.
        /// </summary>
        protected void InitializeApp(bool checkBelviLix = true)
        {
            try
            {
                // Without CustomerData the settings refresh is skipped. The message title below
                // then falls back to null through the null-conditional.
                if (CustomerData != null)
                {
                    CustomerData.PlatformSettings = MagiComUtils.GetMagiComUtilsInstance().ReadPlatformSettings();
                }

                if (checkBelviLix)
                {
	                if (!MagiComUtils.GetMagiComUtilsInstance().IsBelviLixLoaded())
	                {
		                // The exception is thrown only to reach the catch below, which shows its
		                // text in a message box.
		                throw new Exception("BelviLix is required for this operation.");

	                }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, CustomerData?.ApplicationName, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }
}
