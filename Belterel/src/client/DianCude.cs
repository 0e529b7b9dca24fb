/*
 * Computes a SHA-384 hex digest from a note's number, date, time, amounts, three tax values,
 * total, two identifiers, a PIN and an environment code, all read from the task's fields.
 * AtenderTarea collects the fields through Parametro, converts the date and amounts, and passes
 * them to GenerarCUDE. GenerarCUDE builds one concatenated seed string and hashes it with either
 * BouncyCastle or .NET. The digest goes into the response field named by campo-salida.
 * GenerarCUFEv1 builds a different SHA-1 seed and is not called from AtenderTarea.
 */
using Cliver;
using mesdian.vpfe;
using System;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace Belterel
{
    class DianCude : IObrero
    {
        ILog log;
        public string Nombre => "dian-cude";
        public string Descripcion => "Calcula el código CUDE para una nota electrónica";

        /// <summary>
        /// Failures inside the try, such as a missing required field or an unreadable date or
        /// number, are caught and logged. They are reported on the returned response with Estado
        /// set to Error instead of propagating.
        /// </summary>
        public IRespuesta AtenderTarea(Tarea tarea, ISolicitud solicitud, ILog logger)
        {
            log = logger;
            IRespuesta resp = new Documento(solicitud);
            try
            {
                // These values go straight into the hash seed, so trimming matters: a stray space
                // would change the digest.
                string NumDoc = Parametro(true, tarea, "numdoc").Trim();
                string FecDocStr = Parametro(true, tarea, "fecdoc");
                // hordoc is placed in the seed exactly as given. The time parsed from it below
                // never feeds the seed.
                string HorDoc = Parametro(false, tarea, "hordoc", "00:00-05:00");
                string ValDocStr = Parametro(true, tarea, "valdoc");
                string ValImpuesto01Str = Parametro(false, tarea, "valimp1", "0");
                string ValImpuesto02Str = Parametro(false, tarea, "valimp2", "0");
                string ValImpuesto03Str = Parametro(false, tarea, "valimp3", "0");
                string ValTotStr = Parametro(true, tarea, "valtot");
                string NitOFE = Parametro(true, tarea, "nitofe").Trim();
                string NumAdq = Parametro(true, tarea, "numadq").Trim();
                string SWPin = Parametro(true, tarea, "swpin").Trim();
                string TipoAmbiente = Parametro(true, tarea, "ambiente").Trim();
                string Metodo = Parametro(false, tarea, "metodo", "win");

                string CampoSalida = Parametro(false, tarea, "campo-salida", "cude");

                // Conversiones
                Cliver.DateTimeRoutines.TryParseDateOrTime(FecDocStr, Cliver.DateTimeRoutines.DateTimeFormat.UK_DATE, out Cliver.DateTimeRoutines.ParsedDateTime ptfd);
                // The date is read day-first through Cliver's UK_DATE setting. A null result means
                // the text could not be read, and the task ends with a FormatException.
                Cliver.DateTimeRoutines.TryParseTime(HorDoc, Cliver.DateTimeRoutines.DateTimeFormat.UK_DATE, out Cliver.DateTimeRoutines.ParsedDateTime ptht);
                DateTime FecDoc;
                if (ptfd != null)
                    FecDoc = ptfd.DateTime;
                else
                {
                    throw new FormatException("El parametro fecdoc no tiene un formato de fecha correcto: " + FecDocStr);
                }
                DateTime HorDocT;
                // An unreadable time is only logged and processing continues.
                if (ptht != null)
                    HorDocT = ptht.DateTime;
                else
                {
                    HorDocT = new DateTime(0L);
                    log.Info("PARSEHR", "No se puede interpretar la hora");
                }

                decimal ValDoc = parse(ValDocStr, "valdoc");
                decimal ValImp1 = parse(ValImpuesto01Str, "valimp1");
                decimal ValImp2 = parse(ValImpuesto02Str, "valimp2");
                decimal ValImp3 = parse(ValImpuesto03Str, "valimp3");
                decimal ValTot = parse(ValTotStr, "valtot");

                string cude = GenerarCUDE(NumDoc, FecDoc, HorDoc, ValDoc, ValImp1, ValImp2, ValImp3, ValTot, NitOFE, NumAdq, SWPin, TipoAmbiente, Metodo);
                log.Info("cufe", cude);

                resp.Campos[CampoSalida] = cude;
                resp.Estado = EstadoRespuesta.Completada;
            }
            catch (Exception exc)
            {
                log.Error("CUDE", exc, "");
                resp.ReportarError(Nombre, exc.Message);
                resp.Estado = EstadoRespuesta.Error;
            }

            return resp;
        }


        /// <summary>
        /// Hashes the ASCII bytes of the seed with BouncyCastle's SHA-384 and returns 96 lowercase
        /// hex characters, two per byte of the 48-byte result. For the same seed it matches
        /// WinSHA384, since both compute standard SHA-384.
        /// </summary>
        private static string BCSHA384(string semilla)
        {
            org.bouncycastle.crypto.digests.SHA384Digest sha384 = new org.bouncycastle.crypto.digests.SHA384Digest();
            // ASCII encoding turns any character above 127 into '?', so accented letters alter the
            // hashed input.
            byte[] ss = Encoding.ASCII.GetBytes(semilla);
            sha384.update(ss, 0, ss.Length);
            byte[] dig = new byte[sha384.getDigestSize()];
            sha384.doFinal(dig, 0);
            StringBuilder sb = new StringBuilder(dig.Length * 2);
            foreach (byte b in dig)
            {
                sb.Append(b.ToString("x2"));
            }
            return sb.ToString();
        }

        internal static string WinSHA384(string semilla)
        {
            string semillacude;
            using (SHA384Managed sha384 = new SHA384Managed())
            {
                var hash = sha384.ComputeHash(Encoding.ASCII.GetBytes(semilla));
                StringBuilder sb = new StringBuilder(hash.Length * 2);
                foreach (byte b in hash)
                {
                    sb.Append(b.ToString("x2"));
                }
                semillacude = sb.ToString();
            }
            return semillacude;
        }

        public string GenerarCUDE(string NumDoc, DateTime FecDoc, string HorDoc, decimal ValDoc, decimal ValImp1, decimal ValImp2, decimal ValImp3,
            decimal ValTot, string NitOFE, string NumAdq, string SWPin, string TipoAmbiente, string Metodo)
        {
            // The seed has no separators, and its order is fixed, so reordering or reformatting
            // any part changes the digest. Amounts always get two decimals and a dot regardless of
            // machine culture. The three tax amounts are preceded by the literal codes "01", "04"
            // and "03". For example, ValDoc 1500 and ValImp1 285.5 contribute "1500.00" and then
            // "01285.50".
            string semilla = 
                NumDoc + 
                FecDoc.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + 
                HorDoc+
                ValDoc.ToString("0.00", CultureInfo.InvariantCulture) +
                "01" + ValImp1.ToString("0.00", CultureInfo.InvariantCulture) +
                "04" + ValImp2.ToString("0.00", CultureInfo.InvariantCulture) +
                "03" + ValImp3.ToString("0.00", CultureInfo.InvariantCulture) +
                ValTot.ToString("0.00", CultureInfo.InvariantCulture)+
                NitOFE+ NumAdq + SWPin+ TipoAmbiente;
            string sha384;
            // Only the exact lowercase text "bc" selects BouncyCastle; every other value, the
            // default "win" included, uses .NET.
            if (Metodo=="bc")      // Usando BouncyCastle
                sha384 = BCSHA384(semilla);
            else                    // Usando .Net
                sha384 = WinSHA384(semilla);

            return sha384;
        }

        /// <summary>
        /// Builds a seed in the same style but writes the date and time together as yyyyMMddHHmmss,
        /// uses the codes "01", "02" and "03", and ends with TipAdq, NumAdq and ClTec. It returns
        /// the SHA-1 digest as 40 lowercase hex characters.
        /// </summary>
        public string GenerarCUFEv1(string NumFac, DateTime FecFac, decimal ValFac, decimal ValImp1, decimal ValImp2, decimal ValImp3,
            decimal ValImp, string NitOFE, string TipAdq, string NumAdq, string ClTec)
        {
            string semilla = 
                NumFac +
                FecFac.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture) +
                ValFac.ToString("0.00", CultureInfo.InvariantCulture) +
                "01" + ValImp1.ToString("0.00", CultureInfo.InvariantCulture) +
                "02" + ValImp2.ToString("0.00", CultureInfo.InvariantCulture) +
                "03" + ValImp3.ToString("0.00", CultureInfo.InvariantCulture) +
                 ValImp.ToString("0.00", CultureInfo.InvariantCulture)+ 
                NitOFE+ TipAdq+ NumAdq+ ClTec;

            using (SHA1Managed sha1 = new SHA1Managed())
            {
                var hash = sha1.ComputeHash(Encoding.ASCII.GetBytes(semilla));
                StringBuilder sb = new StringBuilder(hash.Length * 2);
                foreach (byte b in hash)
                {
                    sb.Append(b.ToString("x2"));
                }
                return sb.ToString();
            }
        }


        /// <summary>
        /// An empty field throws when requerido is true; otherwise it takes the default. The
        /// result, default included, then goes through Mustache.Aplicar with the request's fields.
        /// The emptiness check runs before that step, so a value that becomes empty afterwards
        /// still passes. swpin is masked in the debug log.
        /// </summary>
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
            valor  = Mustache.Aplicar(valor, tarea.Solicitud.Campos.Diccionario);
            log.Debug(Nombre, parametro, parametro == "swpin" ? "****" : valor);
            return valor;
        }

        /// <summary>
        /// Commas become dots, and AllowDecimalPoint then permits only digits and one decimal mark.
        /// So "1234,5" gives 1234.5, but "-5" or "1.234,56" (which becomes "1.234.56") throws a
        /// FormatException naming the field.
        /// </summary>
        public static decimal parse(string num, string nombre)
        {
            decimal d=0.0M;
            if (!decimal.TryParse(num.Replace(',','.'),NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out d))
            {
                throw new FormatException("El parametro "+nombre+" no tiene un formato de numero correcto: "+num);
            }
            return d;
        }
    }
}
