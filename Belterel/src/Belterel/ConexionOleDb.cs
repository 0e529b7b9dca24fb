/*
 * Runs one SQL statement through OLE DB and, for queries, turns each result row into its own
 * response document. AtenderTarea reads its settings through Parametro and builds the SQL text
 * with Mustache.AplicarSql from either an inline statement or a template file; that call also
 * fills the valores list, whose values are then bound as positional parameters. ArmarRespuesta
 * handles the rows, attaching one completed document per row to the main response. Errors are
 * caught and returned as an error response.
 */
using Nustache.Core;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.OleDb;

namespace Belterel
{
    public class ConexionOleDb : IObrero
    {

        private ILog log;

        public string Nombre
        {
            get { return "conexion-oledb"; }
        }
        public string Descripcion
        {
            get { return "Se conecta con una base de datos permitiendo hacer modificaciones."; }
        }

        public IRespuesta AtenderTarea(Tarea tarea, ISolicitud solicitud, ILog logger)
        {
            this.log = logger;

            IRespuesta r = new Documento(solicitud);

            log.Debug(this.Nombre, "SOLICITUD", solicitud.ToString());

            try
            {
                string campoparametros = Parametro(false, tarea, "campo-parametros", "");
                string cs = Parametro(false, tarea, "cs", "");
                string sql = Parametro(false, tarea, "sql", "");
                string sqlarchivo = Parametro(false, tarea, "archivo-consulta", "");
                string seleccion = Parametro(false, tarea, "seleccion", "si");
                string normalizar = Parametro(false, tarea, "normalizar", "no");
                string salida = Parametro(false, tarea, "campo-salida", "registro");
                object pars;
                List<object> valores = new List<object>();
                // campo-parametros picks a single request field as the template data; without it
                // the whole request dictionary is used. This choice only feeds the template-file
                // path, since the inline sql path always uses the request dictionary.
                if (campoparametros != "") pars = solicitud.Campos[campoparametros]; else pars = solicitud.Campos.Diccionario;  
                string template;
                if (sqlarchivo != "") template = Mustache.AplicarSql(System.IO.File.ReadAllText(sqlarchivo), pars, "?", valores); else template = Mustache.AplicarSql(sql, tarea.Solicitud.Campos.Diccionario, "?", valores);
                log.Debug("SQL", "SQL", template);
                using (var cnn = new OleDbConnection(cs))
                {

                    cnn.Open();
                    OleDbCommand cmd = new OleDbCommand(template, cnn);
                    // OLE DB binds parameters by position, so the names p0, p1… only need to be
                    // unique, and valores must be in the same order as the '?' marks in the SQL
                    // text.
                    for (int i = 0; i < valores.Count; i++) cmd.Parameters.AddWithValue("p" + i, valores[i]);
                    // Only the exact value "si" runs a reader. Any other value, such as "no" or
                    // "SI", executes the statement without reading rows.
                    if (seleccion == "si")
                    {
                        OleDbDataReader dr = cmd.ExecuteReader();
                        this.ArmarRespuesta(r, solicitud, dr, normalizar.ToLower() == "si", salida);
                    }
                    else
                    {
                        cmd.ExecuteNonQuery();
                    }

                }
                log.Debug("RESULTADO", "Ejecucion Comando OLEDB", r.Campos.Serializar());

                r.Estado = EstadoRespuesta.Completada;
            }
            catch (Exception e)
            {
                r.Campos["error"] = e.Message;
                r.ReportarError(tarea.PasoOrigen.Nombre, e.Message);
                log.Error(this.Nombre, e, "");
                r.Estado = EstadoRespuesta.Error;
            }

            // A query that returns exactly one row hands back that row's document directly. Zero
            // rows, or two or more, return the wrapper with the rows as attachments.
            if (r.Anexos.Count == 1) return (IRespuesta)r.Anexos[0]; else return r;
        }

        /// <summary>
        /// With normalizar, each row's columns go into one dictionary stored under camposalida;
        /// otherwise each column becomes its own field. In the normalized form, a query with two
        /// columns of the same name makes Dictionary.Add throw, which ends the task in error.
        /// </summary>
        private void ArmarRespuesta(IRespuesta result, ISolicitud solicitud, OleDbDataReader dr, bool normalizar, string camposalida)
        {
            while (dr.Read())
            {

                Dictionary<string, object> datos = new Dictionary<string, object>();

                this.log.Info(this.Nombre, "Obteniendo registro");


                IRespuesta resp = new Documento(solicitud);
                for (int i = 0; i < dr.FieldCount; i++)
                {
                    string colName = dr.GetName(i);
                    if (normalizar)
                    {
                        datos.Add(colName, dr.GetValue(i));
                    }
                    else
                    {
                        resp.Campos[colName] = dr.GetValue(i);
                    }
                }
                resp.Estado = EstadoRespuesta.Completada;

                if (normalizar) resp.Campos[camposalida] = datos;

                result.AnexarRespuesta(resp);

            }
        }

        private string Parametro(bool requerido, Tarea tarea, string parametro, string defecto = "")
        {
            string r = tarea.Campos[parametro].ToString();
            if (r == "")
            {
                if (requerido)
                {
                    throw new Exception("Falta el parámetro " + parametro);
                }
                else
                {
                    r = defecto;
                }
            }
            // The sql parameter skips Mustache.Aplicar here, so the raw statement reaches
            // Mustache.AplicarSql untemplated. The connection string is masked in the log.
            if (parametro != "sql") r = Mustache.Aplicar(r, tarea.Solicitud.Campos.Diccionario);
            log.Debug(this.Nombre, parametro, parametro == "cs" ? "********" : r);
            return r;
        }
    }
}
