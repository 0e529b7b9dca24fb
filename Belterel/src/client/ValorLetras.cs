/*
 * Spells an amount in Spanish words followed by a currency name, as one worker step. AtenderTarea
 * reads its parameters through Parametro, turns the text value into a decimal with parse, builds
 * the words with EnLetras and stores them in the chosen output field of a new Documento marked
 * Completada. Any exception on the way is logged, reported under this worker's name and leaves the
 * response in the Error state.
 */
using Humanizer;
using System;
using System.Globalization;

namespace Belterel
{
    class ValorLetras : IObrero
    {
        /// <summary>
        /// Set at the start of every AtenderTarea call and used by Parametro, so Parametro must not
        /// run before that assignment.
        /// </summary>
        ILog log;
        public string Nombre => "valor-letras";
        public string Descripcion => "Escribe un valor en letras (español), con los decimales como centavos";

        public IRespuesta AtenderTarea(Tarea tarea, ISolicitud solicitud, ILog logger)
        {
            log = logger;
            IRespuesta resp = new Documento(solicitud);
            try
            {
                string ValorStr = Parametro(true, tarea, "valor").Trim();
                string Separador = Parametro(false, tarea, "separador-decimal", ".");
                // Names are split on commas: the first is used for a count of exactly 1 and the
                // last for any other count, so a single name with no comma serves both.
                string[] Moneda = Parametro(false, tarea, "moneda", "peso,pesos").Split(',');
                string[] Fraccion = Parametro(false, tarea, "fraccion", "centavo,centavos").Split(',');
                string CampoSalida = Parametro(false, tarea, "campo-salida", "letras");

                decimal Valor = parse(ValorStr, Separador);
                string letras = EnLetras(Valor, Moneda, Fraccion);
                log.Info("letras", letras);

                resp.Campos[CampoSalida] = letras;
                resp.Estado = EstadoRespuesta.Completada;
            }
            catch (Exception exc)
            {
                log.Error("VALOR LETRAS", exc, "");
                resp.ReportarError(Nombre, exc.Message);
                resp.Estado = EstadoRespuesta.Error;
            }

            return resp;
        }

        /// <summary>
        /// Parte entera en palabras seguida de la moneda; los centavos, si los hay, después de "con"
        /// </summary>
        private static string EnLetras(decimal valor, string[] moneda, string[] fraccion)
        {
            CultureInfo es = new CultureInfo("es");
            // Rounds to cents before splitting, with .NET's default midpoint-to-even rounding:
            // 1234.567 becomes 1234.57, giving 1234 whole units and 57 cents.
            decimal absoluto = Math.Round(Math.Abs(valor), 2);
            long entero = (long)Math.Truncate(absoluto);
            long centavos = (long)((absoluto - entero) * 100);

            string letras = entero.ToWords(WordForm.Abbreviation, es);
            // A whole part such as 2000000, whose words end in millones, gets "de" before the
            // currency; 2000500 does not.
            if (letras.EndsWith("millón") || letras.EndsWith("millones") || letras.EndsWith("billón") || letras.EndsWith("billones"))
                letras += " de";
            letras += " " + Unidad(entero, moneda);
            if (centavos > 0)
                letras += " con " + centavos.ToWords(WordForm.Abbreviation, es) + " " + Unidad(centavos, fraccion);
            // The sign comes from the unrounded input, because the words were built from the
            // absolute value.
            if (valor < 0)
                letras = "menos " + letras;
            return letras;
        }

        private static string Unidad(long cantidad, string[] nombres)
        {
            return (cantidad == 1 ? nombres[0] : nombres[nombres.Length - 1]).Trim();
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
            valor  = Mustache.Aplicar(valor, tarea.Solicitud.Campos.Diccionario);
            log.Debug(Nombre, parametro, valor);
            return valor;
        }

        /// <summary>
        /// The thousands mark is whichever of "," and "." is not the decimal separator. It is
        /// removed and the separator becomes ".", so "1.234,56" with "," parses as 1234.56. Any
        /// other leftover character fails the parse and raises FormatException.
        /// </summary>
        public decimal parse(string num, string separador)
        {
            decimal d=0.0M;
            string miles = separador == "," ? "." : ",";
            if (!decimal.TryParse(num.Replace(miles, "").Replace(separador, "."), NumberStyles.AllowDecimalPoint | NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out d))
            {
                throw new FormatException("El parametro valor no tiene un formato de numero correcto: "+num);
            }
            return d;
        }
    }
}
