namespace Belterel
{
    /// <summary>
    /// Para esconder secretos... en el secreter
    /// </summary>
    public static class Confidente
    {
        /// <summary>
        /// Returns Base64 text that Mediador.Simplificar can turn back into the original message.
        /// </summary>
        public static string GuardarSecreto(string mensaje)
        {
            return Mediador.Complicar(mensaje);
        }
    }
}
