namespace NORBETRA.Portation
{
    /// <summary>
    /// One numbered value of a portation file, written as "tag:value".
    /// </summary>
    public class ConfigurationPortationItem
    {
        public ConfigurationPortationItem(int tag, string value)
        {
            Tag = tag;
            Value = value;
        }

        public int Tag { get; }

        public string Value { get; }
    }
}
