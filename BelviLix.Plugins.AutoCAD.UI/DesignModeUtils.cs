using System.Diagnostics;
using System.Windows.Forms;

namespace BelviLix.Plugins.AutoCAD.UI
{
    /// <summary>
    /// Detects design mode from the host process name, so it holds true inside the designer even
    /// where a control's DesignMode is false.
    /// </summary>
    public static class DesignModeUtils
    {
        /// <summary>
        /// Evaluated once per AppDomain; the process cannot change afterwards.
        /// </summary>
        static bool designMode = string.Equals(System.IO.Path.GetFileNameWithoutExtension(Process.GetCurrentProcess().MainModule.FileName), "devenv", System.StringComparison.OrdinalIgnoreCase);

        public static bool IsDesignModeControl(this Control control)
        {
            return designMode;
        }

        public static bool IsDesignMode
        {
            get 
            { 
                return designMode; 
            }
        }
    }
}
