using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Runtime;
using Autodesk.Windows;
using BelviLix.Plugins.Application.AHU;
using BelviLix.Plugins.Application.ViewModels;
using BelviLix.Plugins.Application.Views;
using BelviLix.Plugins.AutoCAD.ACAD;
using BelviLix.Plugins.AutoCAD.AHU;
using BelviLix.Plugins.AutoCAD.UI.Views;
using BelviLix.Plugins.Common;
using BelviLix.Plugins.Models;
using BelviLix.Plugins.Models.AHU;
using BelviLix.Plugins.MagiCOM;
using BelviLix.Plugins.AutoCAD.Utils;
using BelviLix.Plugins.AutoCAD.UI.ViewModels;

namespace BelviLix.Plugins.AutoCAD.UI
{
    /// <summary>
    /// AutoCAD entry point for the air handling unit commands; base AhuPluginApplication supplies
    /// the shared import, update and install flow.
    /// </summary>
    public class AutoCADAhuPluginApplication : AhuPluginApplication, IExtensionApplication
    {
        /// <summary>
        /// Static, so the CUIX is loaded at most once per AutoCAD session, however many instances
        /// or ribbon items initialize.
        /// </summary>
        private static bool cuixLoaded = false;
        public AutoCADAhuPluginApplication(string pluginName): base(pluginName)
        {
        }

        /// <summary>
        /// Failures here are reported to the user instead of propagating, so a broken start does
        /// not abort AutoCAD loading the add-in.
        /// </summary>
        public override void Initialize()
        {
            try
            {
                base.Initialize();

                // Workaround for CUIX loading in situations where AHU plugin tooltip is not showing from Blocks & Files tab after start
                // or HVAC Assist tooltips and control properties are not filled 
                ComponentManager.ItemInitialized += (s, e) =>
                {
                    // ItemInitialized fires for every ribbon item; the flag limits the load to the
                    // first event. The handler stays subscribed after that.
                    if (!cuixLoaded)
                    {
                        LoadCuix();
                        cuixLoaded = true;
                    }
                };
            }
            catch (System.Exception exception)
            {
                ShowException(exception, PluginName);
            }
        }

        /// <summary>
        /// Clears temporary files before closing, so it must run while CustomerData can still
        /// resolve its temp location.
        /// </summary>
        public virtual void Terminate()
        {
            CustomerData.ApplicationTempFilesClear();
            this.Close();
        }

        /// <summary>
        /// Returns a project holding one new unit. validateSystems is set true only when BelviLix
        /// is loaded and the ductwork read did not throw.
        /// </summary>
        public override AhuProject CommandInsertAhu(ref bool validateSystems, CustomerData customerData, bool separateInletAndOutlet)
        {
            if (customerData != null)
            {
                customerData.PlatformSettings = MagiComUtils.GetMagiComUtilsInstance().ReadPlatformSettings();
            }
            // This line dereferences customerData without a null check, unlike the one above, so a
            // null argument throws here.
            customerData.SessionGuid = System.Guid.NewGuid();
            validateSystems = false;
            AhuProject newAhuProject = new AhuProject();
            PluginAhu newAhu = new PluginAhu() { CustomerData = customerData, };
            newAhuProject.Ahus.Add(newAhu);

            if (MagiComUtils.GetMagiComUtilsInstance().IsBelviLixLoaded(20130400, true))
            {
                try
                {
                    // The user picks ductwork; Esc continues with no airflow data instead of
                    // cancelling the insert.
                    BelviLixMgr.GetAirFlowsAndPressureDrops("Select all ductworks for air handling unit and hit Enter or continue without data by pressing Esc button", 
                        newAhuProject.Ahus[0], customerData, separateInletAndOutlet);

                }
                catch (BelviLix.Plugins.ApplicationException exception)
                {
                    throw exception;
                }
                validateSystems = true;
            }

            return newAhuProject;
        }

