/*
 * Loads KEY=value lines from a .env file into process environment variables, and can also copy
 * them into a dictionary. LoadDefault looks for the file next to the executing assembly and hands
 * the one it finds to Load.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Reflection;

namespace Belterel
{
    public static class DotEnv
    {

        public static string LoadDefault()
        {
            var baseDirectory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

            // When both the parent folder and the assembly folder have a .env file, the parent
            // folder's file wins.
            var envFile = Path.Combine(baseDirectory, "..", ".env");
            if (!File.Exists(envFile))
            {
                envFile = Path.Combine(baseDirectory, ".env");
            }
            if(File.Exists(envFile))
            {
                DotEnv.Load(envFile);
                return envFile;
            }
            else return "env file not found: "+ envFile;
        }

        public static void Load(string filePath, IDictionary<string, object> dest = null)
        {
            if (!File.Exists(filePath))
                return;

            foreach (var line in File.ReadAllLines(filePath))
            {
                // Splitting at the first '=' keeps any later '=' in the value: "A=b=c" gives key A
                // and value "b=c". Because empty entries are removed, "A=" yields one part and the
                // line is skipped.
                var parts = line.Split(
                    "=".ToCharArray(), 2,
                    StringSplitOptions.RemoveEmptyEntries);

                if (parts.Length != 2)
                    continue;

                Environment.SetEnvironmentVariable(parts[0], parts[1]);
                if(dest!=null)dest.Add(parts[0], parts[1]);
            }
        }
    }

}
