using System;

namespace NORBETRA.Portation
{
    /// <summary>
    /// Names the keyword under which a ConfigurationPortation property is written and read.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class ConfigurationPortationAttribute : Attribute
    {
        public ConfigurationPortationAttribute(string keyword)
        {
            Keyword = keyword;
        }

        public string Keyword { get; }
    }
}
