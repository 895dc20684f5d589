/*
 * Reads named server settings from ServerSettings and keeps each result, converted to the
 * requested type, in a dictionary on the shared static Modal instance until Clear empties it.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using MySqlConnector;

namespace SelraNia.Server.Data.Dashboard
{
    /// <summary>
    /// Server settings from table ServerSettings, cached until Clear().
    /// </summary>
    public class SettingsModal
    {
        public static SettingsModal Modal = new SettingsModal();

        private readonly Dictionary<string, object> cache = new Dictionary<string, object>();

        public T GetServerSettings<T>(string name, T defaultValue)
        {
            object value;
            if (!cache.TryGetValue(name, out value))
            {
                using (var connection = new MySqlConnection(ConfigurationManager.ConnectionStrings["SelraNia"].ConnectionString))
                using (var command = new MySqlCommand("SELECT Value FROM ServerSettings WHERE Name = @name", connection))
                {
                    command.Parameters.AddWithValue("@name", name);
                    connection.Open();
                    object stored = command.ExecuteScalar();
                    // A missing row yields defaultValue, and that default is cached as well;
                    // otherwise the stored value is converted, so 'true' with T as bool gives
                    // true.
                    value = stored == null ? defaultValue : Convert.ChangeType(stored, typeof(T));
                }
                cache[name] = value;
            }
            // The cache key is the name alone, so later calls for a name get whatever the first
            // call stored, cast to their T.
            return (T)value;
        }

        public void Clear()
        {
            cache.Clear();
        }
    }
}
