/*
 * Keeps the schedule-export dialog options in a small JSON file under the ApplicationData folder.
 * Load starts from a default instance and overrides each property whose key it finds in the file
 * using a regex. A missing or unmatched key keeps its default, and any read failure gives a fully
 * default instance. Save writes the JSON text by hand, escaping only double quotes in string
 * values, and ignores write errors.
 */
using System;
using System.IO;
using System.Text.Json;

namespace DRABEBEX
{
    internal class ScheduleExportSettings
    {
        /// <summary>
        /// Load and Save share this one fixed path: a DRABEBEX subfolder of the ApplicationData
        /// folder, holding ScheduleExportSettings.json.
        /// </summary>
        private static readonly string _path = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "DRABEBEX", "ScheduleExportSettings.json");

        // One workbook per schedule (individual .xlsx files)
        public bool OneFilePerSchedule { get; set; }

        // Dialog option: convert numeric values to locale-formatted numbers
        public bool ConvertNumberFormat { get; set; } = false;
        public bool SeparateSheets      { get; set; } = true;
        public bool MergeSpreadsheets   { get; set; } = true;
        public string MergedSheetName   { get; set; } = "Sheet name";
        public bool OpenAfterExport     { get; set; } = true;
        // Default locale — US format: thousands=comma, decimal=dot
        public string NumberFormatLocale { get; set; } = "English (United States) [en-US]";
        public string SortByParameter   { get; set; } = "-<Default>-";

        public static ScheduleExportSettings Load()
        {
            try
            {
                if (File.Exists(_path))
                {
                    var json = File.ReadAllText(_path);
                    // Because the instance starts with its initializer defaults, each GetBool or
                    // GetStr call passes the current value back unchanged when its key is absent.
                    var s = new ScheduleExportSettings();
                    s.OneFilePerSchedule  = GetBool(json, "OneFilePerSchedule",  s.OneFilePerSchedule);
                    s.SeparateSheets      = GetBool(json, "SeparateSheets",      s.SeparateSheets);
                    s.MergeSpreadsheets   = GetBool(json, "MergeSpreadsheets",   s.MergeSpreadsheets);
                    s.OpenAfterExport     = GetBool(json, "OpenAfterExport",     s.OpenAfterExport);
                    s.ConvertNumberFormat = GetBool(json, "ConvertNumberFormat", s.ConvertNumberFormat);
                    s.MergedSheetName     = GetStr (json, "MergedSheetName",     s.MergedSheetName);
                    s.NumberFormatLocale  = GetStr (json, "NumberFormatLocale",  s.NumberFormatLocale);
                    s.SortByParameter     = GetStr (json, "SortByParameter",     s.SortByParameter);
                    return s;
                }
            }
            catch { }
            // Reached when the file does not exist or when reading or parsing throws.
            return new ScheduleExportSettings();
        }

        public void Save()
        {
            try
            {
                // Creates the DRABEBEX folder on the first save, since File.WriteAllText does not
                // create missing directories.
                Directory.CreateDirectory(Path.GetDirectoryName(_path));
                var sb = new System.Text.StringBuilder();
                sb.AppendLine("{");
                sb.AppendLine($"  \"OneFilePerSchedule\": {OneFilePerSchedule.ToString().ToLower()},");
                sb.AppendLine($"  \"SeparateSheets\": {SeparateSheets.ToString().ToLower()},");
                sb.AppendLine($"  \"MergeSpreadsheets\": {MergeSpreadsheets.ToString().ToLower()},");
                sb.AppendLine($"  \"OpenAfterExport\": {OpenAfterExport.ToString().ToLower()},");
                sb.AppendLine($"  \"ConvertNumberFormat\": {ConvertNumberFormat.ToString().ToLower()},");
                sb.AppendLine($"  \"MergedSheetName\": \"{MergedSheetName.Replace("\"","\\\"")}\",");
                sb.AppendLine($"  \"NumberFormatLocale\": \"{NumberFormatLocale.Replace("\"","\\\"")}\",");
                sb.AppendLine($"  \"SortByParameter\": \"{SortByParameter.Replace("\"","\\\"")}\"");
                sb.AppendLine("}");
                File.WriteAllText(_path, sb.ToString());
            }
            catch { }
        }

        private static bool GetBool(string json, string key, bool def)
        {
            // Only the lowercase literals true or false match, as Save writes them through
            // ToLower. For example, "SeparateSheets": false yields false, while True or a quoted
            // "true" falls back to def. The first match in the text wins.
            var m = System.Text.RegularExpressions.Regex.Match(json, $"\"{key}\"\\s*:\\s*(true|false)");
            if (!m.Success) return def;
            return m.Groups[1].Value == "true";
        }

        private static string GetStr(string json, string key, string def)
        {
            // Captures everything after the opening quote up to the next double quote, with no
            // unescaping of the captured text.
            var m = System.Text.RegularExpressions.Regex.Match(json, $"\"{key}\"\\s*:\\s*\"([^\"]*)\"");
            if (!m.Success) return def;
            return m.Groups[1].Value;
        }
    }
}
