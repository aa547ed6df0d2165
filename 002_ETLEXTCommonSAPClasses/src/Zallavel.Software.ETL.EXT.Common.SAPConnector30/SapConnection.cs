/*
 * Wraps the project's R3Connection for SAP logon through a message server. A connection text is
 * parsed into a case-insensitive key/value dictionary, which SAPConnectionStringBuilderLoadBalance
 * rebuilds with the password decrypted and the group defaulted. Open then joins the dictionary
 * back into a space-separated logon line. SapSession and SapCommand share one SapConnection and
 * reach the R3Connection only through its Connection property, which throws until Open has run, so
 * Open must come before StartSession, ExecuteDataSet and GetParamsFunction. Dispose closes the
 * connection and clears the field, so the same parameters can be opened again.
 */
using System;
using System.Collections.Generic;
using System.Data;
using Zallavel.Software.ETL.EXT.Common.SAPClasses;

namespace Zallavel.Software.ETL.EXT.Common.SAPConnector30
{
    /// <summary>
    /// Conexão SAP com balanceamento de carga (servidor de mensagens MSHOST, sistema R3NAME, grupo GROUP),
    /// feita sobre a R3Connection do projeto (librfc32).
    /// </summary>
    public class SapConnection : IDisposable
    {
        private readonly Dictionary<string, string> _parameters;
        private R3Connection _connection;

        /// <summary>
        /// The text passes through the load-balance builder first, so the dictionary holds only its
        /// seven keys, with LANG chosen, PASSWD decrypted and GROUP resolved; a SYSNR in the input
        /// is dropped at that step.
        /// </summary>
        public SapConnection(string connectionString)
            : this(GeraDicSapConfigParameters(new SAPConnectionStringBuilderLoadBalance(connectionString).ConnectionString))
        {
        }

        public SapConnection(Dictionary<string, string> configParameters)
        {
            // The caller's dictionary is kept by reference, so changes made to it later show up in
            // the next Open.
            _parameters = configParameters;
        }

        /// <summary>
        /// Parâmetros de logon (USER, PASSWD, LANG, CLIENT, MSHOST, R3NAME, GROUP...) de um texto "CHAVE=valor ...".
        /// </summary>
        public static Dictionary<string, string> GeraDicSapConfigParameters(string connectionString)
        {
            // Keys match regardless of case, so "user=" and "USER=" land on the same entry, and a
            // repeated key keeps its last value.
            Dictionary<string, string> parameters = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (string token in connectionString.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
            {
                // Tokens without '=' or starting with it, such as the leading LOADBALANCE word,
                // are skipped. Only the first '=' splits, so "PASSWD=a=b" gives key PASSWD and
                // value "a=b". Because tokens are split on spaces, a value cannot contain a space.
                int igual = token.IndexOf('=');
                if (igual > 0)
                    parameters[token.Substring(0, igual)] = token.Substring(igual + 1);
            }
            return parameters;
        }

        public static bool CallSAPConnectorDll()
        {
            return R3Connection.CallLibRFCConnectorDll();
        }

        internal R3Connection Connection
        {
            get
            {
                // Every use by SapSession and SapCommand passes through here, so before Open or
                // after Dispose they fail with this message instead of a null reference.
                if (_connection == null)
                    throw new InvalidOperationException("Conexão SAP não aberta.");
                return _connection;
            }
        }

        public void Open(string taskId)
        {
            List<string> logon = new List<string>();
            foreach (KeyValuePair<string, string> p in _parameters)
                logon.Add(p.Key.ToUpper() + "=" + p.Value);
            _connection = new R3Connection(string.Join(" ", logon.ToArray()), 5, taskId);
            _connection.Open();
        }

        public void Dispose()
        {
            if (_connection != null)
            {
                // Close runs before Dispose, and the field is cleared so that a second Dispose
                // does nothing and Connection throws again.
                _connection.Close();
                _connection.Dispose();
                _connection = null;
            }
        }
    }

    /// <summary>
    /// Contexto de chamadas na mesma conexão (as chamadas da sessão usam a conexão aberta).
    /// </summary>
    public class SapSession
    {
        private readonly SapConnection _connection;

        public SapSession(SapConnection connection)
        {
            _connection = connection;
        }

