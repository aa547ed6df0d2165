using System;
using System.Collections;
using System.Reflection;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Http;
using System.Runtime.Serialization.Formatters;
using Zallavel.Software.Framework.BaseClasses;

namespace Zallavel.Software.Framework.Server.BaseClasses
{
    /// <summary>
    /// Publica por .NET Remoting (canal HTTP, formato binário) os servidores de negócio [ZallavelBusinessObject] em
    /// "&lt;NomeCompletoDoTipo&gt;.soap" e o serviço do framework em "ZallavelFramework.soap".
    /// </summary>
    public static class ServerHost
    {
        public static void Publish(string hostName, int port, params Assembly[] assemblies)
        {
            System.Net.ServicePointManager.DefaultConnectionLimit = 100;
            BinaryServerFormatterSinkProvider server = new BinaryServerFormatterSinkProvider();
            server.TypeFilterLevel = TypeFilterLevel.Full;
            IDictionary properties = new Hashtable();
            properties["port"] = port;
            properties["name"] = "ZallavelFramework";
            ChannelServices.RegisterChannel(new HttpChannel(properties, new BinaryClientFormatterSinkProvider(), server), false);

            foreach (Assembly assembly in assemblies)
                foreach (Type type in assembly.GetTypes())
                    if (type.IsDefined(typeof(ZallavelBusinessObjectAttribute), false))
                        RemotingConfiguration.RegisterWellKnownServiceType(type, type.FullName + ".soap", WellKnownObjectMode.Singleton);
            RemotingConfiguration.RegisterWellKnownServiceType(typeof(FrameworkServer), "ZallavelFramework.soap", WellKnownObjectMode.Singleton);
            BusinessServer.HostAddress = string.Format("{0}:{1}", hostName, port);
        }
    }
}
