/*
 * Parses semicolon-separated text into a ConfigurationPortation, splitting each item on ':' into a
 * key and a value. A key that parses as an int becomes a ConfigurationPortationItem with that tag.
 * Any other key is matched case-insensitively against a property's ConfigurationPortationAttribute
 * keyword, and that property is set through reflection. Unknown keys and unparsable int values are
 * logged as warnings and skipped rather than failing the parse. Any exception, from reading or
 * from setting a property, propagates to the caller.
 */
using System;
using System.IO;
using System.Linq;
using Configurator.Shared.Functional;
using NLog;

namespace NORBETRA.Portation.Serialization
{
    public static class ConfigPortationDeserializer
    {
        private static readonly Logger Log = LogManager.GetCurrentClassLogger();

        private const char ItemSeparator = ';';

        private const char ValueSeparator = ':';

        /// <summary>
        /// StreamReader defaults to UTF-8 with byte order mark detection, which also reads ASCII
        /// text unchanged.
        /// </summary>
        public static Result<ConfigurationPortation> Deserialize(byte[] bytes)
        {
            using (var stream = new MemoryStream(bytes))
            {
                using (var reader = new StreamReader(stream))
                {
                    return Deserialize(reader);
                }
            }
        }

        public static Result<ConfigurationPortation> Deserialize(StreamReader reader)
        {
            // Key is the part before the first ':' and Value the part after the last, so "7:a:b"
            // gives key "7" and value "b". An item with no ':' gives the whole item as both key
            // and value. An empty item, such as after a trailing ';', gives an empty key and
            // value.
            var items = reader.ReadToEnd().Split(ItemSeparator).Select(i => new KeyValuePair(i.Split(ValueSeparator).FirstOrDefault() ?? "", i.Split(ValueSeparator).LastOrDefault() ?? ""));

            // SpecId starts at 1 and keeps that value unless an item's keyword maps to that
            // property.
            var portation = new ConfigurationPortation() { SpecId = 1 };
            foreach(var item in items)
            {
                // For example, "12:abc" adds an item with tag 12 and value "abc"; numeric keys
                // never reach the property lookup.
                if (int.TryParse(item.Key, out var tag))
                {
                    portation.ConfigurationPortationItems.Add(new ConfigurationPortationItem(tag, item.Value));
                    continue;
                }
                var attribute = GetPropertyByAttribute(portation, item.Key);
                if (null == attribute)
                {
                    Log.Warn($"Property {item.Key} not found in ConfigurationPortation class");
                    continue;


                } else
                {
                    if(attribute.PropertyType == typeof(int)) {
                        if(int.TryParse(item.Value, out var value)){
                            attribute.SetValue(portation,value);
                        } else {
                            Log.Warn($"Property {item.Key} could not be parsed as Int. Value: {item.Value}");
                        }
                    }else{
                        // Non-int properties get the value with every '_' turned into ':', since a
                        // literal ':' inside a value would have been split off above. For example,
                        // "Name:a_b" would set "a:b".
                        attribute.SetValue(portation,item.Value.Replace("_",":"));
                    }
                    
                }
            }
            return Result.Ok(portation);
        }

        /// <summary>
        /// Scans the public properties and returns the first whose ConfigurationPortationAttribute
        /// keyword equals the key, ignoring case, or null if none does. This reflection runs again
        /// for every item.
        /// </summary>
        private static System.Reflection.PropertyInfo? GetPropertyByAttribute(ConfigurationPortation portation, string attributeKeyword)
        {
            foreach (var prop in portation.GetType().GetProperties())
            {
                var att =  prop.GetCustomAttributes(true).OfType<ConfigurationPortationAttribute>().FirstOrDefault();
                if (att != null && att.Keyword.Equals(attributeKeyword, StringComparison.OrdinalIgnoreCase))
                {
                    return prop;
                }
            }
            return null;
        }
    }
}
