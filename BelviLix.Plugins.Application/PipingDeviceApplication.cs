/*
 * Plug-in applications for piping and devices. The pump commands go through PipingService. For an
 * insert, the pipework read first sizes the pump, and the user then picks a pump product file for
 * that duty. For viewing, a picked pump's handle becomes a product page link that subclasses
 * supply. The device application starts a new session and hands back a project holding one device
 * for the customer.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Windows;
using BelviLix.Plugins.Application.ViewModels;
using BelviLix.Plugins.Models;
using BelviLix.Plugins.Models.Device;
using BelviLix.Plugins.Models.Pump;
using BelviLix.Plugins.Services;
using Microsoft.Win32;

namespace BelviLix.Plugins.Application.Piping
{
    // The pump commands: the pump goes into the drawing through the piping service.
    public abstract class PipingApplication : PluginApplication
    {
        protected PipingApplication(string pluginName) : base(pluginName)
        {
        }

        public PipingService PipingService { get; set; }

        public abstract string GetProductHyperlink(string id);

        public virtual List<BelviLixProjectSystem> GetPipingSystems()
        {
            // A null result from the service becomes an empty list, so callers never receive null.
            return PipingService.GetHeatingAndCoolingSystems() ?? new List<BelviLixProjectSystem>();
        }

        // Reads the pipework the pump is sized for, then inserts the pump product file that the user picks for that duty.
        public virtual void CommandInsertPumpProduct()
        {
            PumpPipeworkData pipework = PipingService.ReadPumpPipeData(GetPipingSystems());
            // A null read ends the command before any dialog opens.
            if (pipework == null)
            {
                return;
            }
            var selection = new PumpPipeworkSelectionViewModel(pipework);
            // The title gives the pressure drop in Pa, adding the mbar part at 100 Pa per mbar, so
            // 2000 Pa plus 5 mbar shows as 2500 Pa.
            var dialog = new OpenFileDialog
            {
                Filter = "Pump product file (*.xml)|*.xml",
                Title = string.Format(CultureInfo.InvariantCulture, "Select the pump for the flow {0:0.###} l/s and the pressure drop {1:0.###} Pa", selection.PumpPipeworkData.Flow, selection.PumpPipeworkData.PressureDrop + selection.PumpPipeworkData.PressureDropMbar * 100)
            };
            if (dialog.ShowDialog() == true)
            {
                // The chosen XML file is deserialised into a Pump, and that pump is inserted as it
                // is.
                PipingService.InsertPump(XmlSerializeUtils.DeserializeObject<Pump>(File.ReadAllText(dialog.FileName)));
            }
        }

        // Opens the product page of the picked pump.
        public virtual void CommandViewPumpProduct(string userPrompt)
        {
            string handle = PipingService.PumpSelection(userPrompt);
            // When no pump is picked the command ends quietly; a pump without a link gets a
            // message instead of starting a process.
            if (handle == null)
            {
                return;
            }
            string link = GetProductHyperlink(handle);
            if (string.IsNullOrEmpty(link))
            {
                MessageBox.Show("The pump has no product page.", CustomerData?.ApplicationName);
                return;
            }
            Process.Start(link);
        }
    }
}

namespace BelviLix.Plugins.Application.Device
{
    public class DevicePluginApplication : PluginApplication
    {
        public DevicePluginApplication(string pluginName) : base(pluginName)
        {
        }

        // A project with one new device of the customer, in a new session.
        public virtual DeviceProject CommandInsertDevice(ref bool validateSystems, CustomerData customerData)
        {
            // Each call writes a new session id onto the passed customer data and clears
            // validateSystems for the caller.
            customerData.SessionGuid = System.Guid.NewGuid();
            validateSystems = false;
            var project = new DeviceProject();
            project.Devices.Add(new PluginDevice { CustomerData = customerData });
            return project;
        }
    }
}
