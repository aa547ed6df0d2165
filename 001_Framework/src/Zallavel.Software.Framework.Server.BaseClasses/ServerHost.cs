/*
 * Publishes business-object types and the framework service as singleton .NET Remoting endpoints
 * on one HTTP channel that uses binary formatting. The client side of the same channel is wrapped
 * so that each synchronous response is fully read into memory. Publish registers the channel
 * first, then the marked types, then the framework service, and finally records the host address
 * on BusinessServer. On outgoing calls the binary formatter sink passes each message to
 * ResponseBufferSink, which forwards it to the HTTP transport.
 */
using System;
using System.Collections;
using System.IO;
using System.Reflection;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Http;
using System.Runtime.Remoting.Messaging;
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
        /// <summary>
        /// Call this once per process: a second call would register another channel named
        /// "ZallavelFramework", and ChannelServices rejects a duplicate name.
        /// </summary>
        public static void Publish(string hostName, int port, params Assembly[] assemblies)
        {
            // Allows up to 100 concurrent outbound HTTP connections per endpoint, so parallel
            // remoting calls are not queued behind the much lower default.
            System.Net.ServicePointManager.DefaultConnectionLimit = 100;
            BinaryServerFormatterSinkProvider server = new BinaryServerFormatterSinkProvider();
            // With Low, the server-side binary formatter deserializes only basic remoting types;
            // arguments that need full deserialization are rejected.
            server.TypeFilterLevel = TypeFilterLevel.Low;
            IDictionary properties = new Hashtable();
            // The port is the one this host listens on, and the same value goes into HostAddress
            // at the end.
            properties["port"] = port;
            properties["name"] = "ZallavelFramework";
            // The client chain runs formatter, then ResponseBufferSink, then transport, so
            // buffering happens below serialization; the false argument turns off channel
            // security.
            ChannelServices.RegisterChannel(new HttpChannel(properties, new BinaryClientFormatterSinkProvider { Next = new ResponseBufferSinkProvider() }, server), false);

            // Only types marked directly with the attribute qualify, because inherit is false.
            // Each type gets a URI from its full name, for example Acme.Pedido becomes
            // "Acme.Pedido.soap".
            foreach (Assembly assembly in assemblies)
                foreach (Type type in assembly.GetTypes())
                    if (type.IsDefined(typeof(ZallavelBusinessObjectAttribute), false))
                        RemotingConfiguration.RegisterWellKnownServiceType(type, type.FullName + ".soap", WellKnownObjectMode.Singleton);
            RemotingConfiguration.RegisterWellKnownServiceType(typeof(FrameworkServer), "ZallavelFramework.soap", WellKnownObjectMode.Singleton);
            // Set only after every type is registered, in the form "host:port", for example
            // "app:9000".
            BusinessServer.HostAddress = string.Format("{0}:{1}", hostName, port);
        }
    }

    /// <summary>
    /// Lê toda a resposta HTTP antes de entregá-la ao formatador binário e fecha o fluxo original: o Remoting do
    /// Mono não o fecha e cada chamada prenderia uma conexão até esgotá-las.
    /// </summary>
    public class ResponseBufferSinkProvider : IClientChannelSinkProvider
    {
        /// <summary>
        /// Must be assigned before the channel calls CreateSink, otherwise CreateSink fails
        /// dereferencing null.
        /// </summary>
        public IClientChannelSinkProvider Next { get; set; }

        public IClientChannelSink CreateSink(IChannelSender channel, string url, object remoteChannelData)
        {
            return new ResponseBufferSink(Next.CreateSink(channel, url, remoteChannelData));
        }
    }

    /// <summary>
    /// Sits between the binary formatter sink and the transport sink, changing only the synchronous
    /// response stream.
    /// </summary>
    internal class ResponseBufferSink : IClientChannelSink
    {
        private readonly IClientChannelSink _next;

        internal ResponseBufferSink(IClientChannelSink next)
        {
            _next = next;
        }

        public IClientChannelSink NextChannelSink { get { return _next; } }

        public IDictionary Properties { get { return _next.Properties; } }

        /// <summary>
        /// Forwards the call, then copies the whole response into memory and closes the transport
        /// stream. Rewinding to position 0 is needed because the formatter would otherwise start
        /// reading at the end and find no data.
        /// </summary>
        public void ProcessMessage(IMessage msg, ITransportHeaders requestHeaders, Stream requestStream, out ITransportHeaders responseHeaders, out Stream responseStream)
        {
            _next.ProcessMessage(msg, requestHeaders, requestStream, out responseHeaders, out responseStream);
            MemoryStream buffer = new MemoryStream();
            responseStream.CopyTo(buffer);
            responseStream.Close();
            buffer.Position = 0;
            responseStream = buffer;
        }

        /// <summary>
        /// Asynchronous requests go through unchanged, so buffering applies only to synchronous
        /// calls.
        /// </summary>
        public void AsyncProcessRequest(IClientChannelSinkStack sinkStack, IMessage msg, ITransportHeaders headers, Stream stream)
        {
            _next.AsyncProcessRequest(sinkStack, msg, headers, stream);
        }

        /// <summary>
        /// Responses on the asynchronous path are handed up the stack without buffering.
        /// </summary>
        public void AsyncProcessResponse(IClientResponseChannelSinkStack sinkStack, object state, ITransportHeaders headers, Stream stream)
        {
            sinkStack.AsyncProcessResponse(headers, stream);
        }

        public Stream GetRequestStream(IMessage msg, ITransportHeaders headers)
        {
            return _next.GetRequestStream(msg, headers);
        }
    }
}
