/*
 * Carries data between rule steps: a layered field map over the request it came from, attached
 * result documents, and error, warning and message lists. Each constructor chains the new field
 * map to the source request's fields. Reads fall through to the origin, while writes stay local.
 * Seed strings are built from the fields named in the originating rule's contract, or from all
 * short string fields when no list is given. Serialization writes JSON-like text by hand and
 * recurses through attachments, or returns one field when the rule names a result field.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Xml;
using System.Linq;
using System.IO;
using Nustache.Core;

namespace Belterel
{
    public class Documento : ISolicitud, IDocumento, IRespuesta
    {
     
        /// <summary>
        /// Builds a "k=v&amp;k=v" seed from the comma-separated key list in the rule contract entry
        /// "campos-semilla", or from "entradas" when that is empty. A failing contract lookup
        /// counts as no list. Example: list "id, tipo" with id = 5 and tipo absent gives
        /// "id=5&amp;tipo=".
        /// </summary>
        public string Semilla
        {
            get
            {

                string entrada = "";
                string delim = "";
                string r = "";
                if (this.Tarea != null && this.Tarea.PasoOrigen != null && this.Tarea.PasoOrigen.ReglaOrigen != null)
                {
                    try
                    {
                        entrada = this.Tarea.PasoOrigen.ReglaOrigen.CamposContrato["campos-semilla"];
                        if(entrada == "")
                            entrada = this.Tarea.PasoOrigen.ReglaOrigen.CamposContrato["entradas"];
                    }
                    catch (Exception)
                    {
                        entrada = "";
                    }
                }
                
                if (entrada != "")
                {
                    foreach (string kc in entrada.Split(','))
                    {
                        string k = kc.Trim();
                        string v = "";
                        // Diccionario includes inherited fields, so keys defined only on the
                        // origin request count as present.
                        if (this.Campos.Diccionario.ContainsKey(k))
                            v = this.Campos[k].ToString();
                        r += delim + k + "=" + v;
                        delim = "&";
                    }
                }

                // Fallback when no key list applies. Entries that are not strings, are 100
                // characters or longer, or contain a newline map to "" but are still joined, so
                // empty segments such as "a=1&&b=2" can appear.
                if (r == "")
                {
                    IEnumerable<string> l = this.Campos.Diccionario.Select(d =>
                    {
                        if (d.Value is string && 
                        d.Value.ToString().Length < 100 &&
                        d.Value.ToString().IndexOf('\n') < 0)
                            return String.Format("{0}={1}", d.Key, d.Value);
                        else
                            return "";
                    });
                    r = string.Join("&", l);
                }
                return r;
            }
        }


        /// <summary>
        /// Gives the regla field, a dash, then dash-joined values of string fields of at most 100
        /// characters. The keys regla and __archivo and any key containing "contenido" are left
        /// out, and '/' and the directory separator become '_'. Rejected entries are null, which
        /// string.Join writes as empty. Example: regla "r1" plus a = "x/y" gives "r1-x_y".
        /// </summary>
        private string SemillaCampos()
        {
            string r = Campos["regla"].ToString();
            IEnumerable<string> l = this.Campos.Diccionario.Select(d =>
            {
                if (d.Value != null && d.Value.ToString().Length <= 100 &&
                !d.Key.Equals("regla") &&
                !d.Key.Equals("__archivo") &&
                !d.Key.Contains("contenido") &&
                d.Value.GetType() == typeof(string)
                )
                {
                    return d.Value.ToString().Replace('/', '_').Replace(Path.DirectorySeparatorChar, '_');
                }
                else 
                    return null;
            });
            return r + "-" + string.Join("-", l);
        }

        /// <summary>
        /// The prefix is ReglaAplicada plus regla plus a dash, so with no explicit ReglaAplicada
        /// the name appears twice. Each listed key adds its separator-cleaned value and a dash, and
        /// values of 100 or more characters are skipped. Example: regla "r1", list "a,b", a =
        /// "x/y", b absent gives "r1r1-x_y--". With no list it delegates to SemillaCampos, which
        /// has no doubled prefix.
        /// </summary>
        private string SemillaEntradas()
        {
            string r = ReglaAplicada + Campos["regla"].ToString() + "-";
            string entrada = "";
            if (this.Tarea != null && this.Tarea.PasoOrigen != null && this.Tarea.PasoOrigen.ReglaOrigen != null)
            {
                try
                {
                    entrada = this.Tarea.PasoOrigen.ReglaOrigen.CamposContrato["campos-semilla"];
                    if (entrada == "")
                        entrada = this.Tarea.PasoOrigen.ReglaOrigen.CamposContrato["entradas"];
                }
                catch (Exception)
                {
                    entrada = "";
                }
            }

            if (entrada == "")
                return SemillaCampos();
            else
            {
                foreach (string kc in entrada.Split(','))
                {
                    string k = kc.Trim();
                    string v = "";
                    if (this.Campos.Diccionario.ContainsKey(k))
                        v = this.Campos[k].ToString();
                    if (v.Length < 100)
                        r += v.Replace(Path.DirectorySeparatorChar, '_').Replace(Path.AltDirectorySeparatorChar, '_') + "-";
                }
                return r;
            }
        }

        public string ValorSemilla
        {
            get
            {
                return this.SemillaEntradas();
            }
        }

        /// <summary>
        /// Origen como el llego
        /// </summary>
        public ISolicitud Solicitud { get; set; }
        private string reglaAplicada = "";
        public string AtendidaPor { get; set; }
        /// <summary>
        /// Falls back to the regla field while the backing value is "". Assigning "" restores the
        /// fallback.
        /// </summary>
        public string ReglaAplicada
        {
            get
            {
                if (reglaAplicada == "")
                    return Campos["regla"].ToString();
                else
                    return reglaAplicada;
            }
            set
            {
                reglaAplicada = value;
            }
        }
        /// <summary>
        /// Resultado de la tarea y paso en el que se originó
        /// </summary>
        public Tarea Tarea { get; set; }


        /// <summary>
        /// Exposed live through Anexos, so callers can change it directly. AnexarRespuesta appends
        /// in call order.
        /// </summary>
        private IList<IDocumento> anexas = new List<IDocumento>();

        public IList<IDocumento> Anexos
        {
            get
            {
                return anexas;
            }
        }
        public void AnexarRespuesta(IRespuesta respuesta)
        {
            anexas.Add(respuesta);
        }

        public MapaCampos Campos { get; private set; }

        public EstadoRespuesta Estado { get; set; }

        public ISolicitud Origen { get; private set; }

        private List<string> listaErrores = new List<string>();

        public IList<string> ListaErrores
        {
            get => listaErrores;
        }
        /// <summary>
        /// Recursive: the origin's errors come first when Origen is a Documento, then each
        /// attachment's errors, then this document's own entries, one per line, with blank parts
        /// dropped.
        /// </summary>
        public string Errores
        {
            get
            {
                var misErrores = new StringBuilder();
                if (this.Origen is Documento)
                {
                    string origenErrores = (this.Origen as Documento).Errores.Trim();
                    if (origenErrores != "")
                        misErrores.AppendLine(origenErrores);
                }
                foreach (var respuesta in this.Anexos)
                {
                    string e = (respuesta as Documento).Errores.Trim();
                    if (e != "")
                        misErrores.AppendLine(e);
                }
                listaErrores.ForEach(s => misErrores.AppendLine(s));
                return misErrores.ToString();
            }
        }

        private List<string> listaAdvertencias = new List<string>();

        public IList<string> ListaAdvertencias
        {
            get => listaAdvertencias;
        }
        /// <summary>
        /// Unlike Errores, attachments are not included, only the origin chain and own entries.
        /// </summary>
        public string Advertencias
        {
            get
            {
                var advertencias = new StringBuilder();
                if (this.Origen is Documento)
                {
                    string origenAdvertencias = (this.Origen as Documento).Advertencias.Trim();
                    if (origenAdvertencias != "")
                        advertencias.AppendLine(origenAdvertencias);
                }
                listaAdvertencias.ForEach(s => advertencias.AppendLine(s));
                return advertencias.ToString();
            }
        }

        private List<string> listaMensajes = new List<string>();

        public IList<string> ListaMensajes
        {
            get => listaMensajes;
        }
        public string Mensajes
        {
            get
            {
                var m = new StringBuilder();
                if (this.Origen is Documento)
                {
                    string origenMensajes = (this.Origen as Documento).Mensajes.Trim();
                    if (origenMensajes != "")
                        m.AppendLine(origenMensajes);
                }
                listaMensajes.ForEach(s => m.AppendLine(s));
                return m.ToString();
            }
        }
        /// <summary>
        /// Indica el nombre del campo dentro del documento que se debe usar como respuesta
        /// </summary>
        public string CampoResultado
        {
            // With no Tarea this yields "". A missing "campo-resultado" key leaves r null through
            // TryGetValue. Serializar treats both the same.
            get
            {
                string r = "";
                if(this.Tarea != null)
                    this.Tarea.PasoOrigen.ReglaOrigen.CamposEvento.TryGetValue("campo-resultado", out r);
                return r;
            }
        }
        public string TipoResultado
        {
            get
            {
                string r = "";
                if (this.Tarea != null)
                    this.Tarea.PasoOrigen.ReglaOrigen.CamposEvento.TryGetValue("tipo-resultado", out r);
                return r;
            }
        }
        public string PasoError{ get => pasoError; set { pasoError = value; } }

        private string pasoError;
        public ISolicitud ConvertirEnSolicitud()
        {
            return this;
        }

        /// <summary>
        /// Writes the tarea id only when a Tarea exists. Attachments are written through ToString,
        /// which for a Documento recurses here, with a comma line before each one except the first.
        /// </summary>
        public string SerializarCampos()
        {
            var resp = new StringBuilder();
            resp.AppendLine("{");
            resp.AppendFormat(" \"estado\" : \"{0}\", \n", this.Estado.ToString());
            if(this.Tarea != null)
                resp.AppendFormat(" \"tarea\" : \"{0}\", \n", this.Tarea.Id);
            resp.AppendFormat(" \"regla\" : \"{0}\", \n", ReglaAplicada);
            resp.AppendFormat(" \"obrero\" : \"{0}\", \n", AtendidaPor);
            try
            {
                // Campos.Serializar covers only this document's own fields. If JsonUtil.Serialize
                // throws on that text, the raw text is inserted instead.
                resp.AppendFormat(" \"campos\" : {0}, \n", JsonUtil.Serialize(Campos.Serializar()));
            }
            catch(Exception ){
                resp.AppendFormat(" \"campos\" : {0}, \n", Campos.Serializar());
            }
            
            resp.AppendLine(" \"anexos\" : [ ");
            string coma = "";
            foreach (var respuesta in this.anexas)
            {
                resp.AppendLine(coma);
                resp.Append(respuesta.ToString());
                coma = ",";
            }
            resp.AppendLine(" ] ");
            resp.AppendLine("}");
            return resp.ToString();
        }
        public override string ToString()
        {
            return this.SerializarCampos();
        }
        /// <summary>
        /// A null request gives a standalone map. Otherwise unset fields read through to the
        /// request's fields without copying them.
        /// </summary>
        public Documento(ISolicitud solicitud)
        {
            this.Origen = solicitud;
            if (solicitud == null)
                this.Campos = new MapaCampos(null);
            else
                this.Campos = new MapaCampos(solicitud.Campos);
        }

        /// <summary>
        /// Entries from diccionario shadow inherited keys. The origin's map is not changed.
        /// </summary>
        public Documento(ISolicitud solicitud, IDictionary<string, object> diccionario)
        {
            this.Origen = solicitud;
            if (solicitud == null)
                this.Campos = new MapaCampos(null);
            else
                this.Campos = new MapaCampos(solicitud.Campos);
            foreach (var k in diccionario.Keys)
            {
                this.Campos[k] = diccionario[k];
            }
        }

        public Documento(ISolicitud solicitud, params object[] campos)
        {
            this.Origen = solicitud;
            if (solicitud == null)
            {
                this.Campos = new MapaCampos(null);
            }
            else
            {
                this.Campos = new MapaCampos(solicitud.Campos);
            }
            // Reads alternating key/value pairs, and an odd count leaves the last key null: ("a",
            // 1, "b") gives a = 1 and b = null. That null still shadows the parent, and reading it
            // returns "".
            for (int i = 0; i < campos.Length; i += 2)
            {
                string key = campos[i].ToString();
                object value = null;
                if (i + 1 < campos.Length)
                    value = campos[i + 1];
                this.Campos[key] = value;
            }
        }


        /// <summary>
        /// A non-blank string whose first non-space character is '&lt;' is parsed as XML. One
        /// starting with '{' or '[' goes to JsonUtil.Parse. An XmlDocument value yields its root
        /// element, and anything else, including "", is returned unchanged. XML parse errors
        /// propagate.
        /// </summary>
        public object ObtenerCampoParametros(string campoparams)
        {
            object r = this.Campos[campoparams];
            if (r.GetType().Equals(typeof(string)) && r.ToString().Trim() != "")
            {
                string primero = r.ToString().TrimStart().Substring(0, 1);
                if (primero == "<")
                {
                    XmlDocument doc = new XmlDocument();
                    // With no resolver, external DTDs and entities named in the text are not
                    // fetched.
                    doc.XmlResolver = null;
                    doc.LoadXml(r.ToString());
                    return doc;
                }
                else if (primero == "{" || primero == "[")
                {
                    return JsonUtil.Parse(r.ToString());
                }
            }
            if (r.GetType().Equals(typeof(XmlDocument)))
            {
                return ((XmlDocument)r).DocumentElement;
            }
            else
                return r;
        }

        public void ReportarError(string paso, string mensaje)
        {
            // Stored as "paso: mensaje" and shown through Errores. Warnings and messages below use
            // the same format.
            listaErrores.Add(paso + ": " + mensaje);
        }

        public void ReportarAdvertencia(string paso, string mensaje)
        {
            listaAdvertencias.Add(paso + ": " + mensaje);
        }

        public void ReportarMensaje(string paso, string mensaje)
        {
            listaMensajes.Add(paso + ": " + mensaje);
        }

        /// <summary>
        /// With campo-resultado "salida", returns only Campos["salida"] as text, which is "" if
        /// absent. Otherwise returns the full serialization.
        /// </summary>
        public string Serializar()
        {
            if (CampoResultado == null || CampoResultado == "")
                return this.SerializarCampos();
            else
                return this.Campos[CampoResultado].ToString();
        }
    }

}
