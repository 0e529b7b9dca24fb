/*
 * Keeps a process-wide registry of workers keyed by the name each reports, so callers can look a
 * worker up by that name. ReclutarTodos registers the built-in set after making sure a PDF font
 * resolver is configured. Reclutar adds single workers, BuscarObrero fetches one, and Count and
 * Status report what is registered. The registry is one static dictionary shared by all callers
 * for the life of the process.
 */
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Text;

namespace Belterel
{
    public static class Reclutador
    {
        /// <summary>
        /// Keys use the default case-sensitive string comparison, so "XmlDSig" and "xmldsig" would
        /// be different names.
        /// </summary>
        private static IDictionary<string, IObrero> obreros =  new Dictionary<string, IObrero>();

        /// <summary>
        /// Dictionary.Add throws ArgumentException when the name is already present, so each name
        /// can be registered only once; a null Nombre throws ArgumentNullException.
        /// </summary>
        public static void Reclutar(IObrero obrero)
        {
            Reclutador.obreros.Add(obrero.Nombre, obrero);
        }

        public static int Count
        {
            get { return Reclutador.obreros.Count; }
        }

        /// <summary>
        /// Any lookup failure, such as an unknown or null name, is rethrown as a general Exception
        /// whose message carries the requested name and whose InnerException keeps the original
        /// error.
        /// </summary>
        public static IObrero BuscarObrero(string nombre)
        {
            try
            {
                return Reclutador.obreros[nombre];
            } catch (Exception e)
            {
                throw new Exception("No existe el obrero solicitado: " + nombre, e);
            }
        }

        /// <summary>
        /// Returns each registered name followed by a newline, or an empty string when nothing is
        /// registered.
        /// </summary>
        public static string Status()
        {
            string res = "";
            foreach (var obr in Reclutador.obreros.Values)
            {
                res += obr.Nombre + Environment.NewLine;
            }
            return res;
        }


