/*
 * Runs a SQL statement through an ODBC connection and returns its result as a response.
 * AtenderTarea reads the connection string from odbc, or else from the required cs. It builds the
 * statement from a template file or from the sql parameter with Mustache.AplicarSql, which writes
 * "?" markers into the text and collects the matching values in valores. Those values are bound in
 * list order. The command then runs either as a reader, with each row turned into a child response
 * by ArmarRespuesta, or as a non-query that reports the affected row count in sqlResult.
 */
using Nustache.Core;
using System;
using System.Collections.Generic;
using System.Data.Odbc;

namespace Belterel
{
    public class ConexionODBC : IObrero
    {
        private ILog log;

        public string Nombre => "conexion-odbc";

        public string Descripcion => "Se conecta con una base de datos permitiendo hacer modificaciones.";

        public IRespuesta AtenderTarea(Tarea tarea, ISolicitud solicitud, ILog logger)
        {
            log = logger;
            IRespuesta res = new Documento(solicitud);
            log.Debug(Nombre, "SOLICITUD", solicitud.ToString());
            try
            {
                string campoParametros  = Parametro(false, tarea, "campo-parametros");
                string odbc             = Parametro(false, tarea, "odbc");
                if (odbc == "")
                    odbc = Parametro(true,  tarea, "cs");
                string sql              = Parametro(false, tarea, "sql");
                string rutaPlantillaSQL = Parametro(false, tarea, "ruta_plantilla_sql");
                string seleccion        = Parametro(false, tarea, "seleccion", "si");
                string limpiar          = Parametro(false, tarea, "limpiar", "no").ToLower();
                log.Info(Nombre, "Captura de parametros: " + campoParametros + " ruta_plantilla_sql " + rutaPlantillaSQL);

                // Captura de información
                object args;
                List<object> valores = new List<object>();
                if (campoParametros != "")
                    args = solicitud.Campos[campoParametros];
                else
                    args = solicitud.Campos.Diccionario;

                string sqlFinal;

                // A template file takes precedence over sql and is rendered against the
                // campo-parametros field when one is given. Inline sql is always rendered against
                // the request's whole field dictionary.
                if (rutaPlantillaSQL != "")
                    sqlFinal = Mustache.AplicarSql(System.IO.File.ReadAllText(rutaPlantillaSQL), args, "?", valores);
                else
                    sqlFinal = Mustache.AplicarSql(sql, tarea.Solicitud.Campos.Diccionario, "?", valores);

                log.Debug("SQL", "SQL", sqlFinal);

                using (OdbcConnection conn = new OdbcConnection(odbc))
                {
                    conn.Open();

                    OdbcCommand comm = new OdbcCommand(sqlFinal, conn);
                    // ODBC binds "?" markers by position, so the order of valores is what counts;
                    // the names p0, p1 are only labels.
                    for (int i = 0; i < valores.Count; i++) comm.Parameters.AddWithValue("p" + i, valores[i]);
                    if (seleccion == "si")
                    {
                        OdbcDataReader dr = comm.ExecuteReader();
                        ArmarRespuesta(res, solicitud, dr, limpiar == "si");
                    }
                    else
                    {
                        int resultado = 0;
                        resultado = comm.ExecuteNonQuery();
                        res.Campos["sqlResult"] = resultado;
                    }
                }
                log.Debug("RESULTADO", "Ejecucion Comando ODBC", res.Campos.Serializar());
                res.Estado = EstadoRespuesta.Completada;
            }
            catch (Exception ex)
            {
                res.Campos["error"] = ex.Message;
                res.ReportarError(tarea.PasoOrigen.Nombre, ex.Message);
                log.Error(Nombre, ex);
                res.Estado = EstadoRespuesta.Error;
            }
            // When exactly one row was read, the caller receives that row's response itself
            // instead of the container. With zero or several rows it receives the container, with
            // the rows as annexes.
            if (res.Anexos.Count == 1)
                return (IRespuesta)res.Anexos[0];
            return res;
        }

        /// <summary>
        /// Each row becomes its own Documento with one field per column, named as the reader
        /// reports it. With trim on, string values lose trailing spaces, so a padded "ABC   "
        /// becomes "ABC".
        /// </summary>
        private void ArmarRespuesta(IRespuesta result, ISolicitud solicitud, OdbcDataReader dr, bool trim)
        {
            while (dr.Read())
            {
                log.Info(Nombre, "Obteniendo registro");
                IRespuesta respuesta = new Documento(solicitud);
                for (int i = 0; i < dr.FieldCount; i++)
                {
                    string campo = dr.GetName(i);
                    object valor = dr.GetValue(i);
                    if (trim && valor is string)
                        respuesta.Campos[campo] = ((string)valor).TrimEnd();
                    else
                        respuesta.Campos[campo] = valor;
                }
                respuesta.Estado = EstadoRespuesta.Completada;

                result.AnexarRespuesta(respuesta);
            }
        }

        private string Parametro(bool requerido, Tarea tarea, string parametro, string defecto = "")
        {
            string valor = tarea.Campos[parametro].ToString();
            if (valor == "")
            {
                if (requerido)
                {
                    throw new Exception("Falta el parámetro " + parametro);
                }
                else
                {
                    valor = defecto;
                }
            }
            // sql is left raw here so that AplicarSql can turn its tags into bound parameters
            // rather than inline text. Connection strings are logged as "***".
            if (parametro != "sql") valor = Mustache.Aplicar(valor, tarea.Solicitud.Campos.Diccionario);
            log.Debug(Nombre, parametro, parametro == "cs" || parametro == "odbc" ? "***" : valor);
            return valor;
        }
    }
}
