/*
 * Watches a folder for new files and hands each one to a shared Turnero as a Documento tagged with
 * the rule name and file path. Cargar resolves the folder and options from the rule variables and
 * calls Vigilar. Vigilar can first dispatch the files already present, then subscribes to
 * file-creation events. Iniciar and Detener only toggle event raising. The folder must exist when
 * Cargar runs, otherwise the watcher is never configured.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

namespace Belterel.Vigilantes
{
    public class VigilanteCarpeta : IVigilante
    {
        string nombreregla;
        Ejecutivo ejecutivo;

        /// <summary>
        /// Static, so every folder watcher shares one Turnero, built from the Ejecutivo given to
        /// the first Cargar; later instances reuse it whatever Ejecutivo they receive.
        /// </summary>
        static Turnero turnero;
        ILog Log;
        public VigilanteCarpeta() {
            Log = LoggerFactory.Nuevo("vigilante-carpeta");
        }

        public string Nombre => "Carpeta";

        public string Descripcion => "Vigila una carpeta";
        private EstadoVigilante estado;
        private string ruta;
        private string filtro;
        private bool reprocesar;

        EstadoVigilante IVigilante.Estado => estado;
        public bool Habilitado { get => estado != EstadoVigilante.Detenido && estado != EstadoVigilante.Error; set { if (value) Iniciar();else Detener(); } }
        
        public string Info { get => this.Nombre+" ("+this.estado.ToString() +") "+ruta+"("+filtro + ")" ; }
        FileSystemWatcher fileSystemWatcher = new FileSystemWatcher();
        public void Cargar(Ejecutivo ejecutivo, IDictionary<string, string> variables, string nombreregla )
        {
            this.nombreregla = nombreregla;
            this.ejecutivo = ejecutivo;
            if(turnero==null)
                turnero = new Turnero(ejecutivo);

            string ruta = "";
            if (!variables.TryGetValue("ruta", out ruta))
            {
                Log.Info(nombreregla, "No se indicó el parámetro 'ruta' en la regla ");
            }
            else
            {
                // Relative paths are resolved against the entry assembly's folder, not the working
                // directory; an absolute ruta is kept because Path.Combine returns the second path
                // when it is rooted.
                string pathfolder = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);

                this.ruta = Path.Combine(pathfolder, ruta);

                Log.Info(nombreregla, "Creando vigilante para la carpeta "+this.ruta);

                if (!Directory.Exists(this.ruta))
                {
                    Log.Info(nombreregla, "No existe la carpeta vigilada "+this.ruta);
                }
                else
                {
                    if (!variables.TryGetValue("filtro", out this.filtro))
                        this.filtro = "*.*";
                    this.reprocesar = false;
                    string res = "";
                    // A missing "procesar-existentes" leaves res null, so only the exact value
                    // "si" enables dispatching existing files.
                    variables.TryGetValue("procesar-existentes", out res);
                    this.reprocesar = (res=="si")? true:false;
                    Vigilar(this.ruta);
                }
            }
        }

        public void Vigilar(String path)
        {
            Log.Info("vigilante-carpeta", " Carpeta: " + ruta);
            Log.Info("vigilante-carpeta", " Filtro: " + filtro);
            Log.Info("vigilante-carpeta", " Nombre regla: " + this.nombreregla);
            Log.Info("vigilante-carpeta", " Reprocesar: " + this.reprocesar);
            if (reprocesar)
            {
                // Existing files are dispatched before the watcher is armed. ReprocesarCarpeta
                // lists only the top folder, while the watcher below also reports files created in
                // subfolders.
                ReprocesarCarpeta(ruta);
            }

            fileSystemWatcher.Path = path;
            fileSystemWatcher.IncludeSubdirectories = true;
            fileSystemWatcher.NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName | NotifyFilters.LastWrite | NotifyFilters.LastAccess;
            fileSystemWatcher.Filter = this.filtro;
            // Only Created is handled, so modified or renamed files do not trigger a dispatch.
            fileSystemWatcher.Created += NuevoArchivo;
            fileSystemWatcher.EnableRaisingEvents = true;
        }

        public void NuevoArchivo(object sender, FileSystemEventArgs e)
        {
            // estado reads Procesando while the file is dispatched and returns to Esperando
            // afterwards.
            estado = EstadoVigilante.Procesando;
            Log.Debug("WATCHER", "event",e.ToString());

            Log.Info("Nuevo archivo", e.FullPath+" - " + e.Name);
            Despachar(e.FullPath);
            estado = EstadoVigilante.Esperando;
        }

        public void ReprocesarCarpeta(string carpeta)
        {
            estado = EstadoVigilante.Procesando;
            // Each file is dispatched in its own try, so a failing file is logged and the rest
            // still run.
            foreach (string file in Directory.EnumerateFiles(carpeta, this.filtro))
            {
                try
                {
                    this.Log.Info("Procesando archivo existente", file);
                    Despachar(file);
                }
                catch (Exception e)
                {
                    Log.Error("Reprocesar", e, "");
                }
            }
            estado = EstadoVigilante.Esperando;
        }

        private void Despachar(string f)
        {
            // The array lists regla, __archivo and __nombrearchivo, each followed by its value;
            // for a path ending in in/a.txt the last value is a.txt.
            turnero.PedirTurno(new Documento(null, new object[]{ "regla", nombreregla,"__archivo", f, "__nombrearchivo", Path.GetFileName(f) }));
        }

        public void Iniciar()
        {
            try
            {
                fileSystemWatcher.EnableRaisingEvents = true;
                estado = EstadoVigilante.Esperando;
            }
            catch (Exception e)
            {
                // If enabling the watcher throws, the watcher is marked Detenido rather than
                // Error.
                Log.Error("iniciar", e, "");
                estado = EstadoVigilante.Detenido;
            }
        }
        public void Detener()
        {
            estado = EstadoVigilante.Detenido;
            fileSystemWatcher.EnableRaisingEvents = false;
        }
    }
}
