/*
 * Holds a project selection dialog's title, information text and outcome, which is one of five
 * enum values.
 */
using Welvidor.WPFAPI.ViewModels;

namespace BelviLix.Plugins.Application.ViewModels
{
    /// <summary>
    /// No values are numbered explicitly, so their order sets their underlying integers, starting
    /// with Continue as 0.
    /// </summary>
    public enum ProjectSelection
    {
        Continue,
        Cancel,
        Clear,
        ObrevelAcad,
        GalroTra
    }

    public class ProjectSelectionViewModel : VMBase
    {
        public ProjectSelection ProjectStatus { get; set; }

        public string Title { get; set; }

        public string Information { get; set; }

        public ProjectSelectionViewModel()
        {
            // The status stays Cancel unless something sets Continue or Clear.
            ProjectStatus = ProjectSelection.Cancel;
        }
    }
}
