/*
 * The table's display settings, the writer's BOM-excluded option and the column templates, kept as
 * JSON in the user's application-data folder. Current is loaded once; a missing or unreadable file
 * gives the defaults.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace PropertyManagerAddIn
{
    public class UserSettings
    {
        public bool ShowExpressions { get; set; }
        public bool ShowFullPath { get; set; }
        public bool MergeProperties { get; set; }
        public bool ShowQuantity { get; set; } = true;
        public bool WriterIncludeBomExcluded { get; set; }
        public List<ColumnTemplate> Templates { get; set; } = new List<ColumnTemplate>();
    }

    /// <summary>A named set of column names, in display order.</summary>
    public class ColumnTemplate
    {
        public string Name { get; set; }
        public List<string> Columns { get; set; } = new List<string>();
    }

    public static class UserSettingsStore
    {
        private static readonly string FilePath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "PropertyManagerAddIn", "settings.json");

        private static UserSettings s_Current;

        public static UserSettings Current => s_Current ?? (s_Current = Load());

        private static UserSettings Load()
        {
            try
            {
                return JsonConvert.DeserializeObject<UserSettings>(File.ReadAllText(FilePath)) ?? new UserSettings();
            }
            catch
            {
                return new UserSettings();
            }
        }

        public static void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
            File.WriteAllText(FilePath, JsonConvert.SerializeObject(Current, Formatting.Indented));
        }

        /// <summary>The template of that name, ignoring case; null when there is none.</summary>
        public static ColumnTemplate FindTemplate(string name) =>
            Current.Templates.FirstOrDefault(t => string.Equals(t.Name, name, StringComparison.OrdinalIgnoreCase));
    }
}
