using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.Diagnostics;
using System.Reflection;

namespace Belterel
{
    public class FileLog : ILog
    {
        /// <summary>
        /// Arguments are date, type, origin and message, printed as [type - date] origin: message.
        /// </summary>
        string FormatoLog = "[{1} - {0}] {2}: {3}";
        readonly Object bloqueo = new Object();
        private NivelReporte nivel = NivelReporte.Todo;

        const ulong minadvertir = 943718400;  // 900MB
        const ulong mincritico = 209715200;   // 200MB
        /// <summary>
        /// Static, so the interval is shared by all instances, and only the instance that writes
        /// first after it checks its own directory.
        /// </summary>
        static DateTime ultimochequeo = DateTime.MinValue;
        [ThreadStatic]
        string ruta;
        public NivelReporte Nivel { get { return nivel; } set { nivel = value; } }

        public FileLog(string ruta)
        {
            this.ruta = ruta;
            this.nivel = NivelReporte.Info;
        }
        public void WriteLine(string s)
        {
            lock (bloqueo)
            {
                if (DateTime.Now > ultimochequeo.AddMinutes(2))
                {
                    ultimochequeo = DateTime.Now;
                    ulong disco = SysInfo.DiskFree(Path.GetDirectoryName(ruta));
                    if (disco < minadvertir)
                    {
                        Campanero.Alertar(ruta, string.Format("La ruta {0} en {1} solo tiene {2} MB libres en disco", ruta, Environment.MachineName, Math.Floor((double)(disco / 1024 / 1024))), this);
                        if (nivel == NivelReporte.Todo)
                            nivel = NivelReporte.Info;
                    }
                    // Below the critical threshold only errors and user messages are written until
                    // the level is set again.
                    if (disco < mincritico)
                    {
                        nivel = NivelReporte.Error;
                    }
                }

                try
                {
                    File.AppendAllText(ruta, s + Environment.NewLine);
                }
                catch (Exception)
                {
                    // If appending fails, the line goes to a sibling file with a random number
                    // before the extension, so app.txt becomes something like app12345.txt; a
                    // second failure propagates.
                    Random rnd = new Random();
                    string nuevoarchivo = Path.GetDirectoryName(ruta) + "/" + Path.GetFileNameWithoutExtension(ruta) + rnd.Next() + Path.GetExtension(ruta);
                    File.AppendAllText(nuevoarchivo, s + Environment.NewLine);

                }

            }
        }

        public void Seccion(string nombre)
        {
            if (nivel == NivelReporte.Info || nivel == NivelReporte.Todo)
            {
                WriteLine(new string('*', 80));
                WriteLine("*****     " + nombre);
                WriteLine(new string('*', 80));
            }
        }

        public void Error(string origen, Exception err, string adicional = "")
        {
            if (nivel!= NivelReporte.Silencio)
            {
                // Errors are written at every level except Silencio, followed by any inner message
                // and the stack trace as separate lines.
                WriteLine(string.Format(FormatoLog, DateTime.Now, "ERROR", origen, err.Message + Environment.NewLine + adicional));
                if (err.InnerException != null)
                    WriteLine(err.InnerException.Message);
                WriteLine(err.StackTrace);
                
            }
        }

        public void Info(string origen, string mensaje)
        {
            if (nivel == NivelReporte.Info || nivel == NivelReporte.Todo)
                WriteLine(string.Format(FormatoLog, DateTime.Now, "INFO", origen, mensaje));
        }

        public void Debug(string origen, string tipo, string mensaje)
        {
            if (nivel == NivelReporte.Todo)
                WriteLine(string.Format(FormatoLog, DateTime.Now, "DEBUG", origen + " - " + tipo, mensaje));
        }

        /// <summary>
        /// User messages ignore the level.
        /// </summary>
        public void MensajeUsuario(string origen, string tipo, string mensaje)
        {
            WriteLine(string.Format(FormatoLog, DateTime.Now, "USER", origen + " - " + tipo, mensaje));
        }

        /// <summary>
        /// Uses Info, so nothing is written below that level; every environment variable is logged.
        /// </summary>
        public void ReportarEntorno()
        {

            Info("Usuario", Environment.UserName);
            Info("Ejecutable", Environment.CommandLine);
            Info("Version", Assembly.GetExecutingAssembly().GetName().Version.ToString());
            Info("Directorio", Environment.CurrentDirectory);
            Info("Equipo", Environment.MachineName);
            Info("OS", Environment.OSVersion.ToString());
            Info("Arquitectura", Environment.Is64BitOperatingSystem ? "64 bits" : "32 bits");
            Info("Version", Environment.Version.ToString());
            foreach (System.Collections.DictionaryEntry env in Environment.GetEnvironmentVariables())
            {
                Info(env.Key.ToString(), env.Value.ToString());
            }

        }
        public void Error(string origen, string mensaje)
        {
            if (nivel != NivelReporte.Silencio)
            {
                WriteLine(string.Format(FormatoLog, DateTime.Now, "ERROR", origen, mensaje));
            }
        }
    }
}
