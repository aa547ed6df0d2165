/*
 * Starts the framework server: it hands the host, port and extraction assembly to
 * ServerHost.Publish, opens the ISistemaRemotoParams WCF service, and starts the shared scheduler.
 * It then blocks until Ctrl+C, and stops the scheduler before closing the WCF host.
 */
using System;
using System.Configuration;
using System.ServiceModel;
using System.Threading;
using Zallavel.Software.ETL.EXT.Common.SistemaRemotoParams;
using Zallavel.Software.ETL.EXT.Servers.Extracao;
using Zallavel.Software.Framework.Server.BaseClasses;

namespace Zallavel.Software.Framework.Server
{
    /// <summary>
    /// Servidor do framework. Uso: Zallavel.Software.Framework.Server.exe [host:porta do Remoting] [URL do WCF]
    /// (sem argumentos, os do App.config). Roda até ser interrompido.
    /// </summary>
    internal class Program
    {
        private static int Main(string[] args)
        {
            // A command-line argument takes precedence over the App.config key, and the WCF URL
            // can only be passed when the host is passed first.
            string host = args.Length > 0 ? args[0] : ConfigurationManager.AppSettings["FrameworkHost"];
            string wcf = args.Length > 1 ? args[1] : ConfigurationManager.AppSettings["SistemaRemotoParamsUrl"];
            // If the SchedulerInterval key is missing, the interval falls back to 5 seconds.
            int intervalo = Convert.ToInt32(ConfigurationManager.AppSettings["SchedulerInterval"] ?? "5");
            // The split is at the last colon, so "srv:8080" gives host "srv" and port 8080; the
            // value must contain a colon followed by a numeric port.
            int separador = host.LastIndexOf(':');

            ServerHost.Publish(host.Substring(0, separador), Convert.ToInt32(host.Substring(separador + 1)), typeof(ExtracaoObject).Assembly);
            Console.WriteLine("Servidores de negócio publicados em http://{0}/", host);

            ServiceHost sistemaRemoto = new ServiceHost(typeof(SistemaRemotoParams), new Uri(wcf));
            sistemaRemoto.AddServiceEndpoint(typeof(ISistemaRemotoParams), new BasicHttpBinding(), string.Empty);
            sistemaRemoto.Open();
            Console.WriteLine("ISistemaRemotoParams em {0}", wcf);

            Scheduler.Current.Start(TimeSpan.FromSeconds(intervalo));
            Console.WriteLine("Agendador iniciado (a cada {0} s).", intervalo);

            ManualResetEvent parar = new ManualResetEvent(false);
            // Setting Cancel keeps the process alive, so the shutdown lines after WaitOne still
            // run.
            Console.CancelKeyPress += (s, e) => { e.Cancel = true; parar.Set(); };
            parar.WaitOne();

            Scheduler.Current.Stop();
            sistemaRemoto.Close();
            return 0;
        }
    }
}
