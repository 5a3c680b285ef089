using System.Collections.Generic;
using BelviLix.Plugins.Models.Pump;
using BelviLix.Plugins.Models.Spaces;
using BelviLix.Plugins.Models.Ventilation;

namespace BelviLix.Plugins.Services
{
    // The drawing side of the ventilation commands; each CAD platform implements it.
    public abstract class VentilationService
    {
        public abstract string InsertAirDevice(AirDevice airDevice, bool showInsertView, object viewConfig = null, List<BelviLixProjectSystem> preSelectedSystems = null, bool oneInstanceOnly = false);

        public abstract string InsertAirDevice(AirDevice airDevice, InsertMode insertMode, object viewConfig = null, List<BelviLixProjectSystem> preSelectedSystems = null);

        public abstract string InsertAirDevicePackage(AirDevicePackage package);

        public abstract AirDevice GetAirDevice(out bool cancelled, out bool preSelected, string userPrompt = "Select product");

        public abstract string InsertSilencer(Silencer silencer);

        public abstract string InsertDuctAccessory(AirDevice ductAccessory, object viewConfig, bool oneInstanceOnly = false);

        public abstract DuctData ReadDuctData(string applicationName);

        public abstract FanDuctData ReadFanDuctData(string applicationName, bool bendIsAllowed = true);

        public abstract AirDeviceVariant SelectDuctFanForUpdate(ref FanDuctData ductData);
    }

    // The drawing side of the pump commands.
    public abstract class PipingService
    {
        public abstract PumpPipeworkData ReadPumpPipeData(List<BelviLixProjectSystem> systems);

        public abstract string InsertPump(Pump pump);

        public abstract string PumpSelection(string userPrompt);

        public abstract bool SelectHeatingAndCoolingPipes(out List<BelviLixProjectSystem> selectedSystems);

        public abstract List<BelviLixProjectSystem> GetHeatingAndCoolingSystems();
    }

    // The drawing side of the room commands.
    public abstract class SpaceService
    {
        // The ids of the rooms the user picks at the given height; null or empty when none is picked.
        public abstract List<string> SelectRooms(RoomSelectionType selType, double roomHeight, bool singleOnly, SupportedRoomShapes allowedRoomShapes, bool showErrorMessageForDisallowedShapes);

        // The products placed in the rooms; air devices as AirDeviceInstance with their airflow.
        public abstract List<ProductInstance> GetRoomProducts(List<string> roomIds);

        // The sound power level of a placed product in dB.
        public abstract double GetSoundPowerLevel(string productId);

        // The id of the room selection tool project that the drawing is linked to, or null.
        public abstract string GetProjectLink();
    }
}
