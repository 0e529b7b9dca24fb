/*
 * Downloads every regular file in a remote SFTP folder whose name matches a wildcard filter into a
 * local folder. It attaches one sub-response per downloaded file, with the file name in the output
 * field. AtenderTarea reads and expands all parameters through Parametro before connecting, so a
 * missing required value fails before any network work. Any exception ends the run in the Error
 * state, and sub-responses already attached are kept.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using Renci.SshNet;

namespace Belterel
{
    /// <summary>
    /// Descarga por SFTP los archivos de una carpeta remota y crea una tarea por cada uno
    /// </summary>
    internal class SFTPDownload : IObrero
    {
        /// <summary>
        /// Set at the start of each AtenderTarea call. Parametro writes to it, so it must be
        /// assigned before any parameter is read.
        /// </summary>
        private ILog log;

        public string Nombre
        {
            get { return "sftp-download"; }
        }
        public string Descripcion
        {
            get { return "Descarga por SFTP los archivos de una carpeta remota y crea una tarea por cada uno"; }
        }

        public IRespuesta AtenderTarea(Tarea tarea, ISolicitud solicitud, ILog logger)
        {
            log = logger;
            IRespuesta respuesta = new Documento(solicitud);
            try {
                string servidor = Parametro(true, tarea, "servidor");
                int puerto = int.Parse(Parametro(false, tarea, "puerto", "22"));
                string usuario = Parametro(true, tarea, "usuario");
                string clave = Parametro(false, tarea, "clave");
                string llave = Parametro(false, tarea, "ruta-llave");
                // At least one credential is needed. When both are given, the key file is used and
                // clave becomes its passphrase.
                if (clave == "" && llave == "") throw new Exception("No se especificó una clave o una llave privada");
                string remota = Parametro(false, tarea, "carpeta-remota", ".");
                string carpeta = Parametro(true, tarea, "carpeta");
                string filtro = Parametro(false, tarea, "filtro", "*.*");
                string campo = Parametro(false, tarea, "campo-salida", "archivo");
                // Turns the wildcard into an anchored, case-insensitive regex: "*.txt" becomes
                // ^.*\.txt$. The default "*.*" becomes ^.*\..*$, which needs a dot, so names
                // without one are skipped.
                var patron = new Regex("^" + Regex.Escape(filtro).Replace(@"\*", ".*").Replace(@"\?", ".") + "$", RegexOptions.IgnoreCase);
                var conexion = llave != "" ? new ConnectionInfo(servidor, puerto, usuario, new PrivateKeyAuthenticationMethod(usuario, clave == "" ? new PrivateKeyFile(llave) : new PrivateKeyFile(llave, clave)))
                    : new ConnectionInfo(servidor, puerto, usuario, new PasswordAuthenticationMethod(usuario, clave));
                // Stays Inoperante when no file matches, so an empty or fully filtered folder is
                // not reported as completed.
                respuesta.Estado = EstadoRespuesta.Inoperante;
                using (var sftp = new SftpClient(conexion))
                {
                    sftp.Connect();
                    foreach (var remoto in sftp.ListDirectory(remota))
                    {
                        // Directories and other non-regular entries, including "." and "..", are
                        // skipped along with names the pattern rejects.
                        if (!remoto.IsRegularFile || !patron.IsMatch(remoto.Name)) continue;
                        log.Info("Descargando archivo: ", remoto.FullName);
                        // The local name is the remote name inside carpeta, and File.Create
                        // overwrites any existing file with that name.
                        using (var local = File.Create(Path.Combine(carpeta, remoto.Name)))
                            sftp.DownloadFile(remoto.FullName, local);
                        IRespuesta subres = new Documento(solicitud);
                        subres.Campos[campo] = remoto.Name;
                        respuesta.AnexarRespuesta(subres);
                        // Set on each download, so one matching file is enough to move the state
                        // from Inoperante to Completada.
                        respuesta.Estado = EstadoRespuesta.Completada;
                    }
                    sftp.Disconnect();
                }
            }
            catch (Exception err)
            {
                respuesta.Campos["error"] = err.Message;
                respuesta.ReportarError(tarea.PasoOrigen.Nombre, err.Message);
                log.Error(Nombre, err);
                respuesta.Estado = EstadoRespuesta.Error;
            }
            return respuesta;
        }

        /// <summary>
        /// Reads a task field as text. An empty value throws when requerido is true and otherwise
        /// becomes the default. The result, default included, is then expanded with Mustache
        /// against the request fields, and clave is masked in the debug log.
        /// </summary>
        private string Parametro(bool requerido, Tarea tarea, string parametro, string defecto = "")
        {
            string val = tarea.Campos[parametro].ToString();
            if (val == "")
            {
                if (requerido)
                {
                    throw new Exception("Falta el parámetro " + parametro);
                }
                val = defecto;
            }
            val = Mustache.Aplicar(val, tarea.Solicitud.Campos.Diccionario);
            log.Debug(Nombre, parametro, parametro == "clave" ? "****" : val);
            return val;
        }
    }
}