        public void StartSession()
        {
            // This only pings the connection that is already open; it opens nothing itself.
            if (!_connection.Connection.Ping())
                throw new Zallavel.Software.ETL.EXT.Common.Extracao.ERPException("Sessão SAP sem conexão ativa.");
        }

        public void EndSession()
        {
        }
    }

    /// <summary>
    /// Chamada de um módulo de função: parâmetros de entrada por nome, tabelas de retorno num DataSet.
    /// </summary>
    public class SapCommand
    {
        private readonly string _functionName;
        private readonly SapConnection _connection;
        /// <summary>
        /// Keys are export parameter names of the function; each value is assigned as given to that
        /// export's ParamValue.
        /// </summary>
        private readonly Dictionary<string, object> _parameters = new Dictionary<string, object>();

        public SapCommand(string functionName, SapConnection connection)
        {
            _functionName = functionName;
            _connection = connection;
        }

        public Dictionary<string, object> Parameters
        {
            get { return _parameters; }
        }

        public DataSet ExecuteDataSet()
        {
            // A new function object is created from the open connection on each call and disposed
            // once the DataSet has been built.
            using (RFCFunction function = _connection.Connection.CreateFunction(_functionName))
            {
                foreach (KeyValuePair<string, object> p in _parameters)
                    function.Exports[p.Key].ParamValue = p.Value;
                function.Execute();
                // The DataSet is named after the function and gets one converted table for each
                // table that function.Tables yields, in that order.
                DataSet result = new DataSet(_functionName);
                foreach (RFCTable table in function.Tables)
                    result.Tables.Add(table.ToADOTable());
                return result;
            }
        }

        /// <summary>
        /// Parâmetros de entrada da função, no formato de ETLDataUtils.GetConnectorFieldsTable().
        /// </summary>
        public DataTable GetParamsFunction()
        {
            // Each export becomes one row holding the fixed group text, the parameter name, false,
            // the type name and the length, in the column order of the table that
            // GetConnectorFieldsTable returns.
            DataTable fields = Zallavel.Software.ETL.EXT.Common.Extracao.ETLDataUtils.GetConnectorFieldsTable();
            using (RFCFunction function = _connection.Connection.CreateFunction(_functionName))
                foreach (RFCParameter p in function.Exports)
                    fields.Rows.Add(new object[] { "Parâmetros da função", p.Name, false, p.Type.ToString(), p.Length });
            return fields;
        }
    }

    /// <summary>
    /// Texto de conexão com balanceamento de carga: "LOADBALANCE MSHOST=h USER=u PASSWD=&lt;cifrada&gt; SYSNR=n CLIENT=n
    /// LANGUAGE=xx R3NAME=sid GROUP=grupo", devolvido no formato de logon da librfc com a senha decifrada.
    /// </summary>
    public class SAPConnectionStringBuilderLoadBalance
    {
        private readonly Dictionary<string, string> _parameters;

        public SAPConnectionStringBuilderLoadBalance(string connectionString)
        {
            _parameters = SapConnection.GeraDicSapConfigParameters(connectionString);
        }

        public string ConnectionString
        {
            get
            {
                string valor;
                // PASSWD is decrypted with Utils.Decrypt, and a missing PASSWD becomes empty.
                // LANGUAGE wins over LANG, and GROUP defaults to PUBLIC. Any other missing key
                // gives an empty value: with no R3NAME the text has "R3NAME=", which
                // GeraDicSapConfigParameters later stores as an empty string.
                return string.Format("USER={0} PASSWD={1} LANG={2} CLIENT={3} MSHOST={4} R3NAME={5} GROUP={6}",
                    Get("USER"), _parameters.TryGetValue("PASSWD", out valor) ? Zallavel.Software.Framework.BaseClasses.Utils.Decrypt(valor) : "",
                    _parameters.ContainsKey("LANGUAGE") ? Get("LANGUAGE") : Get("LANG"), Get("CLIENT"), Get("MSHOST"), Get("R3NAME"),
                    _parameters.ContainsKey("GROUP") ? Get("GROUP") : "PUBLIC");
            }
        }

        private string Get(string key)
        {
            string valor;
            return _parameters.TryGetValue(key, out valor) ? valor : string.Empty;
        }
    }
}
