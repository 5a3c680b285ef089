/*
 * Holds the insert dialog's inputs: the application name as title, a default airflow, an optional
 * user code, and a label and platform flag chosen from the shared platform settings.
 */
using static BelviLix.Plugins.Models.CustomerData;

namespace BelviLix.Plugins.Application.ViewModels
{
    public class InsertViewModel
    {
        public string UserCode { get; set; } = string.Empty;

        public InsertViewModel(string applicationName, double defaultAirFlow, string userCode = "")
        {
            DialogTitle = applicationName;
            SetMainTextLabel();
            AirFlow = defaultAirFlow;
            UserCode = userCode;
        }

        public string DialogTitle { get; set; }

        public bool AutoCadPlatform { get; set; }

        public bool RevitPlatform { get; set; }

        public string MainTextLabel { get; set; }

        public double AirFlow { get; set; }

        public double Offset { get; set; }

        /// <summary>
        /// Sets exactly one of the two platform flags. Any platform that is not AutoCAD takes the
        /// Revit label and flag.
        /// </summary>
        private void SetMainTextLabel()
        {
            if (CustomerSpecificData.PlatformSettings.IsAutoCad)
            {
                MainTextLabel = "Set the device airflow and the user code.";
                AutoCadPlatform = true;
                return;
            }
            MainTextLabel = "Set the device airflow and the installation level.";
            RevitPlatform = true;
        }
    }
}