        /// <summary>
        /// Meant to run once: a second call finds the font resolver already set, leaves it alone,
        /// then fails at the first Reclutar with a duplicate-name exception. Any resolver assigned
        /// before the first call is kept.
        /// </summary>
        public static void ReclutarTodos()
        {
            // PDFsharp no encuentra fuentes por sí mismo fuera de Windows: los obreros de PDF usan la que trae el paquete.
            if (PdfSharp.Fonts.GlobalFontSettings.FontResolver == null)
                PdfSharp.Fonts.GlobalFontSettings.FontResolver = new PdfSharp.Snippets.Font.FailsafeFontResolver();
            // Each instance is stored under the name its own Nombre property returns. An exception
            // partway through stops registration, leaving earlier workers registered and later
            // ones absent.
            Reclutador.Reclutar(new DefinirVariables());
            Reclutador.Reclutar(new CargarVariables());
            Reclutador.Reclutar(new CargarConfig());
            Reclutador.Reclutar(new VariablesDefecto());
            Reclutador.Reclutar(new EjecutarRegla());
            Reclutador.Reclutar(new EjecutarSecuencia());
            Reclutador.Reclutar(new Jefe());
            Reclutador.Reclutar(new ActivarSeñal());
            Reclutador.Reclutar(new Invocar());
            Reclutador.Reclutar(new GuardarArchivo());
            Reclutador.Reclutar(new GuardarVariables());
            Reclutador.Reclutar(new Reemplazar());
            Reclutador.Reclutar(new LeerArchivo());
            Reclutador.Reclutar(new LeerFinArchivo());
            Reclutador.Reclutar(new ExtraerLog());
            Reclutador.Reclutar(new Esperar());
            Reclutador.Reclutar(new Encoder());
            Reclutador.Reclutar(new Hash());
            Reclutador.Reclutar(new BCHash());
            Reclutador.Reclutar(new Crypt());
            Reclutador.Reclutar(new DeCrypt());
            Reclutador.Reclutar(new Transcoder());
            Reclutador.Reclutar(new Serializar());
            Reclutador.Reclutar(new Materializar());
            Reclutador.Reclutar(new Buscar());
            Reclutador.Reclutar(new Reportar());
            Reclutador.Reclutar(new Decidir());
            Reclutador.Reclutar(new ObreroSOAP());
            Reclutador.Reclutar(new SoapWsse());
            Reclutador.Reclutar(new ObreroREST());
            Reclutador.Reclutar(new ObreroHTTPS());
            Reclutador.Reclutar(new MensajeFCM());
            Reclutador.Reclutar(new EjecutarPrograma());
            Reclutador.Reclutar(new SepararArchivo());
            Reclutador.Reclutar(new DividirArchivo());
            Reclutador.Reclutar(new ExtraerCampos());
            Reclutador.Reclutar(new ExtraerCamposPDF());
            Reclutador.Reclutar(new HtmlPdf());
            Reclutador.Reclutar(new SelectHtmlPdf());          
            Reclutador.Reclutar(new EscribirTextoPdf());
            Reclutador.Reclutar(new EscribirImagenPdf());
           Reclutador.Reclutar(new EnviarCorreo());
            Reclutador.Reclutar(new EnviarCorreoSeguro());
            Reclutador.Reclutar(new Imap());
            Reclutador.Reclutar(new ListarArchivos());
            Reclutador.Reclutar(new BuscarArchivo());
            Reclutador.Reclutar(new Borrar());
            Reclutador.Reclutar(new Mover());
            Reclutador.Reclutar(new Copiar());
            Reclutador.Reclutar(new Comprimir());
            Reclutador.Reclutar(new ConexionODBC());
            Reclutador.Reclutar(new ConexionOleDb());
            Reclutador.Reclutar(new ConsultaOracle());
            Reclutador.Reclutar(new ConsultaSqlServer());
            Reclutador.Reclutar(new ConsultaMySql());
            Reclutador.Reclutar(new LeerExcel());
            // ZXingBarcode registers as "zxing", and further down WSSENonce as "wsse-nonce" and
            // XmlDSig as "xmldsig"; these are the keys BuscarObrero expects for them.
            Reclutador.Reclutar(new ZXingBarcode());
            Reclutador.Reclutar(new ObreroXSL());
            Reclutador.Reclutar(new Nvdl());
            Reclutador.Reclutar(new WSSENonce());
            Reclutador.Reclutar(new XmlDSig());
            Reclutador.Reclutar(new XadesEpes());
            Reclutador.Reclutar(new ValidarFirma());
            Reclutador.Reclutar(new SFTPDownload());
            Reclutador.Reclutar(new DianCufe());
            Reclutador.Reclutar(new DianCude());
            Reclutador.Reclutar(new DianCune());  
            Reclutador.Reclutar(new DianFirma());         
            Reclutador.Reclutar(new DianEnviar());
            Reclutador.Reclutar(new DianEnviarUno());
            Reclutador.Reclutar(new DianEnviarSinc());
            Reclutador.Reclutar(new DianEnviarRe());
            Reclutador.Reclutar(new DianEnviarPrueba());
            Reclutador.Reclutar(new DianConsultarEnvio());
            Reclutador.Reclutar(new DianConsultarResolucion());
            Reclutador.Reclutar(new DianEnviarNomina());
            Reclutador.Reclutar(new DianEnviarEvento());
            Reclutador.Reclutar(new DianDescargar());
            Reclutador.Reclutar(new DianDescargarEventos());
            Reclutador.Reclutar(new DianDescargarNotas());
            Reclutador.Reclutar(new DianDescargarCorreos());
            Reclutador.Reclutar(new BaseX());
            Reclutador.Reclutar(new Denormalizar());
            Reclutador.Reclutar(new VBScript());
            Reclutador.Reclutar(new Markdown());
	          Reclutador.Reclutar(new GuardarExcel());
            Reclutador.Reclutar(new OracleBlob());
            Reclutador.Reclutar(new OracleClob());
            Reclutador.Reclutar(new OracleSP());
            Reclutador.Reclutar(new ValorLetras());
            Reclutador.Reclutar(new TCPSend());
            Reclutador.Reclutar(new SQSEnviar());
            Reclutador.Reclutar(new SQSRecibir());
            Reclutador.Reclutar(new MSMQEnviar());
            Reclutador.Reclutar(new MSMQRecibir());
            Reclutador.Reclutar(new AzureQSEnviar());
            Reclutador.Reclutar(new AzureQSRecibir());
            Reclutador.Reclutar(new ColaEnviar());
            Reclutador.Reclutar(new ColaRecibir());
        }
    }
}
