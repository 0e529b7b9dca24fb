using System;
using System.Configuration;
using System.Reflection;
using System.Threading;

namespace Belterel.Vigilantes
{
    /// <summary>
    /// Arranque del programa: recluta los obreros y pone a trabajar a los vigilantes de la carpeta de reglas
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            Console.WriteLine(DotEnv.LoadDefault());
            Reclutador.ReclutarTodos();
            string rutareglas = ConfigurationManager.AppSettings["ruta-reglas"];
            Supervisor supervisor = new Supervisor(rutareglas);
            supervisor.Iniciar();
            Console.WriteLine("Belterel iniciado con las reglas de " + rutareglas);
            Console.Write(supervisor.Info);

            // Set by Ctrl+C, SIGTERM or the end of standard input, whichever comes first.
            ManualResetEvent fin = new ManualResetEvent(false);
            // Cancelling the default termination lets supervisor.Detener run before exit.
            Console.CancelKeyPress += (s, e) => { e.Cancel = true; fin.Set(); };
            EsperarSigterm(fin);
            // ReadLine returns null once standard input closes. Being a background thread, it does
            // not keep the process alive.
            Thread entrada = new Thread(() => { while (Console.In.ReadLine() != null) { } fin.Set(); });
            entrada.IsBackground = true;
            entrada.Start();
            fin.WaitOne();

            supervisor.Detener();
            Console.WriteLine("Belterel detenido");
            Environment.Exit(0); // los hilos del cliente RabbitMQ de System.Messaging (Mono) no dejarían terminar el proceso
            return 0;
        }

        /// <summary>
        /// Bajo Mono, SIGTERM termina el proceso sin pasar por ProcessExit: se espera con Mono.Unix.UnixSignal cuando Mono.Posix existe.
        /// </summary>
        static void EsperarSigterm(ManualResetEvent fin)
        {
            try
            {
                // If the assembly or any of the types fails to load, the catch falls back to
                // ProcessExit.
                Assembly posix = Assembly.Load("Mono.Posix, Version=4.0.0.0, Culture=neutral, PublicKeyToken=0738eb9f132ed756");
                Type senal = posix.GetType("Mono.Unix.UnixSignal");
                object sigterm = Activator.CreateInstance(senal, Enum.Parse(posix.GetType("Mono.Unix.Native.Signum"), "SIGTERM"));
                // WaitOne blocks until SIGTERM arrives, so it runs on its own background thread.
                Thread espera = new Thread(() => { senal.GetMethod("WaitOne", Type.EmptyTypes).Invoke(sigterm, null); fin.Set(); });
                espera.IsBackground = true;
                espera.Start();
            }
            catch (Exception)
            {
                AppDomain.CurrentDomain.ProcessExit += (s, e) => fin.Set();
            }
        }
    }
}