        /// <summary>
        /// Returns null when the file holds no BelviLixAhu or its part type differs from a freshly
        /// initialized one; the comparison ignores case.
        /// </summary>
        public override AhuProject CommandImportAhu(CustomerData customerData, List<Type> knownTypes)
        {
            if (customerData != null)
            {
                customerData.PlatformSettings = MagiComUtils.GetMagiComUtilsInstance().ReadPlatformSettings();
            }
            bool connectedToBelviLix = MagiComUtils.GetMagiComUtilsInstance().IsBelviLixLoaded();
            // Read before the base import runs, so the install dialog below uses the connection
            // state from the start of the command.
            AhuProject importedProject = base.CommandImportAhu(customerData, knownTypes);

            if (importedProject != null)
            {
                // A throwaway unit built only to obtain the expected MagiPartType for comparison.
                BelviLixAhu referenceAhu = new BelviLixAhu() { CustomerData = customerData, };
                referenceAhu.InitializeProperties();

                var selectedAhu = importedProject.Ahus[0] as BelviLixAhu;
                //check the import file type
                if (selectedAhu == null || string.IsNullOrEmpty(selectedAhu.MagiPartType) || !selectedAhu.MagiPartType.ToLower().Equals(referenceAhu.MagiPartType.ToLower()))
                {
                    MessageBox.Show("This file is not compatible for " + customerData.ApplicationName + ". Import command will be cancelled.", customerData.GetApplicationNameVersion());
                    //cancel import command
                    return null;
                }
                ShowInstallDialog(connectedToBelviLix, customerData, importedProject, InstallViewMode.Install);
            }

            return importedProject;
        }

        /// <summary>
        /// Returns the selected units only when warnings were shown and the user confirmed the
        /// dialog. A clean match, a cancel or any failed check returns null.
        /// </summary>
        public virtual List<BaseBelviLixAhu> CommandValidateAhu(CustomerData customerData, bool separateInletAndOutlet = false)
        {
            if (MagiComUtils.GetMagiComUtilsInstance().IsBelviLixLoaded(20130400, true))
            {
                if (customerData != null)
                {
                    customerData.PlatformSettings = MagiComUtils.GetMagiComUtilsInstance().ReadPlatformSettings();
                }
                // Select unit
                List<BaseBelviLixAhu> ahusToValidate = BelviLixMgr.SelectBelviLixAhuOrComponent("Select " + customerData.Customer + " air handling unit", true, customerData, false, separateInletAndOutlet);

                if (ahusToValidate == null || ahusToValidate.Count == 0)
                {
                    MessageBox.Show("There is not found any " + customerData.Customer + " part. Validate command will be cancelled.", customerData.GetApplicationNameVersion());
                    return null;
                }
                // Every selected unit must be a BelviLixAhu. Any other BaseBelviLixAhu makes the
                // cast yield null and throws here.
                if (ahusToValidate.Find(ahu => (!((ahu as BelviLixAhu).IsConnectedToDucts()))) != null)
                {
                    MessageBox.Show("The selected air handling unit is not connected to ducts. Please connect the air handling unit to ducts. Validate command will be cancelled.", customerData.GetApplicationNameVersion());
                    return null;
                }
                if (ahusToValidate.Find(ahu => (!((ahu as BelviLixAhu).IsCalculated()))) != null)
                {
                    MessageBox.Show("The selected air handling unit is not calculated. Please balance ductwork before running this feature. Validate command will be cancelled.", customerData.GetApplicationNameVersion());
                    return null;
                }

                // Verify
                List<string> warningTexts = new List<string>();
                // Warnings from all units are gathered into one dialog, separated by blank lines.
                ahusToValidate.ForEach(a => warningTexts.AddRange(a.Validate(customerData, true)));

                if (warningTexts.Count > 0)
                {
                    var dialog = new WarningView() { DataContext = string.Join("\n\n",warningTexts.ToArray()) };

                    if (dialog.ShowDialog() == true)
                    {
                        // Post validation successful
                        return ahusToValidate;
                    }
                }
                else
                {
                    MessageBox.Show("Selected air handling unit matches to the requirements of the ductworks.", customerData.GetApplicationNameVersion());
                }

            }
            else
            {
                MessageBox.Show("Validate air handling unit feature is not supported. It's available only if BelviLix for AutoCAD is loaded.", customerData.GetApplicationNameVersion());
            }

            return null;
        }

