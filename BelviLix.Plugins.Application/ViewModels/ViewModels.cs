/*
 * View models for the web configurator and the unit install dialog. WebApplicationViewModel holds
 * the request values as strings and turns the set ones into form data for the configurator
 * request, with the platform fixed by the caller at construction. BelviLixSelectionsViewModel is a
 * read-only bundle of the platform, systems, unit and install flag for binding.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using BelviLix.Plugins.Common;
using BelviLix.Plugins.Models.AHU;
using Welvidor.WPFAPI.ViewModels;

namespace BelviLix.Plugins.Application.ViewModels
{
    // The request that opens the web configurator: the session, the action and the unit's duty values.
    public class WebApplicationViewModel
    {
        public WebApplicationViewModel(string applicationName, bool callerIsRevitPlugin)
        {
            ApplicationName = applicationName;
            // nameof gives the enum member's name, so Platform is either "Revit" or "AutoCAD".
            Platform = callerIsRevitPlugin ? nameof(PluginPlatform.Revit) : nameof(PluginPlatform.AutoCAD);
        }

        public string ApplicationName { get; }
        public string Platform { get; }
        public string SessionID { get; set; }
        public string DownloadUri { get; set; }
        public string AirFlowSupply_ls { get; set; }
        public string AirFlowExtract_ls { get; set; }
        public string PressureDropSupply_Pa { get; set; }
        public string PressureDropExtract_Pa { get; set; }
        public string PressureDropOutdoor_Pa { get; set; }
        public string PressureDropExhaust_Pa { get; set; }
        public string SpecialName { get; set; }
        public string SpecialValue { get; set; }
        public string PostAction { get; set; }
        public string ProjectID { get; set; }
        public string AhuID { get; set; }
        public string Address { get; set; }
        public string LogOutAddress { get; set; }
        public string DownloadingResults { get; set; }

        // The set values as URL query text, e.g. "Platform=AutoCAD&SessionID=...&PostAction=new".
        public byte[] GetPostData()
        {
            var values = new Dictionary<string, string>
            {
                { nameof(ApplicationName), ApplicationName }, { nameof(Platform), Platform }, { nameof(SessionID), SessionID }, { nameof(PostAction), PostAction },
                { nameof(ProjectID), ProjectID }, { nameof(AhuID), AhuID }, { nameof(AirFlowSupply_ls), AirFlowSupply_ls }, { nameof(AirFlowExtract_ls), AirFlowExtract_ls },
                { nameof(PressureDropSupply_Pa), PressureDropSupply_Pa }, { nameof(PressureDropExtract_Pa), PressureDropExtract_Pa },
                { nameof(PressureDropOutdoor_Pa), PressureDropOutdoor_Pa }, { nameof(PressureDropExhaust_Pa), PressureDropExhaust_Pa }
            };
            // A special name adds one extra pair, or replaces the value of an existing key with
            // the same name.
            if (!string.IsNullOrEmpty(SpecialName))
            {
                values[SpecialName] = SpecialValue;
            }
            // Null and empty values are left out, and keys and values are percent-escaped, so an
            // application name "My App" is sent as "ApplicationName=My%20App".
            return Encoding.UTF8.GetBytes(string.Join("&", values.Where(v => !string.IsNullOrEmpty(v.Value)).Select(v => Uri.EscapeDataString(v.Key) + "=" + Uri.EscapeDataString(v.Value))));
        }
    }

    // The project systems offered for a unit's connections in the install dialog, and whether the unit may be installed.
    public class BelviLixSelectionsViewModel : VMBase
    {
        public BelviLixSelectionsViewModel(PluginPlatform pluginPlatform, List<BelviLixProjectSystem> systems, PluginAhu ahu, bool canInstall)
        {
            PluginPlatform = pluginPlatform;
            Systems = systems;
            Ahu = ahu;
            CanInstall = canInstall;
        }

        public PluginPlatform PluginPlatform { get; }
        public List<BelviLixProjectSystem> Systems { get; }
        public PluginAhu Ahu { get; }
        public bool CanInstall { get; }
    }
}
