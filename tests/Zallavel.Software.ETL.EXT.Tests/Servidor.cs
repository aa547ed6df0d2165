/*
 * Publishes the server assembly's remoting services on a free loopback port, at most once per test
 * process, and hands out client proxies for ExtracaoObject and for the framework logon. Every
 * proxy URL goes through Url, so the first request for any proxy triggers the publication. The
 * lock keeps tests that run concurrently from publishing twice.
 */
using System;
using System.Net;
using System.Net.Sockets;
using Zallavel.Software.ETL.EXT.Servers.Extracao;
using Zallavel.Software.Framework.BaseInterfaces;
using Zallavel.Software.Framework.Server.BaseClasses;

namespace Zallavel.Software.ETL.EXT.Tests
{
    /// <summary>
    /// O servidor publicado uma vez por processo de teste (ServerHost, como na partida do servidor) e clientes remotos.
    /// </summary>
    internal static class Servidor
    {
        private static readonly object _lock = new object();
        private static int _porta;

        /// <summary>
        /// Binds port 0 so the OS picks a free port, reads that port and releases the listener.
        /// Another process may still take the port before the caller binds it.
        /// </summary>
        internal static int Porta()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int porta = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return porta;
        }

        internal static string Url(string servico)
        {
            lock (_lock)
            {
                // _porta stays 0 until the first call, so Publish runs once and later calls only
                // format URLs.
                if (_porta == 0)
                {
                    _porta = Porta();
                    ServerHost.Publish("127.0.0.1", _porta, typeof(ExtracaoObject).Assembly);
                }
            }
            return string.Format("http://127.0.0.1:{0}/{1}", _porta, servico);
        }

        internal static ExtracaoObject Extracao()
        {
            return (ExtracaoObject)Activator.GetObject(typeof(ExtracaoObject), Url(typeof(ExtracaoObject).FullName + ".soap"));
        }

        internal static string Sessao()
        {
            // Logs on as ADMIN through the framework service and returns the string that Logon
            // yields.
            return ((IFrameworkServer)Activator.GetObject(typeof(IFrameworkServer), Url("ZallavelFramework.soap"))).Logon("ADMIN");
        }
    }
}
