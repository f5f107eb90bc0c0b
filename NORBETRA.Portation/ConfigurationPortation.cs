using System.Collections.Generic;
using System.Linq;

namespace NORBETRA.Portation
{
    /// <summary>
    /// Settings moved between devices as "SpecId:n;tag:value;...", the text that
    /// ConfigPortationDeserializer reads back.
    /// </summary>
    public class ConfigurationPortation
    {
        [ConfigurationPortation("SpecId")]
        public int SpecId { get; set; }

        public List<ConfigurationPortationItem> ConfigurationPortationItems { get; } = new();

        public override string ToString()
        {
            return string.Join(";", ConfigurationPortationItems
                .Select(item => $"{item.Tag}:{item.Value}")
                .Prepend($"SpecId:{SpecId}"));
        }
    }
}
