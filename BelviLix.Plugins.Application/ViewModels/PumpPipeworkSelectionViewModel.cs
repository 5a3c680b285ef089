/*
 * Holds the pipework data together with optional flow, pressure drop and temperature inputs, which
 * stay null until given.
 */
using BelviLix.Plugins.Models.Pump;

namespace BelviLix.Plugins.Application.ViewModels
{
    public class PumpPipeworkSelectionViewModel
    {
        public PumpPipeworkSelectionViewModel(PumpPipeworkData pumpPipeworkData)
        {
            PumpPipeworkData = pumpPipeworkData;
        }

        public PumpPipeworkData PumpPipeworkData { get; set; }

        public float? GivenFlow { get; set; }

        public float? GivenPressureDrop { get; set; }

        public float? Temperature { get; set; }
    }
}
