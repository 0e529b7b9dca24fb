/*
 * Sends an email over SMTP with System.Net.Mail, optionally with file attachments and one
 * attachment built from a request field. AtenderTarea reads every setting through Parametro and
 * checks that servidor, de, para and asunto are present. It then builds the MailMessage and
 * SmtpClient, adds attachments and sends. The body comes from the cuerpo parameter or, when
 * archivo-cuerpo is set, from a rendered template file. Any exception, including a bad port or ssl
 * value, ends as an error response rather than being thrown.
 */
using Nustache.Core;
using System;
using System.Text;
using System.Net.Mail;
using System.IO;
using MimeKit;
using MailKit;

namespace Belterel
{
    public class EnviarCorreo : IObrero
    {
        
        private ILog log;

        public string Nombre => "enviar-correo";

        public string Descripcion => "Envia un mensaje de correo electrónico, opcionalmente con archivos adjuntos";
        /// <summary>
        /// Every parameter is optional at this level: an empty value takes the given default and is
        /// then templated with the request's fields. The password is masked in the debug log.
        /// </summary>
        private string Parametro(Tarea tarea, string parametro, string defecto)
        {
            string r = tarea.Campos[parametro].ToString();
            if (r == "") r = defecto;
            r = Mustache.Aplicar(r, tarea.Solicitud.Campos.Diccionario);
            log.Debug(this.Nombre, parametro, parametro == "clave" ? "********" : r);
            return r;
        }

        public IRespuesta AtenderTarea(Tarea tarea, ISolicitud solicitud, ILog logger)
        {
            this.log = logger;
            IRespuesta result = new Documento(solicitud);
            Attachment attachment = null;

            try
            {
                // Extraer Parametros
                string puerto = Parametro(tarea, "puerto", "25");
                string servidor = Parametro(tarea, "servidor", "");
                if (servidor == "") throw new Exception("No se especificó el campo 'servidor'");
                string ssl = Parametro(tarea, "ssl", "false");
                string usuario = Parametro(tarea, "usuario", "");
                string clave = Parametro(tarea, "clave", "");
                string de = Parametro(tarea, "de", "");
                if (de == "") throw new Exception("No se especificó el campo 'de'");
                string para = Parametro(tarea, "para", "");
                if (para == "") throw new Exception("No se especificó el campo 'para'");
                string cc = Parametro(tarea, "cc", "");
                string cco = Parametro(tarea, "cco", "");
                string asunto = Parametro(tarea, "asunto", "");
                if (asunto == "") throw new Exception("No se especificó el campo 'asunto'");
                string cuerpo = Parametro(tarea, "cuerpo", "");
                string cuerpoarchivo = Parametro(tarea, "archivo-cuerpo", "");
                if (cuerpoarchivo != "")
                {
                    // A body file replaces any inline cuerpo text and is rendered with the
                    // request's fields.
                    cuerpo = Render.FileToString(cuerpoarchivo, tarea.Solicitud.Campos.Diccionario);
                }
                log.Debug(Nombre, "CUERPO", cuerpo);
                string tipocuerpo = Parametro(tarea, "tipo-cuerpo", "text/html");
                string adjuntarcampo = Parametro(tarea, "adjuntar-campo", "");
                string tipoadjunto = Parametro(tarea, "tipo-adjunto", "");
                string nombreadjunto = Parametro(tarea, "nombre-adjunto", "");
                // An attachment built from a field needs a MIME type, so adjuntar-campo without
                // tipo-adjunto is rejected before any mail is built.
                if (adjuntarcampo!="" && tipoadjunto=="") throw new Exception("No se especificó el campo 'tipo-adjunto'");
                string adjuntararchivos = Parametro(tarea, "adjuntar-archivos", "");
                // Preparar Correo
                using MailMessage mail = new MailMessage();
                SmtpClient SmtpServer = new SmtpClient(servidor);
                mail.From = new MailAddress(de);
                foreach (string p in para.Split(','))
                {
                    if (p != "") mail.To.Add(p);
                }
                foreach (string c in cc.Split(','))
                {
                    if (c != "") mail.CC.Add(c);
                }
                foreach (string c in cco.Split(','))
                {
                    if (c != "") mail.Bcc.Add(c);
                }
                mail.Subject = asunto;
                // The body is always sent as HTML.
                mail.IsBodyHtml = true;
                mail.Body = cuerpo;
                // int.Parse throws on a non-numeric port. bool.Parse below accepts only "true" or
                // "false" in any case, so other values end in the error branch.
                SmtpServer.Port = int.Parse(puerto);
                if (usuario!="") 
                {
                    // Explicit credentials are set only when a user name is given; otherwise no
                    // credentials are attached.
                    SmtpServer.UseDefaultCredentials = false;
                    SmtpServer.Credentials = new System.Net.NetworkCredential(usuario, clave);
                }
                SmtpServer.EnableSsl = bool.Parse(ssl);
                
                foreach (string af in adjuntararchivos.Split(','))
                {
                    if (af.Trim()!="")
                    {
                        // Each listed path is checked first. A missing file is only logged, and
                        // the mail is sent without it.
                        if (File.Exists(af))
                        {
                            log.Info("Enviar", $"Adjuntando {af}");
                            attachment = new Attachment(af);
                            mail.Attachments.Add(attachment);
                        }
                        else
                        {
                            log.Info("Adjuntar", $"El archivo no existe {af}");
                        }
                    }
                }
                if (adjuntarcampo!="")
                {
                    string textoadjunto = solicitud.Campos[adjuntarcampo].ToString();
                    // The field's text is encoded as UTF-8 and attached from memory with the given
                    // name and MIME type.
                    var ms = new System.IO.MemoryStream(Encoding.UTF8.GetBytes(textoadjunto));
                    log.Info("Enviar", $"Adjuntando {nombreadjunto}");
                    attachment = new Attachment(ms, nombreadjunto, tipoadjunto);
                    mail.Attachments.Add(attachment);
                }
                log.Info("Enviar","Iniciar Envio");
                SmtpServer.Send(mail);
                log.Info("Enviar","Envio Exitoso");
                if (attachment != null) attachment.Dispose();
                result.Estado = EstadoRespuesta.Completada;
            }
            catch (Exception e)
            {
                if (attachment != null) attachment.Dispose();
                string err;
                // The inner exception's message is appended on a new line, so a wrapped network
                // cause still reaches the "error" field. For example, "Failure sending mail." is
                // followed by the socket error text.
                if (e.InnerException != null) err= e.Message + Environment.NewLine + e.InnerException.Message; else err = e.Message;
                result.Campos["error"] = err;
                result.ReportarError(tarea.PasoOrigen.Nombre, err);
                log.Error(this.Nombre, e,"");
                result.Estado = EstadoRespuesta.Error;
            }
            return result;
        }
    }
}
