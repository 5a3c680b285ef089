/*
 * Places the roof inlet of a cowl package in the drawing. CreateInlet adds the inlet product to
 * the project, reads its geometry model from the product database, and lowers the inlet below the
 * cowl by the height of its highest port before creating the air terminal. CreateRoofInlet picks
 * the system and airflow the inlet carries. The combination-cowl variant reuses the model that
 * CreateInlet hands back to add an outdoor-air stub to the inlet. Every created handle is appended
 * to the caller's handle list.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Media.Media3D;
using BelviLix.Plugins.AutoCAD.Utils;
using BelviLix.Plugins.MagiCOM;
using BelviLix.Plugins.Models.Ventilation;
using BelviLix.Plugins.QPD;

namespace BelviLix.Plugins.AutoCAD.Ventilation
{
    /// <summary>
    /// The roof inlet of a cowl package stands under the cowl, its top port at the cowl's position,
    /// and joins the package's parts.
    /// </summary>
    public class RoofInletService
    {
        private readonly QPDManager qpdManager;
        private readonly VentilationACADService service;
        private readonly MagiComUtils magiCom = MagiComUtils.GetMagiComUtilsInstance();

        public RoofInletService(QPDManager qpdManager, VentilationACADService service)
        {
            this.qpdManager = qpdManager;
            this.service = service;
        }

        /// <summary>
        /// The inlet carries the cowl's system and airflow; "" when the inlet cannot be created.
        /// </summary>
        public string CreateRoofInlet(AirDevicePackage package, string installedHandle, ref AcadHandlesList handles)
        {
            // A package with an exhaust device gives the inlet the exhaust system and airflow;
            // otherwise it takes the outdoor ones. The geometry model is not needed here and is
            // discarded.
            return package.IncludesExhaustDevice
                ? CreateInlet(package, installedHandle, package.ExhaustSystemID, package.ExhaustAirflow,
                    ref handles, out _)
                : CreateInlet(package, installedHandle, package.OutdoorSystemID, package.OutdoorAirflow,
                    ref handles, out _);
        }

        /// <summary>
        /// The inlet under the combination cowl carries the exhaust air; the outdoor air passes it
        /// through a stub on its outdoor ports (790-799 of its model), sized like the cowl's outdoor
        /// stub.
        /// </summary>
        public string CreateRoofInletForCombinationCowl(AirDevicePackage package, string exhaustCowlHandle,
            ref AcadHandlesList handles, string outdoorStubHandle)
        {
            string inlet = CreateInlet(package, exhaustCowlHandle, package.ExhaustSystemID, package.ExhaustAirflow,
                ref handles, out MemoryStream model);
            // A failed creation returns the empty handle as it is. Without a model there are no
            // port positions to place the stub with, so the inlet is returned without one.
            if (inlet.Length == 0 || model == null)
            {
                return inlet;
            }
            Point3D position = magiCom.GetPartAttribute<Point3D>(inlet, "/part/position/wcs");
            // This call and CreateInlet read the model with the same variant parameters, so the
            // ports match the created part.
            List<BelviLixConnectionStub> stubs = service.GetPartConnections(ref model, Parameters(package),
                package.Inlet.Device.Class, "dOutdoorType", 790, 799);
            foreach (BelviLixConnectionStub stub in stubs)
            {
                // Stub positions come out of the model relative to the inlet, and adding the
                // inlet's world position moves them into the drawing. For example, (0, 0, 300) on
                // an inlet at (1000, 2000, 3000) gives (1000, 2000, 3300).
                stub.Position = position + (Vector3D)stub.Position;
                // Each stub takes the duct size of the outdoor stub's first connection; a missing
                // attribute reads as 0.
                stub.ShapeID = magiCom.GetPartAttribute(outdoorStubHandle, "/part/connection[0]/ductsize/shape/id", 0);
                stub.Diameter = magiCom.GetPartAttribute(outdoorStubHandle, "/part/connection[0]/ductsize/diameter", 0d);
                stub.Width = magiCom.GetPartAttribute(outdoorStubHandle, "/part/connection[0]/ductsize/width", 0d);
                stub.Height = magiCom.GetPartAttribute(outdoorStubHandle, "/part/connection[0]/ductsize/height", 0d);
            }
            if (stubs.Count > 0)
            {
                // OutdoorSystemID must hold an integer, because Convert.ToInt32 throws on other
                // text. The stub carries the outdoor system and airflow, while the inlet itself
                // carries the exhaust ones.
                handles.Add(magiCom.CreateConnectionStub("TerminalDevice", inlet,
                    System.Convert.ToInt32(package.OutdoorSystemID),
                    (int)MagiDefines.EWA_SystemType.EWA_SYS_MECHVENTILATIONFRESH, string.Empty, package.OutdoorAirflow,
                    0, 0, 0, 0, null, null, stubs));
            }
            return inlet;
        }

        /// <summary>
        /// The inlet product joins the project from its database, whose geometry model (null without
        /// one) places it under the cowl.
        /// </summary>
        private string CreateInlet(AirDevicePackage package, string cowlHandle, string systemId, double airFlow,
            ref AcadHandlesList handles, out MemoryStream model)
        {
            AirDevice device = package.Inlet.Device;
            AirDeviceVariant variant = package.Inlet.Variant;
            model = null;
            // A non-zero result means the device could not be added, so nothing is created and the
            // model stays null.
            if (magiCom.AddDeviceToBelviLixProject(device.QpdMemoryStream, device.Class, package.InletUserCode,
                device.ID, variant.ID) != 0)
            {
                return string.Empty;
            }
            qpdManager.OpenDb(device.QpdMemoryStream);
            if (qpdManager.FetchEqualRec(QPDManager.MagiQpdClassId(device.Class), device.ID))
            {
                model = qpdManager.GetQmodelStreamForRecord(QPDManager.MagiQpdClassId(device.Class), device.ID);
            }
            // top is the highest port Z in the model, or 0 when there is no model or no port.
            // Subtracting it from the cowl position puts that port at the cowl: a cowl at Z 5000
            // and a top port at Z 400 give the inlet Z 4600.
            double top = model == null ? 0 : new QmodelService(model, Parameters(package)).GetConnectionPorts()
                .Select(p => p.Position.Z).DefaultIfEmpty(0).Max();
            Point3D position = magiCom.GetPartAttribute<Point3D>(cowlHandle, "/part/position/wcs")
                - new Vector3D(0, 0, top);
            // The inlet faces the cowl's direction, with its normal pointing up.
            string handle = magiCom.CreateAirTerminalDevice(device.Class, package.InletUserCode, device.ID, variant.ID,
                MagiDefines.GetTypeDefineByQPDClassName(device.Class), systemId, position,
                magiCom.GetPartAttribute<Vector3D>(cowlHandle, "/part/direction/wcs"), new Vector3D(0, 0, 1),
                airFlow, 90, 1);
            if (handle.Length > 0)
            {
                handles.Add(handle);
            }
            return handle;
        }

        private static string Parameters(AirDevicePackage package)
        {
            return package.Inlet.Variant.GeometryModelParams;
        }
    }
}
