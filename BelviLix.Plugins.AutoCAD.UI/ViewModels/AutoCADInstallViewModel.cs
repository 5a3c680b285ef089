using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using BelviLix.Plugins.Application.ViewModels;
using BelviLix.Plugins.AutoCAD.AHU;
using BelviLix.Plugins.AutoCAD.Utils;
using BelviLix.Plugins.Common;
using BelviLix.Plugins.Models;
using BelviLix.Plugins.Models.AHU;
using Welvidor.WPFAPI.ViewModels;

namespace BelviLix.Plugins.AutoCAD.UI.ViewModels
{
    /// <summary>
    /// The install dialog's units, each followed by its components. Outside View mode all start
    /// selected; the data of the current one is shown, and the ones already in the drawing are
    /// previewed.
    /// </summary>
    public class AutoCADInstallViewModel : VMBase, IDisposable
    {
        private readonly bool validateSystems;
        private InstallPluginAhuViewModel current;

        public AutoCADInstallViewModel(CustomerData customerData, List<BelviLixProjectSystem> systems,
            AhuProject project, InstallViewMode mode, bool validateSystems)
        {
            Title = customerData?.GetApplicationNameVersion();
            Systems = systems;
            Mode = mode;
            this.validateSystems = validateSystems;
            foreach (PluginAhu ahu in project.Ahus.SelectMany(unit => new[] { unit }.Concat(unit.Childs)))
            {
                ahu.Selected |= mode != InstallViewMode.View;
                AhusAndComponentsVM.Add(new InstallPluginAhuViewModel(PluginPlatform.AutoCAD, ahu, systems,
                    mode != InstallViewMode.View, mode));
            }
            List<string> drawingHandles = ACADUtils.GetAllObjectHandles();
            Preview = new GraphicsSystemPreview(AhusAndComponentsVM.Select(vm => (vm.Ahu as BaseBelviLixAhu)?.Handle)
                .Where(drawingHandles.Contains));
            Current = AhusAndComponentsVM.FirstOrDefault();
        }

        public string Title { get; }
        public InstallViewMode Mode { get; }
        public List<BelviLixProjectSystem> Systems { get; }
        public List<InstallPluginAhuViewModel> AhusAndComponentsVM { get; } = new List<InstallPluginAhuViewModel>();
        public AhuDataViewModel AhuDataVM { get; } = new AhuDataViewModel(null);
        public GraphicsSystemPreview Preview { get; }
        public Visibility OkVisibility
        {
            get
            {
                return Mode == InstallViewMode.View ? Visibility.Collapsed : Visibility.Visible;
            }
        }

        public InstallPluginAhuViewModel Current
        {
            get
            {
                return current;
            }
            set
            {
                current = value;
                AhuDataVM.Ahu = value?.Ahu;
                NotifyPropertyChanged(nameof(Current));
            }
        }

        /// <summary>
        /// With validateSystems and project systems to choose from: the selected units' and
        /// components' connections that have none of them; else empty.
        /// </summary>
        public List<string> ConnectionsWithoutSystem()
        {
            return !validateSystems || Systems.Count == 0 ? new List<string>()
                : AhusAndComponentsVM.Where(vm => vm.Ahu.Selected)
                    .SelectMany(vm => vm.Ahu.Connections.Where(c => !Systems.Exists(s => s.ID == c.SystemID))
                        .Select(c => vm.Ahu.Name + ": " + c.SystemType)).ToList();
        }

        /// <summary>
        /// The current unit's temp documents are deleted.
        /// </summary>
        public void Dispose()
        {
            AhuDataVM.Ahu = null;
            Preview.Dispose();
        }
    }
}