        /// <summary>
        /// Returns true only when the dialog was confirmed. The view model is disposed on both
        /// paths.
        /// </summary>
        public override bool OpenUpdateDialog(List<PluginAhu> originalAhus, AhuProject projectOut, CustomerData customerData)
        {
            if (customerData != null)
            {
                customerData.PlatformSettings = MagiComUtils.GetMagiComUtilsInstance().ReadPlatformSettings();
            }
            var systems = new List<BelviLixProjectSystem>();

            if (MagiComUtils.GetMagiComUtilsInstance().IsBelviLixLoaded(20130400, true))
            {
                systems = AutoCadSystemsService.GetVentilationSystems();
                systems.AddRange(AutoCadSystemsService.GetPipingHeatingAndCoolingSystems());
            }

            AutoCADInstallViewModel viewModel = new AutoCADInstallViewModel(customerData, systems, projectOut, InstallViewMode.Update, true);
            Nullable<bool> dialogResult = ShowInstallDialog(viewModel, InstallViewMode.Update);

            if (dialogResult == true)
            {
                foreach (BelviLixAhu originalAhu in originalAhus)
                {
                    // Each original unit is paired by system type with its edited copy in
                    // projectOut.
                    var changedAhu = FindPairBySystemType(originalAhu, projectOut.Ahus);
                    if (changedAhu.UpdateAction == UpdateActions.Replace)
                    {
                        //replace parameters
                        originalAhu.Replace(changedAhu);
                    }
                    // Children are always removed, even when nothing was replaced, so
                    // InstallProducts can recreate them.
                    originalAhu.RemoveChildren(true);
                    // An original unit is removed when its paired edited unit is marked Remove.
                    if (changedAhu.UpdateAction == UpdateActions.Remove)
                    {
                        originalAhu.Remove();
                    }
                }
                //install product
                InstallProducts(viewModel.AhusAndComponentsVM, InstallViewMode.Update);
                viewModel.Dispose();
                return true;
            }

            viewModel.Dispose();
            return false;
        }

        /// <summary>
        /// Uses the given units when ahusToUpdate is non-null, otherwise prompts for a selection.
        /// An empty selection still returns a project.
        /// </summary>
        public AhuProject CommandUpdateAhu(List<BaseBelviLixAhu> ahusToUpdate, CustomerData customerData, bool separateInletAndOutlet = false)
        {
            if (MagiComUtils.GetMagiComUtilsInstance().IsBelviLixLoaded())
            {
                if (customerData != null)
                {
                    customerData.PlatformSettings = MagiComUtils.GetMagiComUtilsInstance().ReadPlatformSettings();
                    customerData.SessionGuid = System.Guid.NewGuid();
                }
                List<BaseBelviLixAhu> selectedAhus = null;
                if (ahusToUpdate != null)
                {
                    selectedAhus = new List<BaseBelviLixAhu>();
                    selectedAhus.AddRange(ahusToUpdate);
                }
                else
                {
                    selectedAhus = BelviLixMgr.SelectBelviLixAhuOrComponent("Select " + customerData.Customer + " air handling unit", true, customerData, false, separateInletAndOutlet);
                }

                if (selectedAhus == null)
                {
                    MessageBox.Show("There is not found any " + customerData.Customer + " part. Update command will be cancelled.", customerData.GetApplicationNameVersion());
                    return null;
                }

                AhuProject project = new AhuProject();
                project.Ahus.AddRange(selectedAhus);
                return project;
            }
            else
            {
                MessageBox.Show("Update feature is not supported. It's available only if BelviLix for AutoCAD is loaded.", customerData.GetApplicationNameVersion());
            }
            return null;
        }

        /// <summary>
        /// Same as the single-customer overload, but every CustomerData shares one read of the
        /// platform settings, and selection accepts any listed customer.
        /// </summary>
        public AhuProject CommandUpdateAhu(List<BaseBelviLixAhu> ahusToUpdate, List<CustomerData> customerDataList, bool separateInletAndOutlet = false)
        {
            if (MagiComUtils.GetMagiComUtilsInstance().IsBelviLixLoaded())
            {
                var platformSettings = MagiComUtils.GetMagiComUtilsInstance().ReadPlatformSettings();
                foreach(var customerData in customerDataList)
                {
                    customerData.PlatformSettings = platformSettings;
                }
                List<BaseBelviLixAhu> selectedAhus = null;
                if (ahusToUpdate != null)
                {
                    selectedAhus = new List<BaseBelviLixAhu>();
                    selectedAhus.AddRange(ahusToUpdate);
                }
                else
                {
                    selectedAhus = BelviLixMgr.SelectBelviLixAhuOrComponent("Select " + customerDataList.FirstOrDefault()?.Customer + " air handling unit", true, customerDataList, false, separateInletAndOutlet);
                }

                if (selectedAhus == null)
                {
                    MessageBox.Show("There is not found any " + customerDataList.FirstOrDefault()?.Customer + " part. Update command will be cancelled.");
                    return null;
                }

                AhuProject project = new AhuProject();
                project.Ahus.AddRange(selectedAhus);
                return project;
            }
            else
            {
                MessageBox.Show("Update feature is not supported. It's available only if BelviLix for AutoCAD is loaded");
            }
            return null;
        }

