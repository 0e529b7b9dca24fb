// Stand-in for eFacturacionColombia_V2.Firma (UBL signature library), which no registry serves. Shell: pending.
using System;
using System.IO;
using System.Security.Cryptography.X509Certificates;

namespace eFacturacionColombia_V2.Firma
{
    public enum RolFirmante { Proveedor, Receptor }

    public class FirmaElectronica
    {
        static System.Exception P() => new System.NotSupportedException("sin implementar");
        public RolFirmante RolFirmante { get; set; }
        public X509Certificate2 Certificado { get; set; }
        public byte[] FirmarFactura(FileInfo archivo, DateTime fecha, int tipo) => throw P();
        public byte[] FirmarNotaCredito(FileInfo archivo, DateTime fecha, int tipo) => throw P();
        public byte[] FirmarNotaDebito(FileInfo archivo, DateTime fecha, int tipo) => throw P();
        public byte[] FirmarEvento(FileInfo archivo, DateTime fecha, int tipo) => throw P();
        public byte[] FirmarDocumentoSoporte(FileInfo archivo, DateTime fecha, int tipo) => throw P();
        public byte[] FirmarNominaIndividual(FileInfo archivo, DateTime fecha, int tipo) => throw P();
        public byte[] FirmarAjusteNominaIndividual(FileInfo archivo, DateTime fecha, int tipo) => throw P();
        public byte[] FirmarContenedor(FileInfo archivo, DateTime fecha, int tipo) => throw P();
    }
}
