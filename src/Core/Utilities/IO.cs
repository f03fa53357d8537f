using System;
using System.Collections.Generic;
using System.Globalization;

namespace LANMEREN.Core.Utilities
{
    /// <summary>
    /// Reading table files, and the rules for weight names and values read from user strings and
    /// tables.
    /// </summary>
    public static class IO
    {
        /// <summary>
        /// A weight name has no whitespace, does not start with _, is not a number and is not one
        /// of the reserved names Count and None. The name comes back trimmed.
        /// </summary>
        public static bool TryWeightName(string name, out string weightName)
        {
            weightName = (name ?? "").Trim();
            if (weightName.Length == 0 || weightName.StartsWith("_")) return false;
            foreach (char c in weightName)
            {
                if (char.IsWhiteSpace(c)) return false;
            }
            if (weightName.Equals("Count", StringComparison.OrdinalIgnoreCase) || weightName.Equals("None", StringComparison.OrdinalIgnoreCase)) return false;
            double number;
            return !double.TryParse(weightName, NumberStyles.Float, CultureInfo.InvariantCulture, out number);
        }

        /// <summary>A weight value is a number, read the same on every machine.</summary>
        public static bool TryWeightValue(string text, out double value)
        {
            return double.TryParse((text ?? "").Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out value);
        }

        /// <summary>
        /// The file's text; null, with "File is not readable" written, when it cannot be read.
        /// </summary>
        public static string ReadText(string path)
        {
            try
            {
                return System.IO.File.ReadAllText(path);
            }
            catch (System.IO.IOException)
            {
                Rhino.RhinoApp.WriteLine("File is not readable");
                return null;
            }
        }

        /// <summary>
        /// Reads a table whose first row names the columns. Each row whose __GUID cell is an id
        /// maps that id to its cells by column name. False when the text has no header row.
        /// </summary>
        public static bool StringToGUIDMap(string text, ref Dictionary<Guid, Dictionary<string, string>> map, char splitter)
        {
            if (string.IsNullOrWhiteSpace(text)) return false;
            string[] lines = text.Replace("\r", "").Split('\n');
            string[] heads = lines[0].Split(splitter);
            int id_column = Array.IndexOf(heads, "__GUID");
            if (id_column < 0) return true;
            for (int i = 1; i < lines.Length; i++)
            {
                string[] cells = lines[i].Split(splitter);
                Guid id;
                if (cells.Length != heads.Length || !Guid.TryParse(cells[id_column], out id)) continue;
                Dictionary<string, string> row = new Dictionary<string, string>();
                for (int j = 0; j < heads.Length; j++)
                {
                    if (j != id_column) row[heads[j]] = cells[j];
                }
                map[id] = row;
            }
            return true;
        }
    }
}