        public override void CommandViewAhu(CustomerData customerData)
        {
            if (customerData != null)
            {
                customerData.PlatformSettings = MagiComUtils.GetMagiComUtilsInstance().ReadPlatformSettings();
            }
            List<BaseBelviLixAhu> ahusToView = BelviLixMgr.SelectBelviLixAhuOrComponent("Select " + customerData.Customer + " air handling unit", false, customerData, true, false);

            if (ahusToView == null || ahusToView.Count == 0)
            {
                return;
            }
            AhuProject view = new AhuProject();
            view.Ahus.AddRange(ahusToView);

            ShowInstallDialog(true, customerData, view, InstallViewMode.View);
        }

        /// <summary>
        /// Toggles zone visibility on the first selected unit only. Any further selected units are
        /// left unchanged.
        /// </summary>
        public void CommandMaintenanceZones(CustomerData customerData)
        {
            if (customerData != null)
            {
                customerData.PlatformSettings = MagiComUtils.GetMagiComUtilsInstance().ReadPlatformSettings();
            }
            List<BaseBelviLixAhu> ahusToView = BelviLixMgr.SelectBelviLixAhuOrComponent("Select " + customerData.Customer + " air handling unit", true, customerData, true, false);

            if (ahusToView == null || ahusToView.Count == 0)
            {
                return;
            }

            BelviLixAhu ahu = (BelviLixAhu)ahusToView[0];
            if (!ahu.MZonesVisible)
            {
                ahu.ShowMaintenanceZones();
            }
            else
            {
                ahu.HideMaintenanceZones();
            }
        }

        public void ShowInstallDialog(bool validateSystems, CustomerData customerData, AhuProject project, InstallViewMode viewMode)
        {
            if (customerData != null)
            {
                customerData.PlatformSettings = MagiComUtils.GetMagiComUtilsInstance().ReadPlatformSettings();
            }
            var systems = new List<BelviLixProjectSystem>();

            if (MagiComUtils.GetMagiComUtilsInstance().IsBelviLixLoaded(20130400, true))
            {
                systems = AutoCadSystemsService.GetVentilationSystems();
                systems.AddRange(AutoCadSystemsService.GetPipingHeatingAndCoolingSystems());
            }

            var viewModel = new AutoCADInstallViewModel(customerData, systems, project, viewMode, validateSystems);

            Nullable<bool> dialogResult = ShowInstallDialog(viewModel, viewMode);

            if (dialogResult == true)
            {
                InstallProducts(viewModel.AhusAndComponentsVM);
            }

            viewModel.Dispose();
        }

        /// <summary>
        /// Returns true when components need re-creating, because one was marked Remove or new ones
        /// were added. In that case every new component is re-pointed to the selected unit's
        /// handle.
        /// </summary>
        protected override bool MapComponentsToAhu(PluginAhu selectedAhu, PluginAhu newAhu)
        {
            // Check if there is components to replace (removed elsewhere || just added)
            if (selectedAhu.Childs.FindAll(component => component.UpdateAction == UpdateActions.Remove).Count > 0 || newAhu.Childs.Count > selectedAhu.Childs.Count)
            {
                foreach (var component in newAhu.Childs)
                {
                    var magiComponent = component as BelviLixAhuComponent;
                    if (magiComponent != null)
                    {
                        magiComponent.ParentHandle = (selectedAhu as BelviLixAhu).Handle;
                    }
                }
                return true;
            }

            return false;
        }

        private Nullable<bool> ShowInstallDialog(AutoCADInstallViewModel autoCADInstallVM, InstallViewMode viewMode)
        {
            Nullable<bool> dialogResult = false;

            // The transaction is always aborted, so anything the dialog writes to the drawing
            // through it is rolled back.
            using (Transaction transaction = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.TransactionManager.StartTransaction())
            {
                AutoCADInstallView installView = new AutoCADInstallView(autoCADInstallVM);
                
                try
                {
                    dialogResult = installView.ShowDialog();                    
                }                
                catch(Autodesk.AutoCAD.Runtime.Exception)
                {                   
                }
                installView = null;
                transaction.Abort();
            }
            // The UCS is restored only in modes that can change it while picking; View mode leaves
            // it as is.
            if (viewMode != InstallViewMode.View)
            {
                ACADUtils.RestoreCurrentCoordinateSystem();
            }
            return dialogResult;
        }        

