/*
 * Reads an ini-style file into a flat key/value dictionary. Section headers are ignored, so a key
 * repeated in two sections keeps its last value. A missing file gives an empty dictionary.
 */
using System.IO;
using System.Collections.Generic;

namespace Belterel
{
    /// <summary>
    /// Helper para leer archivos ini
    /// </summary>
    public static class IniUtil
    {
        public static IDictionary<string,string> ReadIni(string file)
        {
            var dat = new Dictionary<string, string>();
            if (!File.Exists(file)) return dat;
            var iniLines = File.ReadLines(file);
            foreach (var iniLine in iniLines)
            {
                if (iniLine.TrimStart().Length > 0)
                {
                    string firstChar = iniLine.TrimStart().Substring(0, 1);
                    if (firstChar != ";" && firstChar != "#" && firstChar != "[")
                    {
                        int splitter = iniLine.IndexOf('=');
                        // Lines without '=', or starting with '=', are dropped. Only the first '='
                        // splits the line, so "a = b=c" gives key "a" and value "b=c".
                        if (splitter > 0)
                        {
                            string columnName = iniLine.Substring(0, splitter).Trim();
                            string columnValue = iniLine.Substring(splitter + 1).Trim();
                            dat[columnName] = columnValue;
                        }
                    }
                }
            }
            return dat;
        }


    }
}
