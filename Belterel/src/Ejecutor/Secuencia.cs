/*
 * Builds a nested step from an XML node that runs its own rule. The inherited fields are cleared
 * and a fresh Regla is created. Each paso, contingencia or secuencia child becomes a step of that
 * rule, and any other child is skipped.
 */
using System.Xml;

namespace Belterel
{
    /// <summary>
    /// Secuencia anidada de pasos, atendida por el obrero #ejecutar-secuencia
    /// </summary>
    public class Secuencia : Paso
    {
        public Secuencia(Regla regla, XmlNode nodo, XmlNamespaceManager nsmgr) : base(regla, nodo, nsmgr)
        {
            NombreObrero = "#ejecutar-secuencia";
            Campos.DiccionarioInterno.Clear();
            Regla = new Regla();
            Paso antpaso = null;
            foreach (XmlNode hijo in nodo.ChildNodes)
            {
                Paso p = null;
                if (hijo.LocalName == "paso" || hijo.LocalName == "contingencia")
                    p = new Paso(Regla, hijo, nsmgr);
                else if (hijo.LocalName == "secuencia")
                    p = new Secuencia(Regla, hijo, nsmgr);
                if (p == null) continue;
                Regla.Pasos.Add(p);
                // Chains each step to the next in document order, so the first child added is the
                // entry point and the last has no successor.
                if (antpaso != null) antpaso.Siguiente = p;
                antpaso = p;
            }
        }

        public Regla Regla { get; private set; }
    }
}
