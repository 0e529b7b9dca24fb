using System;
using System.Collections.Generic;
using System.IO;

namespace Belterel
{
    /// <summary>
    /// Divide un archivo de texto en archivos de un número de líneas y crea una tarea por cada archivo escrito
    /// </summary>
    internal class DividirArchivo : IObrero
    {
        private ILog log;

        public string Nombre
        {
            get { return "dividir-archivo"; }
        }
        public string Descripcion
        {
            get { return "Divide un archivo de texto en archivos de un número de líneas dado, en una carpeta, y crea una tarea por cada archivo"; }
        }

        public IRespuesta AtenderTarea(Tarea tarea, ISolicitud solicitud, ILog logger)
        {
            log = logger;
            IRespuesta respuesta = new Documento(solicitud);
            try {
                string ruta = Parametro(true, tarea, "ruta");
                int lineas = int.Parse(Parametro(true, tarea, "lineas"));
                string destino = Parametro(true, tarea, "destino");
                string codif = Parametro(false, tarea, "codificacion", "UTF-8");
                string campo = Parametro(false, tarea, "campo-salida", "archivo");
                respuesta.Estado = EstadoRespuesta.Inoperante;
                Directory.CreateDirectory(destino);
                System.Text.Encoding codificacion = System.Text.Encoding.GetEncoding(codif);
                if (codificacion.CodePage == 65001)
                    codificacion = new System.Text.UTF8Encoding(false);
                List<string> bloque = new List<string>();
                foreach (string linea in File.ReadLines(ruta, codificacion))
                {
                    bloque.Add(linea);
                    if (bloque.Count == lineas)
                    {
                        Escribir(respuesta, solicitud, ruta, destino, bloque, codificacion, campo);
                        bloque.Clear();
                    }
                }
                if (bloque.Count > 0)
                    Escribir(respuesta, solicitud, ruta, destino, bloque, codificacion, campo);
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

        private void Escribir(IRespuesta respuesta, ISolicitud solicitud, string ruta, string destino, List<string> bloque, System.Text.Encoding codificacion, string campo)
        {
            string archivo = Path.Combine(destino, Path.GetFileNameWithoutExtension(ruta) + "-" + (respuesta.Anexos.Count + 1) + Path.GetExtension(ruta));
            log.Info("Escribiendo archivo: ", archivo);
            File.WriteAllLines(archivo, bloque, codificacion);
            IRespuesta subres = new Documento(solicitud);
            subres.Campos[campo] = archivo;
            respuesta.AnexarRespuesta(subres);
            respuesta.Estado = EstadoRespuesta.Completada;
        }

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
            log.Debug(Nombre, parametro, val);
            return val;
        }
    }
}
