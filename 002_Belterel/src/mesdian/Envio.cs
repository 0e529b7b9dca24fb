using System;
using System.Security.Cryptography.X509Certificates;
using mesdian.vpfe;

namespace mesdian
{
    // Cliente del servicio web de validación de la DIAN: pendiente de escribir.
    public static class Envio
    {
        static Exception Pendiente() => new NotSupportedException("sin implementar");
        public static UploadDocumentResponse Enviar(string url, X509Certificate2 cert, string ruta) => throw Pendiente();
        public static UploadDocumentResponse EnviarLote(string url, X509Certificate2 cert, string ruta) => throw Pendiente();
        public static UploadDocumentResponse EnviarPrueba(string url, X509Certificate2 cert, string ruta, string testId) => throw Pendiente();
        public static DianResponse EnviarSincrono(string url, X509Certificate2 cert, string ruta) => throw Pendiente();
        public static DianResponse EnviarEvento(string url, X509Certificate2 cert, string ruta) => throw Pendiente();
        public static DianResponse DescargarEventos(string url, X509Certificate2 cert, string trackId) => throw Pendiente();
        public static DianResponse[] ConsultarEstado(string url, X509Certificate2 cert, string zipKey) => throw Pendiente();
        public static DianResponse[] ConsultarEstadoCufe(string url, X509Certificate2 cert, string cufe) => throw Pendiente();
        public static NumberRangeResponseList ConsultarResoluciones(string url, X509Certificate2 cert, string nit, string nitProveedor, string softwareId) => throw Pendiente();
        public static EventResponse DescargarXml(string url, X509Certificate2 cert, string trackId) => throw Pendiente();
        public static ExchangeEmailResponse DescargarCorreos(string url, X509Certificate2 cert) => throw Pendiente();
    }

    public class ErrorEnvio : Exception
    {
        public string ZipKey { get; set; }
        public UploadDocumentResponse Respuesta { get; set; }
        public string Errores() => Message;
    }
}

namespace mesdian.vpfe
{
    public class DianResponse
    {
        public bool IsValid { get; set; }
        public string StatusCode { get; set; }
        public string StatusDescription { get; set; }
        public string StatusMessage { get; set; }
        public string XmlDocumentKey { get; set; }
        public string[] ErrorMessage { get; set; }
        public byte[] XmlBase64Bytes { get; set; }
        public byte[] XmlBytes { get; set; }
    }

    public class UploadDocumentResponse
    {
        public string ZipKey { get; set; }
        public string[] ErrorMessageList { get; set; }
    }

    public class EventResponse
    {
        public string Code { get; set; }
        public string Message { get; set; }
        public string XmlBytesBase64 { get; set; }
    }

    public class ExchangeEmailResponse
    {
        public string Message { get; set; }
        public byte[] CsvBase64Bytes { get; set; }
    }

    public class NumberRangeResponseList
    {
    }
}
