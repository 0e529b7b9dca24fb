/*
 * Computes the payroll document code. AtenderTarea reads and converts the parameters, and
 * GenerarCUNE concatenates them in a fixed order into a seed. DianCude.WinSHA384 hashes that seed,
 * and the result goes into the output field. Any failure is reported under the worker name and
 * sets Error.
 */
using System;
using System.Globalization;

namespace Belterel
{
    class DianCune : IObrero
    {
        ILog log;
        public string Nombre => "dian-cune";
        public string Descripcion => "Calcula el código CUNE para un documento de nómina electrónica";

        public IRespuesta AtenderTarea(Tarea tarea, ISolicitud solicitud, ILog logger)
        {
            log = logger;
            IRespuesta resp = new Documento(solicitud);
            try
            {
                // Identifiers are trimmed because any stray space would change the seed and
                // therefore the hash.
                string NumNE = Parametro(true, tarea, "numne").Trim();
                string FecNEStr = Parametro(true, tarea, "fecne");
                // The default time is midnight with a -05:00 offset, and the time text goes into
                // the seed verbatim.
                string HorNE = Parametro(false, tarea, "horne", "00:00:00-05:00");
                string ValDevStr = Parametro(true, tarea, "valdev");
                // Deductions default to zero, which appears as "0.00" in the seed.
                string ValDedStr = Parametro(false, tarea, "valded", "0");
                string ValTolNEStr = Parametro(true, tarea, "valtolne");
                string NitNE = Parametro(true, tarea, "nitne").Trim();
                string DocEmp = Parametro(true, tarea, "docemp").Trim();
                // The document type defaults to "102" and is placed in the seed verbatim.
                string TipoXML = Parametro(false, tarea, "tipoxml", "102").Trim();
                string SWPin = Parametro(true, tarea, "swpin").Trim();
                string TipAmb = Parametro(true, tarea, "ambiente").Trim();

                string CampoSalida = Parametro(false, tarea, "campo-salida", "cune");

                // The date is parsed day-first (UK_DATE). A null result means no date was
                // recognized and becomes a FormatException.
                Cliver.DateTimeRoutines.TryParseDateOrTime(FecNEStr, Cliver.DateTimeRoutines.DateTimeFormat.UK_DATE, out Cliver.DateTimeRoutines.ParsedDateTime ptfd);
                DateTime FecNE;
                if (ptfd != null)
                    FecNE = ptfd.DateTime;
                else
                {
                    throw new FormatException("El parametro fecne no tiene un formato de fecha correcto: " + FecNEStr);
                }

                string cune = GenerarCUNE(NumNE, FecNE, HorNE, DianCude.parse(ValDevStr, "valdev"), DianCude.parse(ValDedStr, "valded"), DianCude.parse(ValTolNEStr, "valtolne"),
                    NitNE, DocEmp, TipoXML, SWPin, TipAmb);
                log.Info("cune", cune);

                resp.Campos[CampoSalida] = cune;
                resp.Estado = EstadoRespuesta.Completada;
            }
            catch (Exception exc)
            {
                log.Error("CUNE", exc, "");
                // The error goes to ReportarError under the worker name; no error field is set on
                // the response.
                resp.ReportarError(Nombre, exc.Message);
                resp.Estado = EstadoRespuesta.Error;
            }

            return resp;
        }

        /// <summary>
        /// CUNE = SHA-384 de NumNE + FecNE + HorNE + ValDev + ValDed + ValTolNE + NitNE + DocEmp + TipoXML + SoftwarePin + TipAmb
        /// </summary>
        public string GenerarCUNE(string NumNE, DateTime FecNE, string HorNE, decimal ValDev, decimal ValDed, decimal ValTolNE,
            string NitNE, string DocEmp, string TipoXML, string SWPin, string TipAmb)
        {
            // No code labels separate the amounts here. Accrued 2000000, deductions 160000 and
            // total 1840000 give "2000000.00160000.001840000.00", with a dot regardless of
            // culture.
            string semilla =
                NumNE +
                FecNE.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) +
                HorNE +
                ValDev.ToString("0.00", CultureInfo.InvariantCulture) +
                ValDed.ToString("0.00", CultureInfo.InvariantCulture) +
                ValTolNE.ToString("0.00", CultureInfo.InvariantCulture) +
                NitNE + DocEmp + TipoXML + SWPin + TipAmb;
            return DianCude.WinSHA384(semilla);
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
                    valor = defecto;
            }
            valor = Mustache.Aplicar(valor, tarea.Solicitud.Campos.Diccionario);
            // swpin is masked in the debug log; every other value is logged after expansion.
            log.Debug(Nombre, parametro, parametro == "swpin" ? "****" : valor);
            return valor;
        }
    }
}
