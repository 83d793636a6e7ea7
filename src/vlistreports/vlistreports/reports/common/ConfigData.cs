/*
 * Writes a value to the registry under a given key and raises configChangedEvent when it does.
 */
using BelsaVia;

namespace vListReports.reports.common
{
    public class ConfigData
    {
        static readonly string baseRegKeyDefaults = config_vList.baseRegKey + @"\defaults";

        public delegate void configChangedEventDelegate(string actionName, string id);
        /// <summary>
        /// Static, so every subscriber hears every write; it receives the key name and the value as
        /// text.
        /// </summary>
        public static event configChangedEventDelegate configChangedEvent;

        /////////////////////////////////////////
        /// defaults

        public static void write(string regKey, string key, object value)
        {
            object currentValue = Regkey.getKey(regKey, key, null);
            // The comparison is on object references, so the write goes ahead whenever the stored
            // and new objects are different instances, or nothing is stored yet.
            if (currentValue != value || (currentValue == null))
            {
                // A null value is never written and raises no event.
                if (value != null)
                {
                    Regkey.setKey(regKey, key, value);
                    // Raised only after the registry write, so handlers reading the key see the
                    // new value.
                    configChangedEvent?.Invoke(key, value.ToString());
                }
            }
        }
    }
}
