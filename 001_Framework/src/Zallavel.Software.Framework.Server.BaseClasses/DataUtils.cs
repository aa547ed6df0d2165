/*
 * Reads database settings from XML connection files, turns them into provider-specific connection
 * strings and opens ServerDataAccess connections with them. It also builds parameterized filter
 * conditions from a ParameterList and splices them into existing SQL text. A file name is resolved
 * against the connections directory from Utils, read tag by tag into ConnectionInfo, and formatted
 * by GetConnectionString according to DatabaseType. ParametersListToSQL numbers its markers in the
 * same order that ServerDataAccess.AddParameter binds values, and both use the shared Values and
 * Marker helpers, so both must skip brackets and null values and expand In collections the same
 * way. AddWhereClause then places the condition before any top-level GROUP, HAVING, ORDER or
 * UNION.
 */
using System;
using System.Collections;
using System.Configuration;
using System.IO;
using System.Text;
using System.Xml;
using Zallavel.Software.Framework.BaseClasses;

namespace Zallavel.Software.Framework.Server.BaseClasses
{
    /// <summary>
    /// Tipos de banco de dados (mesmos nomes e valores de ETLDatabaseType).
    /// </summary>
    public enum DatabaseType
    {
        /// <summary>
        /// Connection files may give dbType as a name in any letter case or as its number, because
        /// it is read with Enum.Parse ignoring case. A number outside these four, such as 5, falls
        /// into the MySQL default branch of GetConnectionString, Marker and ServerDataAccess.
        /// </summary>
        Mssql = 0,
        Oracle = 1,
        MySql = 2,
        ODBC = 3
    }

    /// <summary>
    /// Erro do acesso a dados do framework.
    /// </summary>
    [Serializable]
    public class FrameworkDataBaseException : Exception
    {
        public FrameworkDataBaseException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        protected FrameworkDataBaseException(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context)
            : base(info, context)
        {
        }
    }

    /// <summary>
    /// Dados de um arquivo de conexão (XML com as tags dbType, server, port, database, user, password, options).
    /// </summary>
    [Serializable]
    public class ConnectionInfo
    {
        public DatabaseType DatabaseType { get; internal set; }
        public string Server { get; internal set; }
        public string Port { get; internal set; }
        public string DatabaseName { get; internal set; }
        public string Username { get; internal set; }
        public string Password { get; internal set; }
        public string Options { get; internal set; }
    }

    /// <summary>
    /// Configuração do ambiente do servidor (appSettings).
    /// </summary>
    public static class EnvironmentInformation
    {
        public static string FrameworkConnection
        {
            // Name of the framework's connection file. FindConnectionFile resolves it, so the
            // value may leave out the .xml extension. Without the setting, a fixed default name is
            // used.
            get { return ConfigurationManager.AppSettings["FrameworkConnection"] ?? "zallavel"; }
        }

        /// <summary>
        /// Minutos em que uma tarefa terminada continua na memória do agendador.
        /// </summary>
        public static int RemoveJobFromMemoryMinutes
        {
            get { return Convert.ToInt32(ConfigurationManager.AppSettings["RemoveJobFromMemoryMinutes"] ?? "60"); }
        }
    }

    public static class DataUtils
    {
        #region Arquivos de Conexão

        public static ConnectionInfo LoadDatabaseConfiguration(string connectionFile)
        {
            string arquivo = FindConnectionFile(connectionFile);
            if (arquivo == null)
                throw new FileNotFoundException(string.Format("Arquivo de conexão '{0}' não encontrado em '{1}'.", connectionFile, Utils.GetConnectionsDirectory()));

            XmlDocument xml = new XmlDocument();
            xml.Load(arquivo);
            ConnectionInfo info = new ConnectionInfo();
            // Enum.Parse throws ArgumentException on an empty or unknown dbType, so this is the
            // one tag the file must contain; missing other tags just become empty strings. For
            // example, "mssql" and "0" both give Mssql.
            info.DatabaseType = (DatabaseType)Enum.Parse(typeof(DatabaseType), Tag(xml, "dbType"), true);
            info.Server = Tag(xml, "server");
            info.Port = Tag(xml, "port");
            info.DatabaseName = Tag(xml, "database");
            info.Username = Tag(xml, "user");
            info.Password = Tag(xml, "password");
            info.Options = Tag(xml, "options");
            return info;
        }

        /// <summary>
        /// Walks every element at any depth, ignoring namespace prefixes, and returns the trimmed
        /// text of the first one whose local name matches case-insensitively. With duplicated tags
        /// the first wins, and InnerText also collects the text of child elements.
        /// </summary>
        private static string Tag(XmlDocument xml, string nome)
        {
            foreach (XmlNode node in xml.GetElementsByTagName("*"))
                if (string.Equals(node.LocalName, nome, StringComparison.OrdinalIgnoreCase))
                    return node.InnerText.Trim();
            return string.Empty;
        }