        /// <summary>
        /// Installs selected units and their children, links units that share an ID, then saves
        /// every selected unit.
        /// </summary>
        private void InstallProducts(List<InstallPluginAhuViewModel> ahuViewModels, InstallViewMode mode = InstallViewMode.Install)
        {            
            Dictionary<string, List<BelviLixAhu>> relatedAhus = new Dictionary<string, List<BelviLixAhu>>();

            foreach (var ahuViewModel in ahuViewModels)
            {
                if (ahuViewModel.Ahu is BelviLixAhu)
                {
                    if (ahuViewModel.Ahu.Selected)
                    {
                        if (!InstallProduct(ahuViewModel.Ahu))
                        {
                            // A failed install stops processing of all remaining units, but the
                            // linking and saving steps below still run.
                            break;
                        }
                    }

                    if (mode == InstallViewMode.Update && ahuViewModel.Ahu.UpdateAction != UpdateActions.Default)
                    {
                        UpdateStatistics(ahuViewModel.Ahu);
                    }

                    foreach (BelviLixAhuComponent component in ahuViewModel.Ahu.Childs)
                    {
                        //children should be installed only if the parent ahu is checked or visible (Update)
                        if((mode == InstallViewMode.Update && component.UpdateAction == UpdateActions.Remove && component.Selected) || (mode == InstallViewMode.Install && ahuViewModel.Ahu.Selected))
                        {
                            if (!InstallProduct(component))
                            {
                                // Stops only this unit's remaining children.
                                break;
                            }
                        } 
                    }
                }
            }

            IEnumerable<BelviLixAhu> ahuToInstall = ahuViewModels.Where(vm => ((vm.Ahu as BelviLixAhu != null)) && vm.Ahu.Selected).Select(vm => vm.Ahu as BelviLixAhu);

            foreach (var ahu in ahuToInstall)
            {
                if (!relatedAhus.ContainsKey(ahu.ID))
                {                    
                    var ahusWithSameId = ahuToInstall.Where(ah => ah.ID == ahu.ID).ToList();
                    if (ahusWithSameId.Count > 1)
                    {
                        foreach (var ahuWithSameID in ahusWithSameId)
                        {
                            // Each unit links to the first other unit with the same ID. With three
                            // or more units that share an ID, several of them point to the same
                            // one.
                            ahuWithSameID.RelatedAhusHandle = ahusWithSameId.Find(relatedAhu => relatedAhu.Handle != ahuWithSameID.Handle).Handle;
                        }
                        
                        relatedAhus.Add(ahu.ID, ahusWithSameId);
                    }                    
                }
            }
            
            foreach (var ahu in ahuToInstall)
            {
                ahu.SaveAhu();
            }
        }

        /// <summary>
        /// 
        /// Workaround to load custom UI menu acatform to add custom icons in UI
        /// The CUIX file must be in the format like acadplatform{language culture info}
        /// Such as acadplatformen-us 
        /// </summary>
        private void LoadCuix()
        {
            try
            {
                string cuixFile = CustomerData.GetCUIXFilePath();
                if (File.Exists(cuixFile))
                {
                    try
                    {
                        // Unloading first lets a reload replace a menu left over from an earlier
                        // load.
                        Autodesk.AutoCAD.ApplicationServices.Application.UnloadPartialMenu(cuixFile);
                        Autodesk.AutoCAD.ApplicationServices.Application.LoadPartialMenu(cuixFile);
                    }
                    catch (System.Exception)
                    {
                        // We can get this error: Another instance of this AHU plug-in UI is already running. (AutoCADUIPlugin
                        // Try again by removing existing one
                        Autodesk.AutoCAD.ApplicationServices.Application.UnloadPartialMenu(cuixFile);
                        Autodesk.AutoCAD.ApplicationServices.Application.LoadPartialMenu(cuixFile);
                    }
                }
            }
            catch (System.Exception)
            {
                //just ignore if error occurs
            }
        }
    }
}
