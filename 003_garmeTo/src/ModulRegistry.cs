using System;
using Microsoft.Win32;

namespace garmeTo
{
    /// <summary>
    /// Zugriff auf die Registry
    /// </summary>
    public static class ModulRegistry
    {
        // globale (rechnerweite) Einstellungen unter HKEY_LOCAL_MACHINE
        private const string GarmeToRegKey = @"Software\garmeTo\";

        /// <summary>
        /// Liest eine globale garmeTo-Einstellung; fehlt Schlüssel oder Wert, kommt standard zurück
        /// </summary>
        public static object getGarmeToOptionGlobal(string subKey, string name, object standard)
        {
            return getValue(RegistryHive.LocalMachine, GarmeToRegKey + subKey, name, standard);
        }

        public static void setGarmeToOptionGlobal(string subKey, string name, object value)
        {
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(GarmeToRegKey + subKey))
            {
                key.SetValue(name, value);
            }
        }

        /// <summary>
        /// Liest einen Wert; fehlt Schlüssel oder Wert, kommt standard zurück
        /// </summary>
        public static object getValue(RegistryHive hive, string subKey, string name, object standard = null)
        {
            using (RegistryKey basis = RegistryKey.OpenBaseKey(hive, RegistryView.Default))
            using (RegistryKey key = basis.OpenSubKey(subKey))
            {
                return key?.GetValue(name, standard) ?? standard;
            }
        }
    }
}
