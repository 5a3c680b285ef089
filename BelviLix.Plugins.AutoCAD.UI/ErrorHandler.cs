using System;
using System.Windows;

namespace BelviLix.Plugins.AutoCAD.UI
{
    public class ErrorHandler
    {
        public ErrorHandler() { }

        /// <summary>
        /// Shows a message box with an error text.
        /// </summary>
        /// <param name="ex">Exception object whose message is the text.</param>
        public static void ShowErrorMessage(Exception ex, string applicationNameVersion)
        {
            MessageBox.Show(ex.Message, applicationNameVersion);
        }
    }
}
