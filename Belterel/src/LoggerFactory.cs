/*
 * Builds the loggers used across the program. Each Nuevo call returns a MultiLogger that writes to
 * a per-name log file, unless Silenciar was called, and also to the UI logger if one was
 * registered. The level and the log folder are read from app settings on every call. Both builder
 * methods are synchronized on the class, so the shared static path fields are written under one
 * lock; Nuevo calls LogArchivo while holding that lock, which the reentrant monitor allows.
 */
using System;
using System.Configuration;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;

namespace Belterel
{
    public static class LoggerFactory
    {
        /// <summary>
        /// This is cleared after the first logger reports the environment, so only the first Nuevo
        /// call writes that report.
        /// </summary>
        private static bool primeravez = true;
        private static string rutalog;
        private static string archivolog;
        private static bool silenciar = false;

        private static ILog UILogger = null;

        [MethodImpl(MethodImplOptions.Synchronized)] // rutalog y archivolog son compartidos entre hilos
        public static ILog Nuevo(string nombre)
        {
            // Removes every run of characters other than word characters, '^' and '-'. The name is
            // then capped at 80 characters.
            Regex noPermitidos = new Regex("[^\\w^-]+");
            nombre = noPermitidos.Replace(nombre, "");
            if (nombre.Length > 80)
                nombre = nombre.Substring(0,80);
            MultiLogger log = new MultiLogger();
            // Silenciar and RegistrarUI only affect loggers built after they are called.
            if (!silenciar)
                log.Add(LogArchivo(nombre));
            if (UILogger != null)
                log.Add(UILogger);
            // Level names are compared ignoring case. A missing setting and an unknown name both
            // give Info.
            string nivel = ConfigurationManager.AppSettings["nivel-log"] ?? "info";
            // Nivel is set after the Add calls on purpose: MultiLogger pushes the level only to
            // the loggers it already holds.
            switch (nivel.ToLower())
            {
                case "todo":
                    log.Nivel = NivelReporte.Todo;
                    break;
                case "info":
                    log.Nivel = NivelReporte.Info;
                    break;
                case "error":
                    log.Nivel = NivelReporte.Error;
                    break;
                case "silencio":
                    log.Nivel = NivelReporte.Silencio;
                    break;
                default:
                    log.Nivel = NivelReporte.Info;
                    break;
            }
            log.Debug("Log", nombre, "Guardando registro en " + archivolog);
            if (primeravez)
            {
                log.ReportarEntorno();
                primeravez = false;
            }
            return log;
        }

        public static void Silenciar()
        {
            silenciar = true;
        }

        public static void ReportarEntorno(ILog log)
        {
            log.Info("Usuario", Environment.UserName);
            log.Info("Ejecutable", Environment.CommandLine);
            log.Info("Version", Assembly.GetExecutingAssembly().GetName().Version.ToString());
            log.Info("Directorio", Environment.CurrentDirectory);
            log.Info("Equipo", Environment.MachineName);
            log.Info("OS", Environment.OSVersion.ToString());
            log.Info("Arquitectura", Environment.Is64BitOperatingSystem ? "64 bits" : "32 bits");
            log.Info("Version", Environment.Version.ToString());
        }

        public static void RegistrarUI(ILog logger)
        {
            UILogger = logger;
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        public static ILog LogArchivo(string nombre)
        {
            // Without the setting, logs go to a "log" folder under the working directory.
            rutalog = ConfigurationManager.AppSettings["ruta-log"];
            if (rutalog == null)
                rutalog = "."+Path.DirectorySeparatorChar+"log";
            string tipolog = ConfigurationManager.AppSettings["tipo-log"];
            if (tipolog == null)
                tipolog = "yyyyMMdd";
            try
            {
                // tipo-log is a DateTime format string that names a daily subfolder. With the
                // defaults, a logger named "a" writes to ./log/<eight-digit date>/a.log. An empty
                // ruta-log skips the subfolder, and a bad format is printed while the base folder
                // is used without a subfolder.
                if (rutalog != "")
                    rutalog = rutalog+Path.DirectorySeparatorChar+DateTime.Now.ToString(tipolog);
            }
            catch (Exception err)
            {
                Console.WriteLine(err.Message);
            }

            Directory.CreateDirectory(rutalog);
            // Separators and ':' in the name are replaced with '_', so the name always maps to a
            // single file inside the folder.
            if (nombre.Length > 100) nombre = nombre.Substring(0,100);
            archivolog = rutalog + Path.DirectorySeparatorChar
                + nombre.Replace(Path.DirectorySeparatorChar, '_').Replace(Path.AltDirectorySeparatorChar, '_').Replace(':', '_') + ".log";
            var log = new FileLog(archivolog);
            return log;
        }
    }
}
