/*
 * Holds server state behind .NET Remoting: FrameworkServer.Logon looks up the login in PWF_USER
 * and records a session in a static dictionary shared by every BusinessServer. A BusinessServer
 * instance then binds to that session with InitSession and uses its own ServerDataAccess, opened
 * on demand by ConnectToDatabase. Business objects register themselves through AddBusinessObject
 * and are looked up by id with GetBusinessObject. TraceServer writes timestamped lines to
 * System.Diagnostics.Trace.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration;
using System.Data;
using Zallavel.Software.Framework.BaseClasses;
using Zallavel.Software.Framework.BaseInterfaces;

namespace Zallavel.Software.Framework.Server.BaseClasses
{
    /// <summary>
    /// Servidor de negócio publicado pelo host do framework (.NET Remoting). Dá a sessão, o banco do framework e
    /// os objetos de negócio (BusinessObject) do componente.
    /// </summary>
    public class BusinessServer : Component
    {
        /// <summary>
        /// Static, so sessions created by one remoted instance can be found by every other
        /// instance; each access takes a lock on this dictionary.
        /// </summary>
        private static readonly Dictionary<string, ApplicationParams> _sessions = new Dictionary<string, ApplicationParams>();
        /// <summary>
        /// Per instance and opened only by ConnectToDatabase, unlike the per-call connections in
        /// GetRecords, ApplyChanges and Logon.
        /// </summary>
        private readonly ServerDataAccess _serverDataAccess = new ServerDataAccess();
        private readonly List<BusinessObject> _businessObjects = new List<BusinessObject>();
        private ApplicationParams _applicationParams;

        /// <summary>
        /// Endereço "host:porta" do host do framework (definido por ServerHost ao publicar, ou appSettings "FrameworkHost").
        /// </summary>
        public static string HostAddress { get; set; }

        #region Sessão
        /// <summary>
        /// Registra uma sessão (entrada no servidor; sem autenticação, ver FrameworkServer.Logon) e devolve o id.
        /// </summary>
        public static string CreateSession(string userId, string userLogin)
        {
            // Each call makes a new uppercase GUID, so two logons of the same user get two
            // separate sessions.
            ApplicationParams p = new ApplicationParams { SessionID = Utils.NewGuid(), UserID = userId, UserLogin = userLogin };
            lock (_sessions)
                _sessions[p.SessionID] = p;
            return p.SessionID;
        }

        public void InitSession(string sessionId)
        {
            lock (_sessions)
            {
                ApplicationParams p;
                // The null check comes first because Dictionary.TryGetValue throws
                // ArgumentNullException on a null key.
                if (sessionId == null || !_sessions.TryGetValue(sessionId, out p))
                    throw new BusinessException(string.Format("Sessão '{0}' inválida: entre no servidor antes.", sessionId));
                // The instance keeps the same ApplicationParams object held in the dictionary, so
                // changes to it are seen by every server bound to that session.
                _applicationParams = p;
            }
        }

        public ApplicationParams ApplicationParams
        {
            get { return _applicationParams; }
            set { _applicationParams = value; }
        }

        /// <summary>
        /// Null until InitSession or the ApplicationParams setter supplies a session.
        /// </summary>
        public string SessionID
        {
            get { return _applicationParams == null ? null : _applicationParams.SessionID; }
        }
        #endregion

        public string FrameworkHost
        {
            // Priority: the static HostAddress, then appSettings "FrameworkHost", then
            // "localhost:8085".
            get { return HostAddress ?? ConfigurationManager.AppSettings["FrameworkHost"] ?? "localhost:8085"; }
        }

        #region Banco do Framework
        public ServerDataAccess ServerDataAccess
        {
            get { return _serverDataAccess; }
        }

        public void ConnectToDatabase()
        {
            // A connection that is already open is left as is, so repeated calls do not reopen it.
            if (!_serverDataAccess.Connected)
                DataUtils.OpenDatabaseConnection(DataUtils.LoadDatabaseConfiguration(EnvironmentInformation.FrameworkConnection), _serverDataAccess);
        }

        public void CloseDatabaseConnection()
        {
            _serverDataAccess.CloseConnection();
        }
        #endregion

        #region Servidores e Objetos de Negócio
        public object CallServer(string serviceUri)
        {
            return Zallavel.Software.Framework.BaseClasses.Activator.GetObject(typeof(BusinessServer), Utils.GetServiceAddress(FrameworkHost, serviceUri));
        }

        internal void AddBusinessObject(BusinessObject businessObject)
        {
            // The Contains check keeps an object listed once, even when its BusinessServer
            // property is set more than once.
            if (!_businessObjects.Contains(businessObject))
                _businessObjects.Add(businessObject);
        }

        public object GetBusinessObject(string businessObjectId)
        {
            // The match ignores case, the first registered match wins, and an unknown id throws
            // instead of returning null.
            foreach (BusinessObject bo in _businessObjects)
                if (string.Equals(bo.BusinessObjectId, businessObjectId, StringComparison.OrdinalIgnoreCase))
                    return bo;
            throw new BusinessException(string.Format("Objeto de negócio '{0}' não encontrado.", businessObjectId));
        }

        public override object InitializeLifetimeService()
        {
            return null;
        }
        #endregion
    }

    /// <summary>
    /// Serviço do framework ("ZallavelFramework.soap").
    /// </summary>
    public class FrameworkServer : MarshalByRefObject, IFrameworkServer
    {
        /// <summary>
        /// Stand-in da entrada no servidor: não há senha; o usuário deve existir em PWF_USER.
        /// </summary>
        public string Logon(string userLogin)
        {
            ServerDataAccess sda = DataUtils.OpenFrameworkDatabase();
            try
            {
                ParameterList p = new ParameterList();
                p.AddParameter("USR_LOGIN", Operator.Equal, userLogin);
                // The login filter is passed as a ParameterList to Select and not written into the
                // SQL text.
                DataTable usuario = sda.Select("PWF_USER", "SELECT USR_ID FROM PWF_USER", p);
                // A missing user throws; when several rows match, only the first is used.
                if (usuario == null || usuario.Rows.Count == 0)
                    throw new BusinessException(string.Format("Usuário '{0}' não cadastrado.", userLogin));
                // The cast needs USR_ID to be a string column; a DBNull value would throw
                // InvalidCastException.
                return BusinessServer.CreateSession((string)usuario.Rows[0]["USR_ID"], userLogin);
            }
            finally
            {
                sda.CloseConnection();
            }
        }

        public override object InitializeLifetimeService()
        {
            return null;
        }
    }

    /// <summary>
    /// Trace do servidor.
    /// </summary>
    public static class TraceServer
    {
        public static void Trace(ApplicationParams applicationParams, Utils.TraceLevels level, string source, string message, string detail)
        {
            // Produces time, level, source, the login in parentheses (empty when applicationParams
            // is null), the message, then the detail on the next line.
            System.Diagnostics.Trace.WriteLine(string.Format("{0} [{1}] {2} ({3}): {4}{5}{6}", DateTime.Now, level, source,
                applicationParams == null ? "" : applicationParams.UserLogin, message, Environment.NewLine, detail));
        }
    }
}