        /// <summary>
        /// An existing absolute path is used as is. Anything else is matched by file name,
        /// case-insensitively and with or without an added .xml, against the top level of the
        /// connections directory only. No match, or no directory, gives null.
        /// </summary>
        private static string FindConnectionFile(string connectionFile)
        {
            if (Path.IsPathRooted(connectionFile) && File.Exists(connectionFile))
                return connectionFile;
            string pasta = Utils.GetConnectionsDirectory();
            if (!Directory.Exists(pasta))
                return null;
            foreach (string arquivo in Directory.GetFiles(pasta))
            {
                string nome = Path.GetFileName(arquivo);
                if (string.Equals(nome, connectionFile, StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(nome, connectionFile + ".xml", StringComparison.OrdinalIgnoreCase))
                    return arquivo;
            }
            return null;
        }

        /// <summary>
        /// SQL Server puts the port after a comma (Server srv, Port 1433 gives Data
        /// Source=srv,1433). Oracle uses Server as the data source and ignores Port and
        /// DatabaseName. ODBC uses Server as the DSN name. MySQL defaults Port to 3306.
        /// </summary>
        public static string GetConnectionString(ConnectionInfo info)
        {
            string cs;
            switch (info.DatabaseType)
            {
                case DatabaseType.Mssql:
                    cs = string.Format("Data Source={0}{1};Initial Catalog={2};User ID={3};Password={4};", info.Server,
                        string.IsNullOrEmpty(info.Port) ? "" : "," + info.Port, info.DatabaseName, info.Username, info.Password);
                    break;
                case DatabaseType.Oracle:
                    cs = string.Format("Data Source={0};User ID={1};Password={2};", info.Server, info.Username, info.Password);
                    break;
                case DatabaseType.ODBC:
                    cs = string.Format("DSN={0};UID={1};PWD={2};", info.Server, info.Username, info.Password);
                    break;
                default:
                    cs = string.Format("Server={0};Port={1};Database={2};User ID={3};Password={4};", info.Server,
                        string.IsNullOrEmpty(info.Port) ? "3306" : info.Port, info.DatabaseName, info.Username, info.Password);
                    break;
            }
            // Options is appended verbatim after the last semicolon, so it has to be in key=value;
            // form. For example, "Pooling=false;" makes the string end in
            // ...Password=p;Pooling=false;.
            return cs + info.Options;
        }

        /// <summary>
        /// Nova conexão aberta com o banco do framework (EnvironmentInformation.FrameworkConnection).
        /// </summary>
        internal static ServerDataAccess OpenFrameworkDatabase()
        {
            // Each call returns a new, opened ServerDataAccess that the caller owns and must
            // close.
            ServerDataAccess sda = new ServerDataAccess();
            OpenDatabaseConnection(LoadDatabaseConfiguration(EnvironmentInformation.FrameworkConnection), sda);
            return sda;
        }

        public static void OpenDatabaseConnection(ConnectionInfo info, ServerDataAccess dataAccess)
        {
            OpenDatabaseConnection(info.DatabaseType, GetConnectionString(info), dataAccess);
        }

        public static void OpenDatabaseConnection(DatabaseType databaseType, string connectionString, ServerDataAccess dataAccess)
        {
            // Closing first lets an object already in use be pointed at another database. Each
            // setter below disposes the old connection object, and OpenConnection then creates a
            // fresh one from the new type and string.
            dataAccess.CloseConnection();
            dataAccess.DatabaseType = databaseType;
            dataAccess.ConnectionString = connectionString;
            dataAccess.OpenConnection();
        }

        #endregion

        #region Cláusula WHERE

        /// <summary>
        /// Condição (sem WHERE) com um marcador por valor: p0, p1... na ordem dos parâmetros.
        /// </summary>
        public static string ParametersListToSQL(DatabaseType databaseType, ParameterList list, bool inlineValues)
        {
            // Example with SQL Server markers: A Equal 5 (And), B In [1, 2] (Or), C Equal null
            // gives "A = @p0 AND B IN (@p1, @p2) OR C IS NULL". The connector after an item comes
            // from that item's own Condition. A null list gives an empty string.
            StringBuilder sql = new StringBuilder();
            int indice = 0;
            for (int i = 0; list != null && i < list.Count; i++)
            {
                ParameterInfo p = list[i];
                // Brackets and null values produce SQL without markers. Any operator other than
                // Different on null or DBNull becomes IS NULL (X GreaterThan null gives "X IS
                // NULL"), which matches AddParameter binding nothing for these items.
                if (p.Operation == Operator.OpenBrackets)
                    sql.Append("(");
                else if (p.Operation == Operator.CloseBrackets)
                    sql.Append(")");
                else if (p.Value == null || p.Value is DBNull)
                    sql.Append(p.Name).Append(p.Operation == Operator.Different ? " IS NOT NULL" : " IS NULL");
                else if (p.Operation == Operator.In)
                {
                    StringBuilder lista = new StringBuilder();
                    foreach (object valor in Values(p.Value))
                        lista.Append(lista.Length > 0 ? ", " : "").Append(Marker(databaseType, indice++));
                    sql.Append(p.Name).Append(" IN (").Append(lista.Length > 0 ? lista.ToString() : "NULL").Append(")");
                }
                else
                    sql.Append(p.Name).Append(" ").Append(OperatorText(p.Operation)).Append(" ").Append(Marker(databaseType, indice++));

                // No connector follows an opening bracket or precedes a closing one. Open, A=1
                // And, B=2 Or, Close And, C=3 traces to "( A = @p0 AND B = @p1 ) AND C = @p2"; the
                // Or on B is dropped because Close follows it.
                if (i < list.Count - 1 && p.Operation != Operator.OpenBrackets && list[i + 1].Operation != Operator.CloseBrackets)
                    sql.Append(p.Condition == Condition.Or ? " OR " : " AND ");
                else
                    sql.Append(" ");
            }
            return sql.ToString().Trim();
        }

        /// <summary>
        /// Strings and byte arrays are enumerable but count as one value, so text or binary data is
        /// not split into characters or bytes. Any other collection gives one marker and one bound
        /// parameter per element.
        /// </summary>
        internal static IEnumerable Values(object value)
        {
            if (value is IEnumerable && !(value is string) && !(value is byte[]))
                return (IEnumerable)value;
            return new object[] { value };
        }

        internal static string Marker(DatabaseType databaseType, int indice)
        {
            switch (databaseType)
            {
                case DatabaseType.Oracle: return ":p" + indice;
                case DatabaseType.ODBC: return "?";
                default: return "@p" + indice;
            }
        }

        private static string OperatorText(Operator op)
        {
            switch (op)
            {
                case Operator.Different: return "<>";
                case Operator.GreaterThan: return ">";
                case Operator.GreaterThanEqual: return ">=";
                case Operator.LowerThan: return "<";
                case Operator.LowerThanEqual: return "<=";
                case Operator.Like: return "LIKE";
                default: return "=";
            }
        }

        /// <summary>
        /// Junta a condição ao SQL: WHERE (ou AND, se já houver WHERE), antes de GROUP BY/HAVING/ORDER BY/UNION.
        /// </summary>
        public static void AddWhereClause(ref string sqlText, string condition)
        {
            // Example: "SELECT * FROM T WHERE A=1 OR B=2 ORDER BY X;" with condition "C = @p0"
            // becomes "SELECT * FROM T WHERE (A=1 OR B=2) AND (C = @p0) ORDER BY X". Without a
            // WHERE, " WHERE C = @p0" goes in the same place. A blank condition leaves sqlText
            // untouched, semicolon included.
            if (string.IsNullOrEmpty(condition) || condition.Trim().Length == 0)
                return;
            string sql = sqlText.TrimEnd().TrimEnd(';').TrimEnd();
            int fim = sql.Length;
            int onde = 0; // posição logo após o WHERE existente (0: não há)
            int nivel = 0;
            bool aspas = false;
            // Looks for keywords outside quotes and parentheses. Each apostrophe flips the quote
            // state, so a doubled '' stays balanced, and nivel skips subqueries. Once fim is set
            // by the first GROUP, HAVING, ORDER or UNION, later keywords are ignored, so a WHERE
            // in a later UNION branch is not the one extended.
            for (int i = 0; i < sql.Length; i++)
            {
                char c = sql[i];
                if (c == '\'') aspas = !aspas;
                if (aspas) continue;
                if (c == '(') nivel++;
                else if (c == ')') nivel--;
                else if (nivel == 0 && (i == 0 || !char.IsLetterOrDigit(sql[i - 1]) && sql[i - 1] != '_'))
                {
                    if (fim == sql.Length && Keyword(sql, i, "WHERE")) onde = i + 5;
                    else if (fim == sql.Length && (Keyword(sql, i, "GROUP") || Keyword(sql, i, "HAVING") || Keyword(sql, i, "ORDER") || Keyword(sql, i, "UNION")))
                        fim = i;
                }
            }
            string inserir = onde > 0 ? string.Format(" AND ({0}) ", condition) : string.Format(" WHERE {0} ", condition);
            string antes = sql.Substring(0, fim).TrimEnd();
            if (onde > 0) // a condição existente entre parênteses: um OR nela não escapa do novo filtro
                antes = antes.Substring(0, onde) + " (" + antes.Substring(onde).Trim() + ")";
            sqlText = (antes + inserir + sql.Substring(fim)).TrimEnd();
        }

        /// <summary>
        /// Case-insensitive match of the word at i. The word must end at the end of the text or
        /// before a character that cannot belong to an identifier, so ORDERS or WHERE_X do not
        /// match. The caller checks the boundary before i.
        /// </summary>
        private static bool Keyword(string sql, int i, string palavra)
        {
            return string.Compare(sql, i, palavra, 0, palavra.Length, StringComparison.OrdinalIgnoreCase) == 0 &&
                (i + palavra.Length == sql.Length || !char.IsLetterOrDigit(sql[i + palavra.Length]) && sql[i + palavra.Length] != '_');
        }

        #endregion
    }
}
