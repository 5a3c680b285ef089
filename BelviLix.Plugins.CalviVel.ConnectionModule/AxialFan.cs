/*
 * Maps a fan to XML, with root element "fan" and an extra "fan_id" element for its identifier.
 */
using System.Xml.Serialization;
using BelviLix.Plugins.Models.Ventilation;

namespace BelviLix.Plugins.CalviVel.ConnectionModule
{
    [XmlRoot("fan")]
    public class AxialFan : Fan
    {
        [XmlElement("fan_id")]
        public string FanID { get; set; }
    }
}
