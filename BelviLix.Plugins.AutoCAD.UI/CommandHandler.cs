using System.Windows.Input;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Runtime;
using Autodesk.Windows;

namespace BelviLix.Plugins.AutoCAD.UI
{
    /// <summary>
    /// Runs a ribbon button's CommandParameter as a command line. The trailing space acts as Enter.
    /// </summary>
    public class CommandHandler : ICommand
    {
        public event System.EventHandler CanExecuteChanged
        {
            // Empty accessors: CanExecute never changes for a given button, so no notification is
            // raised.
            add { }
            remove { }
        }

        public bool CanExecute(object parameter)
        {
            return (parameter is RibbonButton && !string.IsNullOrEmpty((parameter as RibbonButton).Name));
        }

        public void Execute(object parameter)
        {
            Document document = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;

            if (parameter is RibbonButton && document != null)
            {
                var button = parameter as RibbonButton;
                document.SendStringToExecute(button.CommandParameter?.ToString() + " ", true, false, false);
            }
        }
    }
}
