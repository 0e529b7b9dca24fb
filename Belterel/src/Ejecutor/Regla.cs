/*
 * Loads a rule definition from an XML file or string and exposes its event settings, its contract
 * and its ordered chain of steps. Both loading constructors parse the document and build a
 * namespace manager for the rule schema. They then fill CamposEvento, CamposContrato and Pasos in
 * that order, each from a child section of the root element. Event values are expanded against
 * environment variables, contract values are taken literally, and both get defaults for keys the
 * document omits. At run time a request is matched by its "regla" field, can have missing inputs
 * filled from the environment, and can be checked against the contract's input list.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Xml;
using System.Xml.Schema;

namespace Belterel
{
    public class Regla
    {
        private XmlDocument xml;
        private XmlNamespaceManager nsmgr;
        /// <summary>
        /// Lowercased file name with extension for file-loaded rules; for string-built rules it is
        /// the given name unchanged.
        /// </summary>
        private string nombre;
        private string ruta;
        /// <summary>
        /// Matches when the request's "regla" field equals Nombre ignoring case; e.g. a rule loaded
        /// from Reglas/Factura.XML has Nombre "factura" and matches "FACTURA".
        /// </summary>
        public bool Aplica(ISolicitud solicitud)
        {
            object campo = solicitud.Campos["regla"];
            return campo.ToString().ToLower() == Nombre.ToLower();
        }

        public string Nombre
        {
            // Only the last extension is stripped: "a.b.xml" gives "a.b", while a string-built
            // rule named "alta" keeps "alta".
            get { return Path.GetFileNameWithoutExtension(nombre); }
        }
        public IList<Paso> Pasos { get; private set; }
        public IDictionary<string,string> CamposEvento { get; private set; }
        public IDictionary<string, string> CamposContrato { get; private set; }
        
        /// <summary>
        /// Binds the prefix "mon" used by every XPath query below, so only elements in that
        /// namespace are selected.
        /// </summary>
        private XmlNamespaceManager CrearNSMgr(XmlDocument doc)
        {
            XmlNamespaceManager nsmgr = new XmlNamespaceManager(doc.NameTable);
            nsmgr.AddNamespace("mon", "http://esquemas.example/schema/belterel.xsd");
            return nsmgr;
        }

        /// <summary>
        /// Path.GetFileName drops directories, so same-named files in different folders give the
        /// same Nombre. The document and nsmgr must exist before the Cargar* calls, which all query
        /// through them.
        /// </summary>
        public Regla(string nombrearchivo)
        {
            Pasos = new List<Paso>();
            CamposEvento = new Dictionary<string, string>();
            CamposContrato = new Dictionary<string, string>() ;
            nombre = System.IO.Path.GetFileName(nombrearchivo).ToLower();
            ruta = nombrearchivo;
            xml = new XmlDocument();
            xml.Load(nombrearchivo);
            nsmgr = CrearNSMgr(xml);
            CargarCamposEvento();
            CargarCamposContrato();
            CargarPasos();
        }

        /// <summary>
        /// Same loading order as the file constructor, but the name is kept as given, so its case
        /// is preserved.
        /// </summary>
        public Regla(string nombreregla, string contenido)
        {
            Pasos = new List<Paso>();
            CamposEvento = new Dictionary<string, string>();
            CamposContrato = new Dictionary<string, string>();
            nombre = nombreregla;
            ruta = nombreregla;
            xml = new XmlDocument();
            xml.LoadXml(contenido);
            nsmgr = CrearNSMgr(xml);
            CargarCamposEvento();
            CargarCamposContrato();
            CargarPasos();
        }

        /// <summary>
        /// Empty rule with no document: only the two result keys are set, CamposContrato stays
        /// empty so RequiereValidar is false, and Pasos has no steps.
        /// </summary>
        public Regla() 
        {
            Pasos = new List<Paso>();
            CamposEvento = new Dictionary<string, string>();
            CamposContrato = new Dictionary<string, string>();
            CamposEvento["campo-resultado"] = "";
            CamposEvento["tipo-resultado"] = "";
        }            

        /// <summary>
        /// Walks the children of mon:secuencia in document order. Each paso or contingencia element
        /// becomes a Paso, and each nested secuencia becomes a Secuencia. Each new step is linked
        /// from the previous one through Siguiente, so the list also forms a chain; other element
        /// names are skipped without breaking the chain.
        /// </summary>
        private void CargarPasos()
        {
            XmlNodeList nodos = xml.SelectNodes("/*/mon:secuencia/*", nsmgr);
            Paso antpaso = null;

            foreach (XmlNode nodo in nodos)
            {
                // Name is the qualified name, so a prefixed element such as mon:paso does not
                // match here.
                if (nodo.Name == "paso" || nodo.Name == "contingencia")
                {
                    Paso p = new Paso(this, nodo, nsmgr);
                    Pasos.Add(p);
                    if (antpaso != null) antpaso.Siguiente = p;
                    antpaso = p;
                }
                if (nodo.Name == "secuencia")
                {
                    Secuencia s = new Secuencia(this, nodo, nsmgr);
                    Pasos.Add(s);
                    if (antpaso != null) antpaso.Siguiente = s;
                    antpaso = s;
                }
            }
        }

        /// <summary>
        /// Later elements with the same local name overwrite earlier ones, and each value is
        /// expanded with the process environment when the rule is loaded, not when it runs.
        /// </summary>
        private void CargarCamposEvento()
        {
            IDictionary entorno = System.Environment.GetEnvironmentVariables();
            XmlNodeList nodos = xml.SelectNodes("/*/mon:evento/*", nsmgr);
            string res;
            foreach (XmlElement nodo in nodos)
            {
                string clave = nodo.LocalName;
                string val = Mustache.Aplicar(nodo.InnerText, entorno);
                CamposEvento[clave] = val;
            }

            // Defaults apply only to absent keys; a present but empty element keeps its empty
            // value.
            if (!CamposEvento.TryGetValue("tipo", out res)) CamposEvento["tipo"] = "http";
            if (!CamposEvento.TryGetValue("tipo-resultado", out res)) CamposEvento["tipo-resultado"] = "text/json";
            if (!CamposEvento.TryGetValue("campo-resultado", out res)) CamposEvento["campo-resultado"] = "";
        }

        /// <summary>
        /// Reads the entradas list of the rule passed in, not of this instance. Names are split on
        /// commas without trimming and empty entries are skipped. Only fields absent from the
        /// request are set; GetEnvironmentVariable returns null for an undefined variable, so such
        /// a field is set to null.
        /// </summary>
        public void AplicarEntorno(Regla regla, ISolicitud solicitud)
        {
            string[] entradas = regla.CamposContrato["entradas"].Split(',');
            foreach (string entrada in entradas)
            {
                if (entrada == "") continue;
                if (!solicitud.Campos.Diccionario.ContainsKey(entrada))
                {
                    solicitud.Campos[entrada] = System.Environment.GetEnvironmentVariable(entrada);
                }
            }
        }

        /// <summary>
        /// Unlike event fields, contract text is stored without template expansion.
        /// </summary>
        private void CargarCamposContrato()
        {
            XmlNodeList nodos = xml.SelectNodes("/*/mon:contrato/*", nsmgr);
            string res;
            foreach (XmlElement nodo in nodos)
            {
                string clave = nodo.LocalName;
                string val = nodo.InnerText;
                CamposContrato[clave] = val;
            }
            res = "";
            if (!CamposContrato.TryGetValue("descripcion", out res)) CamposContrato["descripcion"] = "";
            if (!CamposContrato.TryGetValue("entradas", out res)) CamposContrato["entradas"] = "";
            if (!CamposContrato.TryGetValue("salidas", out res)) CamposContrato["salidas"] = "";
            if (!CamposContrato.TryGetValue("campos-semilla", out res)) CamposContrato["campos-semilla"] = "";
            if (!CamposContrato.TryGetValue("preferida", out res)) CamposContrato["preferida"] = "no";
            if (!CamposContrato.TryGetValue("validar", out res)) CamposContrato["validar"] = "no";
        }

        /// <summary>
        /// True only for the exact lowercase value "si"; "Si" leaves validation off.
        /// </summary>
        public bool RequiereValidar
        {
            get { return CamposContrato.ContainsKey("validar") && CamposContrato["validar"] == "si"; }
        }

        /// <summary>
        /// Collects every listed input that is absent from the request or converts to an empty
        /// string, null included, then throws once for all of them. For example, entradas "nit,
        /// fecha" with only nit set yields a message ending in " fecha, ". Lookup uses the trimmed
        /// name, but the message keeps it untrimmed.
        /// </summary>
        public void ValidarSolicitud(ISolicitud solicitud) 
        {
            StringBuilder res = new StringBuilder();
            string[] campos = CamposContrato["entradas"].Split(',');
            foreach( string campo in campos) {
                if (!solicitud.Campos.Diccionario.ContainsKey(campo.Trim()) || "".Equals(Convert.ToString(solicitud.Campos.Diccionario[campo.Trim()]))) {
                    res.Append(campo + ", ");
                }
            }

            if (res.Length > 0) throw new EValidacionContrato("Los siguientes campos no se indicaron en la solicitud: " + res.ToString());
        }
    }
}
