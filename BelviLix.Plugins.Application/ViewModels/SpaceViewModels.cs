/*
 * Builds a checkbox tree of floors, spaces and, in import mode, product instances. Each checkbox
 * change is written back to the Included flags of the matching model objects. Checks spread down
 * to children and up to parents, where mixed children give a null, indeterminate state. The floor
 * list and project are static, so all nodes share whichever SetTree call ran last. The second
 * class gathers the data for the upload or import dialog and, in import mode, fetches the project
 * and decides whether the import may continue.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using BelviLix.Plugins.Application.Ventilation;
using BelviLix.Plugins.Application.Space;
using static BelviLix.Plugins.Models.CustomerData;
using BelviLix.Plugins.Models.Spaces;
using BelviLix.Plugins.Models.Ventilation;
using Welvidor.WPFAPI.ViewModels;

namespace BelviLix.Plugins.Application.ViewModels
{
    public class TreeViewModel : INotifyPropertyChanged
    {
        private TreeViewModel parent;

        private bool? isChecked = false;

        /// <summary>
        /// Static and shared by every node. Each SetTree call replaces it, so nodes of an earlier
        /// tree then update the new floors.
        /// </summary>
        public static List<Floor> Floors { get; set; }

        public static SpaceProject SpaceProject;

        public string Name { get; }

        /// <summary>
        /// Set only on product nodes; it is how a node is matched to its product instance.
        /// </summary>
        public string ProductInstanceId { get; set; } = null;

        public List<TreeViewModel> Children { get; }

        public Floor Floor { get; }

        public bool? IsChecked
        {
            get => isChecked;
            // A user change spreads both down to the children and up to the parent.
            set => SetIsChecked(value, true, true);
        }

        public TreeViewModel(string name, Floor floor)
        {
            this.Name = name;
            Children = new List<TreeViewModel>();
            this.Floor = floor;
        }

        public static List<TreeViewModel> SetTree(List<Floor> floors, SpacesViewMode viewMode, SpaceProject project) 
        {
            List<TreeViewModel> roots = new List<TreeViewModel>();
            Floors = floors;
            SpaceProject = project;

            foreach (var floor in floors)
            {
                var floorNode = new TreeViewModel(floor.Name, floor);
                roots.Add(floorNode);
                // The floor node's state is set before it has children and before parent links
                // exist, so it neither overwrites the children nor spreads upward.
                floorNode.IsChecked = floor.Included;
                foreach (BelviLix.Plugins.Models.Spaces.Space space in floor.SpaceList)
                {
                    var spaceNode = new TreeViewModel(space.Name, floor);
                    floorNode.Children.Add(spaceNode);
                    spaceNode.IsChecked = space.Included;
                    if (viewMode == SpacesViewMode.SpacesViewModeImport)
                    {
                        foreach (var pi in space.ProductInstances)
                        {
                            // Looks up the device by FamilyId, then the variant inside it. A
                            // missing device or variant both give null.
                            AirDeviceVariant variant = project.AirDevices.Find(device => device.ID == pi.FamilyId)
                                ?.Variants.Find(v => v.ID == pi.VariantId);
                            if (variant == null)
                            {
                                // An unknown variant is reported and gets no node; the other
                                // products of the space are still added.
                                System.Windows.MessageBox.Show("Could not find variant with id: " + pi.VariantId + "");
                                continue;
                            }
                            var productNode = new TreeViewModel(variant.GetProductCodeAll(), floor);
                            spaceNode.Children.Add(productNode);
                            productNode.IsChecked = pi.Included;
                            productNode.ProductInstanceId = pi.Id;
                        }    
                    }
                }

                // Parent links are wired only after the whole floor subtree is built, so the check
                // states set during building never bubble up.
                floorNode.Initialize();
            }
            return roots;
        }

        private void SetIsChecked(bool? value, bool updateChildren, bool updateParent)
        {
            // An unchanged value returns at once, which also ends the parent and child recursion.
            if (value == isChecked)
            {
                return;
            }

            isChecked = value;
            // The null, indeterminate state is shown only and writes nothing to the model.
            if (value != null)
            {
                foreach (var floor in Floors)
                {
                    // Model objects are found by name, not by reference: any floor whose Name
                    // equals this node's Name is updated.
                    if (Name == floor.Name) { floor.Included = value; }
                }
                foreach (BelviLix.Plugins.Models.Spaces.Space space in Floor.SpaceList)
                {
                    if (Name == space.Name)
                    {
                        space.Included = value;
                        // Checking a space also marks its parent floor included. Unchecking a
                        // space leaves the floor as it is.
                        foreach (var floor in Floors)
                        {
                            if (parent != null && parent.Name == floor.Name)
                            {
                                if (value == true)
                                {
                                    floor.Included = true;
                                }
                            }
                        }
                    }
                    foreach (var pi in space.ProductInstances)
                    {
                        if (this.ProductInstanceId == pi.Id)
                        {
                            pi.Included = value;
                        }
                    }
                }
            }

            if (updateChildren && isChecked.HasValue)
            {
                foreach (var child in Children)
                {
                    // Children are updated with updateParent false, so they do not re-check the
                    // parent for each child. The parent's own state was just set here.
                    child.SetIsChecked(isChecked, true, false);
                    foreach (BelviLix.Plugins.Models.Spaces.Space space in Floor.SpaceList)
                    {
                        if (space.Name == child.Name)
                        {
                            if (space.Included != value)
                            {
                                space.Included = value;
                            }
                        }
                        foreach (var pi in space.ProductInstances)
                        {
                            if (child.ProductInstanceId == pi.Id)
                            {
                                pi.Included = value;
                            }
                        }
                    }
                }
            }

            if (updateParent && parent != null)
            {
                parent.VerifyCheckedState();
            }

            NotifyPropertyChanged("IsChecked");
        }

        /// <summary>
        /// Derives the state from the children. For example, true, true, false gives null, and all
        /// true gives true; with no children it stays null. Passing false for updateChildren stops
        /// the result from being pushed back down, and the update keeps moving up.
        /// </summary>
        private void VerifyCheckedState()
        {
            bool? state = null;
            for (int i = 0; i < Children.Count; ++i)
            {
                bool? current = Children[i].IsChecked;
                if (i == 0)
                {
                    state = current;
                }
                else if (state != current)
                {
                    state = null;
                    break;
                }
            }
            SetIsChecked(state, false, true);
        }

        /// <summary>
        /// Links each child to its parent, recursively through the whole subtree.
        /// </summary>
        private void Initialize()
        {
            foreach (var child in Children)
            {
                child.parent = this;
                child.Initialize();
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        private void NotifyPropertyChanged(String info)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(info));
            }
        }
    }

    public class UploadImportSpacesViewModel : VMBase
    {
        public string ProjectId { get; set; }
        public string AppName { get; set; }
        public string WindowTitle { get; set; }
        public SpacesViewMode ViewMode { get; set; }
        public bool ContinueImport { get; set; } = true;
        public SpaceProject Project { get; set; }
        /// <summary>
        /// Reads straight through to Project, so it reflects whatever project is currently
        /// assigned.
        /// </summary>
        public List<Floor> Floors { get { return Project.Floors; } }
        public VentilationApplication VentilationApplication { get; set; }
        public SpaceConnectionModule ConnectionModule { get; set; }

        public UploadImportSpacesViewModel(SpaceProject project, SpacesViewMode viewMode, VentilationApplication ventilationApplication)
        {
            AppName = CustomerSpecificData.ApplicationName;
            WindowTitle = "MEP Spaces in " + AppName + " Indoor Climate Designer";
            ViewMode = viewMode;
            Project = project;
            VentilationApplication = ventilationApplication;
            // ProjectId is set only when the link lookup returns true; otherwise it stays null.
            if (VentilationApplication.GetSelectionToolCADProjectLink(CustomerSpecificData.ProjectLinkInfo))
            {
                ProjectId = CustomerSpecificData.ProjectLinkInfo.ProjectId;
            }
        }

        public UploadImportSpacesViewModel(SpacesViewMode viewMode, SpaceConnectionModule connModule, VentilationApplication ventilationApplication)
        {
            AppName = CustomerSpecificData.ApplicationName;
            WindowTitle = "MEP Spaces in " + AppName + " Indoor Climate Designer";
            ViewMode = viewMode;
            VentilationApplication = ventilationApplication;
            this.ConnectionModule = connModule;
            if (VentilationApplication.GetSelectionToolCADProjectLink(CustomerSpecificData.ProjectLinkInfo))
            {
                ProjectId = CustomerSpecificData.ProjectLinkInfo.ProjectId;
            }
            if (viewMode == SpacesViewMode.SpacesViewModeImport)
            {
                // Result blocks the calling thread until the fetch of spaces finishes.
                Project = this.ConnectionModule.GetSpacesFromRoomVisualizationTool(CustomerSpecificData.Username, CustomerSpecificData.Password, ProjectId).Result;

                if (Project != null)
                {
                    // An empty project shows a message, stops the import and returns before any
                    // failed products are checked.
                    if (Project.Floors.Count == 0)
                    {
                        MessageBox.Show("The received project from ZalnoLix was empty. Did you remember to upload the spaces to ZalnoLix first?", CustomerSpecificData.ApplicationName);
                        ContinueImport = false;
                        return;
                    }
                }

                if (Project != null && Project.FailedProducts.Count > 0)
                {
                    // The import goes on only if the error view for failed products returns true.
                    if (!this.ConnectionModule.ShowErrorViewForFailedProducts(Project.FailedProducts))
                    {
                        ContinueImport = false;
                    }
                }
            }
        }
    }
}
