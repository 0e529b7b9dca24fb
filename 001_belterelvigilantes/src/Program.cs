using System;
using System.Configuration;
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

            ManualResetEvent fin = new ManualResetEvent(false);
            Console.CancelKeyPress += (s, e) => { e.Cancel = true; fin.Set(); };
            AppDomain.CurrentDomain.ProcessExit += (s, e) => fin.Set();
            Thread entrada = new Thread(() => { while (Console.In.ReadLine() != null) { } fin.Set(); });
            entrada.IsBackground = true;
            entrada.Start();
            fin.WaitOne();

            supervisor.Detener();
            Console.WriteLine("Belterel detenido");
            return 0;
        }
    }
}
