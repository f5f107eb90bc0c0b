/*
 * Holds one delay parameter's settings for XML serialization; each property becomes a same-named
 * attribute of a single root element, and the class has no logic.
 */
using System.Xml.Serialization;
using Jalterex.WPF.Base;

namespace Configuration.Generator.Shared.XmlModels
{
    /// <summary>
    /// With no name given, the root element takes the class name.
    /// </summary>
    [XmlRoot]
    public class DelayConfiguration : Model
    {
        [XmlAttribute]
        public int StartId { get; set; }

        [XmlAttribute]
        public int Offset { get; set; }

        [XmlAttribute]
        public string ParameterType { get; set; }

        [XmlAttribute]
        public double Increment { get; set; }

        [XmlAttribute]
        public decimal Min { get; set; }

        [XmlAttribute]
        public decimal Max { get; set; }

        [XmlAttribute]
        public string Default { get; set; }

        [XmlAttribute]
        public string Units { get; set; }
    }
}
