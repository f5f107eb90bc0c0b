/*
 * Holds one threshold parameter's settings as XML attributes on a single root element, with the
 * same fields and types as the delay model.
 */
using System.Xml.Serialization;
using Jalterex.WPF.Base;

namespace Configuration.Generator.Shared.XmlModels
{
    [XmlRoot]
    public class ThresholdConfiguration : Model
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

        /// <summary>
        /// XmlSerializer leaves out a null string attribute, while the numeric attributes are
        /// always written.
        /// </summary>
        [XmlAttribute]
        public string Default { get; set; }

        [XmlAttribute]
        public string Units { get; set; }
    }
}
