/*
 * Copies the application name, links and stored credentials from the shared customer data once, at
 * construction, and builds the dialog titles from the name.
 */
using static BelviLix.Plugins.Models.CustomerData;
using Welvidor.WPFAPI.ViewModels;
using System.Windows.Controls;

namespace BelviLix.Plugins.Application.ViewModels
{
    public class LinkToProjectViewModel : VMBase
    {
        public string AppName { get; set; }

        public string WindowTitle { get; set; }

        public string LoginTitle { get; set; }

        public string ProjectTitle { get; set; }

        public string RegisterUrl { get; set; }

        public string ForgotPasswordUrl { get; set; }

        public string Username { get; set; }

        public string SecurePassword { get; set; }

        public string ProjectName { get; set; }

        /// <summary>
        /// The values are read only here, so later changes to CustomerSpecificData do not reach an
        /// existing instance. For AppName "X", LoginTitle becomes "X Log in".
        /// </summary>
        public LinkToProjectViewModel()
        {
            AppName = CustomerSpecificData.WindowTitle;
            WindowTitle = "Create / Link " + AppName + " project to Revit Project";
            LoginTitle = AppName + " Log in";
            ProjectTitle = "Create a " + AppName + " Project";
            RegisterUrl = CustomerSpecificData.RegisterUrl;
            ForgotPasswordUrl = CustomerSpecificData.ForgotPasswordUrl;
            Username = CustomerSpecificData.Username;
            SecurePassword = CustomerSpecificData.Password;
        }
    }
}
