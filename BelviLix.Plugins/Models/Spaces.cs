/*
 * Describes a building for import and upload. A SpaceProject holds floors, each floor holds its
 * spaces, and each space holds the product instances placed in it; the project also keeps the air
 * devices and the products that failed. Each instance carries its position and the operation
 * (create, keep or remove) to run on it. The instance types at the end add air flow, and for
 * climate beams their powers and pipe systems.
 */
using System.Collections.Generic;
using System.Windows.Media.Media3D;
using BelviLix.Plugins.Models.Spaces;
using BelviLix.Plugins.Models.Ventilation;

namespace BelviLix.Plugins.Models.Spaces
{
    public enum SpacesViewMode
    {
        SpacesViewModeUpload,
        SpacesViewModeImport
    }

    public class ProductInstance
    {
        public enum OperationType
        {
            CREATE,
            EXISTING,
            REMOVE
        }

        public string Id { get; set; }
        public string FamilyId { get; set; }
        public string VariantId { get; set; }
        public string UserCode { get; set; }
        public string Mark { get; set; }
        public string SystemId { get; set; }
        public Point3D Position { get; set; }
        public OperationType Operation { get; set; }
        public bool CanExecuteOperation { get; set; }
        /// <summary>
        /// Nullable, so null is a third state beside included and excluded; Space and Floor use the
        /// same pattern.
        /// </summary>
        public bool? Included { get; set; }
    }

    public class Space
    {
        public string Name { get; set; }
        public bool? Included { get; set; }
        /// <summary>
        /// These lists start empty rather than null, so a new space, floor or project can be filled
        /// or iterated at once.
        /// </summary>
        public List<ProductInstance> ProductInstances { get; set; } = new List<ProductInstance>();
    }

    public class Floor
    {
        public string Name { get; set; }
        public bool? Included { get; set; }
        public List<Space> SpaceList { get; set; } = new List<Space>();
    }

    public class SpaceProject
    {
        public List<Floor> Floors { get; set; } = new List<Floor>();
        public List<AirDevice> AirDevices { get; set; } = new List<AirDevice>();
        // Descriptions of the products that could not be imported.
        public List<string> FailedProducts { get; set; } = new List<string>();
    }
}

namespace BelviLix.Plugins.Ventilation
{
    /// <summary>
    /// This class lies in BelviLix.Plugins.Ventilation and reaches ProductInstance through the
    /// using of the Spaces namespace at the top of the file.
    /// </summary>
    public class AirDeviceInstance : ProductInstance
    {
        public double AirFlow { get; set; }
    }

    public class ClimateBeamInstance : AirDeviceInstance
    {
        public double CoolingPower { get; set; }
        public double HeatingPower { get; set; }
        public BelviLixProjectSystem CoolingSystem { get; set; }
        public BelviLixProjectSystem CoolinRetSystem { get; set; }
        public BelviLixProjectSystem HeatingSystem { get; set; }
        public BelviLixProjectSystem HeatingRetSystem { get; set; }
    }
}
