/*
 * Sends each logging call to every logger added to it, in the order they were added. LoggerFactory
 * uses it to combine the file logger and the UI logger.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace Belterel
{
    internal class MultiLogger : ILog
    {
        private List<ILog> items = new List<ILog>();
        /// <summary>
        /// Null loggers are ignored, so callers can pass an optional logger directly.
        /// </summary>
        public void Add(ILog log)
        {
            if (log != null)
                items.Add(log);
        }
        private NivelReporte nivel = NivelReporte.Info; 
        public NivelReporte Nivel
        {
            get { return nivel; }
            // The new level is pushed to the loggers already held. A logger added afterwards keeps
            // its own level, while Nivel reports the last value set.
            set
            {
                nivel = value;
                items.ForEach(delegate(ILog log) {
                    log.Nivel = value;
                });
            }
        }

        public void Debug(string origen, string tipo, string mensaje)
        {
            // List.ForEach stops at the first exception, so a logger that throws keeps the loggers
            // after it from receiving the message; this holds for every method here.
            items.ForEach(delegate(ILog log) {
                log.Debug(origen, tipo, mensaje);
            });
        }

        public void Error(string origen, Exception err, string adicional = "")
        {
            items.ForEach(delegate(ILog log) {
                log.Error(origen, err, adicional);
            });
        }

        public void Info(string origen, string mensaje)
        {
            items.ForEach(delegate(ILog log) {
                log.Info(origen, mensaje);
            });
        }

        public void Seccion(string nombre)
        {
            items.ForEach(delegate(ILog log) {
                log.Seccion(nombre);
            });
        }

        public void MensajeUsuario(string origen, string tipo, string mensaje)
        {
            items.ForEach(delegate(ILog log) {
                log.MensajeUsuario(origen, tipo, mensaje);
            });
        }

        public void ReportarEntorno()
        {
            items.ForEach(delegate(ILog log) {
                log.ReportarEntorno();
            });
        }

        public void Error(string origen, string mensaje)
        {
            items.ForEach(delegate(ILog log) {
                log.Error(origen, mensaje);
            });
        }
    }
}
