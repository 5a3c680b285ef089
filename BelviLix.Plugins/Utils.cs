/*
 * Shared helpers for the plug-ins: a project system record, pipe system codes, the application
 * temp folder, and parsing of product XML into the known product classes.
 */
using System;
using System.IO;
using System.Xml;
using BelviLix.Plugins.Common;
using BelviLix.Plugins.Models.Ventilation;
using static MagiDefines;

namespace BelviLix.Plugins
{
    /// <summary>
    /// Inside BelviLix.Plugins this name binds to this class, not to System.ApplicationException.
    /// </summary>
    public class ApplicationException : Exception
    {
        public ApplicationException(string message) : base(message)
        {
        }
    }

    public class BelviLixProjectSystem
    {
        public string ID { get; set; }
        public int Index { get; set; }
        public EWA_SystemType SystemTypeID { get; set; }
        public Utils.PipeSystemType PipeSystemType { get; set; }
        public PluginSystemTypes PluginSystemType { get; set; }

        public static BelviLixProjectSystem DummySystem(string id, EWA_SystemType systemType, Utils.PipeSystemType pipeSystemType)
        {
            return new BelviLixProjectSystem { ID = id, SystemTypeID = systemType, PipeSystemType = pipeSystemType };
        }
    }

    public static class Utils
    {
        public enum PipeSystemType
        {
            PIPESYSTEM_UNDEFINED = 0,
            PIPESYSTEM_PIPE_TAG = 1,
            PIPESYSTEM_CHILLEDWATER_SUPPLY = 2, Cooling = 2,
            PIPESYSTEM_HOTWATER_SUPPLY = 4, Heating = 4,
            HeatingAndCooling = 6
        }

        /// <summary>
        /// These are the candidates for DeserializeObject, tried in this order against the root
        /// element.
        /// </summary>
        private static readonly Type[] ProductTypes = { typeof(AirDevice), typeof(Fan), typeof(ClimateBeam), typeof(FanCoil), typeof(Silencer), typeof(FlowDamper), typeof(FireDamper) };

        public static string GetApplicationTempPath(string applicationName)
        {
            string path = Path.Combine(Path.GetTempPath(), applicationName) + Path.DirectorySeparatorChar;
            // CreateDirectory leaves an existing folder as it is, so each call only makes sure the
            // folder exists; the trailing separator lets callers append a file name.
            Directory.CreateDirectory(path);
            return path;
        }

        public static AirDevice DeserializeToProduct(string xml)
        {
            try
            {
                return XmlSerializeUtils.DeserializeObject<AirDevice>(xml, ProductTypes);
            }
            catch (Exception e) when (e is InvalidOperationException || e is XmlException)
            {
                // XML that cannot be parsed or matches no type gives null; other exceptions, such
                // as the one for null xml, still propagate.
                return null;
            }
        }
    }
}
