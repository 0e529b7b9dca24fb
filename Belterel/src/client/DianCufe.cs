/*
 * Computes the electronic invoice code. AtenderTarea reads the invoice fields, parses the date and
 * amounts, and GenerarCUFE builds one seed string from them. That seed is hashed by
 * DianCude.WinSHA384. Amount parsing goes through DianCude.parse with each parameter name. Any
 * failure is reported under the worker name and sets Error.
 */
using System;
using System.Globalization;

namespace Belterel
{
    class DianCufe : IObrero
    {
        ILog log;
        public string Nombre => "dian-cufe";
        public string Descripcion => "Calcula el código CUFE para una factura electrónica";

        public IRespuesta AtenderTarea(Tarea tarea, ISolicitud solicitud, ILog logger)
        {
            log = logger;
            IRespuesta resp = new Documento(solicitud);
            try
            {
                // Identifiers are trimmed because any stray space would change the seed and
                // therefore the hash.
                string NumFac = Parametro(true, tarea, "numfac").Trim();
                string FecFacStr = Parametro(true, tarea, "fecfac");
                // The default time is midnight with a -05:00 offset, and the time text goes into
                // the seed verbatim.
                string HorFac = Parametro(false, tarea, "horfac", "00:00:00-05:00");
                string ValFacStr = Parametro(true, tarea, "valfac");
                // The three tax amounts default to zero, which appears as "0.00" in the seed.
                string ValImpuesto01Str = Parametro(false, tarea, "valimp1", "0");
                string ValImpuesto04Str = Parametro(false, tarea, "valimp2", "0");
                string ValImpuesto03Str = Parametro(false, tarea, "valimp3", "0");
                string ValTotStr = Parametro(true, tarea, "valtot");
                string NitOFE = Parametro(true, tarea, "nitofe").Trim();
                string NumAdq = Parametro(true, tarea, "numadq").Trim();
                string ClTec = Parametro(true, tarea, "cltec").Trim();
                string TipoAmbiente = Parametro(true, tarea, "ambiente").Trim();

                string CampoSalida = Parametro(false, tarea, "campo-salida", "cufe");

                // The date is parsed day-first (UK_DATE). A null result means no date was
                // recognized and becomes a FormatException.
                Cliver.DateTimeRoutines.TryParseDateOrTime(FecFacStr, Cliver.DateTimeRoutines.DateTimeFormat.UK_DATE, out Cliver.DateTimeRoutines.ParsedDateTime ptfd);
                DateTime FecFac;
                if (ptfd != null)
                    FecFac = ptfd.DateTime;
                else
                {
                    throw new FormatException("El parametro fecfac no tiene un formato de fecha correcto: " + FecFacStr);
                }

                // The amounts are passed in GenerarCUFE's parameter order, so valimp2 lands after
                // code "04" and valimp3 after code "03".
                string cufe = GenerarCUFE(NumFac, FecFac, HorFac, DianCude.parse(ValFacStr, "valfac"), DianCude.parse(ValImpuesto01Str, "valimp1"),
                    DianCude.parse(ValImpuesto04Str, "valimp2"), DianCude.parse(ValImpuesto03Str, "valimp3"), DianCude.parse(ValTotStr, "valtot"), NitOFE, NumAdq, ClTec, TipoAmbiente);
                log.Info("cufe", cufe);

                resp.Campos[CampoSalida] = cufe;
                resp.Estado = EstadoRespuesta.Completada;
            }
            catch (Exception exc)
            {
                log.Error("CUFE", exc, "");
                // The error goes to ReportarError under the worker name; no error field is set on
                // the response.
                resp.ReportarError(Nombre, exc.Message);
                resp.Estado = EstadoRespuesta.Error;
            }

            return resp;
        }

        /// <summary>
        /// CUFE = SHA-384 de NumFac + FecFac + HorFac + ValFac + "01" + ValImp1 + "04" + ValImp2 + "03" + ValImp3 + ValTot + NitOFE + NumAdq + ClTec + TipoAmbiente
        /// </summary>
        public string GenerarCUFE(string NumFac, DateTime FecFac, string HorFac, decimal ValFac, decimal ValImp1, decimal ValImp2, decimal ValImp3,
            decimal ValTot, string NitOFE, string NumAdq, string ClTec, string TipoAmbiente)
        {
            // Amounts use two decimals and a dot regardless of culture. With ValFac 1500, ValImp1
            // 285 and the other taxes 0, the middle of the seed reads
            // "1500.0001285.00040.00030.00", followed by the formatted total.
            string semilla =
                NumFac +
                FecFac.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) +
                HorFac +
                ValFac.ToString("0.00", CultureInfo.InvariantCulture) +
                "01" + ValImp1.ToString("0.00", CultureInfo.InvariantCulture) +
                "04" + ValImp2.ToString("0.00", CultureInfo.InvariantCulture) +
                "03" + ValImp3.ToString("0.00", CultureInfo.InvariantCulture) +
                ValTot.ToString("0.00", CultureInfo.InvariantCulture) +
                NitOFE + NumAdq + ClTec + TipoAmbiente;
            // DianCude.WinSHA384 turns the seed into the final code text.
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
            // cltec is masked in the debug log; every other value is logged after expansion.
            log.Debug(Nombre, parametro, parametro == "cltec" ? "****" : valor);
            return valor;
        }
    }
}
