/*
 * Reads and writes registry values under HKEY_CURRENT_USER and HKEY_LOCAL_MACHINE, returning the
 * caller's default when a key or value is missing. getKey and setKey take a full key path from the
 * caller, while the LM and LU variants prefix regKeyRoot. Read and write errors are logged as
 * warnings, except in the LU pair, which swallow them silently.
 */
using System;
#pragma warning disable CA1416
namespace BelsaVia
{
    public static class Regkey
    {
        public static string regKeyRoot {get {return @"Software\Viking\";} }

        // read
        public static Object? getKey(string regKey, string key, object? defaultValue, string subKey="")
        {
            try
            {
                // regKey and subKey are joined with no separator, so a subKey must start with a
                // backslash to name a child key.
                using (Microsoft.Win32.RegistryKey? rkey = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(regKey + subKey))
                {
                    if (rkey != null)
                    {
                        object? value = rkey.GetValue(key);
                        if (value != null)
                        {
                            // A stored value is returned as its registry type, so callers cast it.
                            // A missing key or value falls through to defaultValue.
                            return value;
                        }
                    }
                }
            }
            catch(Exception ex)
            {
                log.warn(log.eApp.BelsaVia, "getKey: " + key + subKey + " error:" + ex.Message);
            }
            return defaultValue;
        }

        // write
        public static void setKey(string regKey, string key, Object o, string subKey = "")
        {
            try
            {
                // Creates the base key on its own and disposes that handle at once. The writable
                // handle used for SetValue comes from the second call.
                Microsoft.Win32.Registry.CurrentUser.CreateSubKey(regKey)?.Dispose();
                // Here a backslash is always inserted, so with the default empty subKey the path
                // ends in a trailing separator.
                using (Microsoft.Win32.RegistryKey? rkey = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(regKey + @"\" + subKey, true))
                {
                    if(rkey != null)
                        rkey.SetValue(key, o);
                }
            }
            catch(Exception ex)
            {
                log.warn(log.eApp.BelsaVia, "setKey: " + key + subKey + " error:" + ex.Message);
            }
        }
        // writeLA
        public static void setKeyLM(string regKey, string key, Object o)
        {
            try
            {
                // Writing under HKEY_LOCAL_MACHINE usually needs elevated rights. Without them,
                // the exception is caught and only logged.
                Microsoft.Win32.Registry.LocalMachine.CreateSubKey(regKeyRoot + regKey)?.Dispose();
                using (Microsoft.Win32.RegistryKey? rkey = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(regKeyRoot + @"\" + regKey, true))
                {
                    if (rkey != null)
                        rkey.SetValue(key, o);

                }
            }
            catch (Exception ex)
            {
                log.warn(log.eApp.BelsaVia, "setKey: " + regKeyRoot + @"\" + regKey + " error:" + ex.Message);
            }
        }
        //readLA
        public static Object? getKeyLM(string regKey, string key, object? defaultValue, string subKey = "")
        {
            try
            {
                // Unlike getKey, regKey here is relative to regKeyRoot.
                using (Microsoft.Win32.RegistryKey? rkey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(regKeyRoot + regKey + subKey))
                {
                    if (rkey != null)
                    {
                        object? value = rkey.GetValue(key);
                        if (value != null)
                        {
                            return value;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                log.warn(log.eApp.BelsaVia, "getKey: " + key + subKey + " error:" + ex.Message);
            }
            return defaultValue;
        }


        public static Object? getKeyLU(string key, object? defaultValue, string subKey = "")
        {
            try
            {
                // The path is regKeyRoot plus a backslash plus subKey. Errors below are swallowed
                // and defaultValue is returned.
                using (Microsoft.Win32.RegistryKey? rkey = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(regKeyRoot + @"\" + subKey))
                {
                    if (rkey != null)
                    {
                        object? value = rkey.GetValue(key);
                        if (value != null)
                        {
                            return value;
                        }
                    }
                }
            }
            catch
            {}
            return defaultValue;
        }
        public static void setKeyLU(string key, Object o, string subKey = "")
        {
            try
            {
                Microsoft.Win32.Registry.CurrentUser.CreateSubKey(regKeyRoot)?.Dispose();
                // getKeyLU reads back values written here, since both build the same path from
                // regKeyRoot and subKey.
                using (Microsoft.Win32.RegistryKey? rkey = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(regKeyRoot + @"\" + subKey, true))
                {
                    if (rkey != null)
                    {
                        rkey.SetValue(key, o);
                    }
                }
            }
            catch {}
        }
        public static void deleteKeyLU(string key)
        {
            try
            {
                // Deletes the subkey with everything under it. A missing key raises an exception
                // that is logged at info level, not rethrown.
                Microsoft.Win32.Registry.CurrentUser.DeleteSubKeyTree(regKeyRoot + @"\" + key);
                log.info(log.eApp.BelsaVia, "The registry key " + regKeyRoot + @"\" + key + " was deleted");
            }
            catch(Exception ex)
            {
                log.info(log.eApp.BelsaVia, "The registry key " + regKeyRoot + @"\" + key + " was not deleted ex:" + ex.Message);
            }
        }
    }
}
#pragma warning restore CA1416
