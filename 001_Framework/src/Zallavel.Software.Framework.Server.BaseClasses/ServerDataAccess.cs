/*
 * Wraps one ADO.NET connection to SQL Server, Oracle, ODBC or MySQL, chosen by DatabaseType, and
 * runs queries, commands and row saves on it. Most operations go through Run, which clears
 * DataBaseException, opens the connection if needed, runs the work under an instance lock, and
 * turns any exception into DataBaseException plus a default result such as null, -1, 0 or false.
 * For a ParameterList, Command asks DataUtils for the filter and WHERE placement, then
 * AddParameter binds values in marker order. Saves build one INSERT, UPDATE or DELETE per changed
 * DataRow through RowCommand and report failures as rows of a TableError table.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Data;
using System.Data.Common;
using System.Data.Odbc;
using System.Data.OracleClient;
using System.Data.SqlClient;
using System.Text;
using MySqlConnector;
using Zallavel.Software.Framework.BaseClasses;

namespace Zallavel.Software.Framework.Server.BaseClasses
{
    /// <summary>
    /// Acesso a dados do framework. Os erros de banco não são lançados: ficam em DataBaseException (limpo a cada
    /// chamada) e o método devolve o valor padrão. Uma conexão fechada é aberta pela própria operação; cada comando
    /// é gravado ao executar (auto-commit), por isso Commit e Rollback nada têm a fazer.
    /// </summary>
    public class ServerDataAccess
    {
        #region Atributos
        /// <summary>
        /// Created lazily by the Connection getter, not opened there. Disposed and cleared whenever
        /// the type or connection string changes.
        /// </summary>
        private DbConnection _connection;
        private string _connectionString;
        private DatabaseType _databaseType = DatabaseType.MySql;
        /// <summary>
        /// Error of the last operation. Run, AddParameter, Commit and Rollback reset it, so callers
        /// must read it right after the call they want to check.
        /// </summary>
        private Exception _dataBaseException;
        /// <summary>
        /// Lets only one Run body use the connection at a time on this instance.
        /// </summary>
        private readonly object _lock = new object();
        #endregion

        #region Propriedades
        public string ConnectionString
        {
            get { return _connectionString; }
            // Disposes the current connection even if it is open; the next access builds a new one
            // from the current type and string.
            set { _connectionString = value; ResetConnection(); }
        }

        public DatabaseType DatabaseType
        {
            get { return _databaseType; }
            set { _databaseType = value; ResetConnection(); }
        }

        /// <summary>
        /// Null while no connection string is set, which makes OpenConnection throw.
        /// </summary>
        public DbConnection Connection
        {
            get
            {
                if (_connection == null && !string.IsNullOrEmpty(_connectionString))
                    _connection = CreateConnection();
                return _connection;
            }
        }

        public bool Connected
        {
            get { return _connection != null && _connection.State == ConnectionState.Open; }
        }

        public Exception DataBaseException
        {
            get { return _dataBaseException; }
        }
        #endregion

        #region Conexão
        private void ResetConnection()
        {
            if (_connection != null)
            {
                _connection.Dispose();
                _connection = null;
            }
        }

        private DbConnection CreateConnection()
        {
            switch (_databaseType)
            {
                case DatabaseType.Mssql: return new SqlConnection(_connectionString);
                case DatabaseType.Oracle: return new OracleConnection(_connectionString);
                case DatabaseType.ODBC: return new OdbcConnection(_connectionString);
                default: return new MySqlConnection(_connectionString);
            }
        }

        private DbDataAdapter CreateAdapter(DbCommand command)
        {
            switch (_databaseType)
            {
                case DatabaseType.Mssql: return new SqlDataAdapter((SqlCommand)command);
                case DatabaseType.Oracle: return new OracleDataAdapter((OracleCommand)command);
                case DatabaseType.ODBC: return new OdbcDataAdapter((OdbcCommand)command);
                default: return new MySqlDataAdapter((MySqlCommand)command);
            }
        }

        /// <summary>
        /// Unlike the other operations, this throws directly when the connection is not configured.
        /// A connection in any state other than Open, such as Broken, is closed and then opened
        /// again.
        /// </summary>
        public void OpenConnection()
        {
            if (Connection == null)
                throw new FrameworkDataBaseException("Conexão não configurada: informe DatabaseType e ConnectionString.", null);
            if (!Connected)
            {
                if (_connection.State != ConnectionState.Closed)
                    _connection.Close();
                _connection.Open();
            }
        }

        public void CloseConnection()
        {
            if (_connection != null && _connection.State != ConnectionState.Closed)
                _connection.Close();
        }

        public void Commit()
        {
            _dataBaseException = null;
        }

        public void Rollback()
        {
            _dataBaseException = null;
        }

        public string GetDatabaseParamChar()
        {
            switch (_databaseType)
            {
                case DatabaseType.Oracle: return ":";
                case DatabaseType.ODBC: return "?";
                default: return "@";
            }
        }

        /// <summary>
        /// Executa a operação com a conexão aberta; um erro fica em DataBaseException e devolve o valor padrão.
        /// </summary>
        private T Run<T>(Func<T> operacao, T padrao)
        {
            // Opening happens inside the try, so a failed connection is recorded like any other
            // error. The lock covers opening and the whole operation.
            lock (_lock)
            {
                _dataBaseException = null;
                try
                {
                    OpenConnection();
                    return operacao();
                }
                catch (Exception ex)
                {
                    _dataBaseException = ex;
                    return padrao;
                }
            }
        }
        #endregion

        #region Comandos
        /// <summary>
        /// The caller owns the returned command. It is null on failure, with DataBaseException set.
        /// </summary>
        public DbCommand CreateCommand(string sqlText)
        {
            return Run(() =>
            {
                DbCommand command = _connection.CreateCommand();
                command.CommandText = sqlText;
                command.CommandType = CommandType.Text;
                return command;
            }, null);
        }

        public DbCommand AddParameter(DbCommand command, ParameterList param)
        {
            _dataBaseException = null;
            try
            {
                int indice = 0;
                foreach (ParameterInfo p in param)
                {
                    if (p.Operation == Operator.OpenBrackets || p.Operation == Operator.CloseBrackets || p.Value == null || p.Value is DBNull)
                        continue;
                    foreach (object valor in DataUtils.Values(p.Value))
                        Bind(command, indice++, valor is char ? valor.ToString() : valor);
                }
            }
            catch (Exception ex)
            {
                _dataBaseException = ex;
            }
            return command;
        }

        /// <summary>
        /// Acrescenta ao comando o parâmetro de número indice e devolve o seu marcador no SQL.
        /// </summary>
        private string Bind(DbCommand command, int indice, object valor)
        {
            // The parameter is named after its marker. For ODBC's "?" the name becomes "p" plus
            // the index, such as p3, because ODBC binds by position and the name only needs to be
            // distinct.
            string marcador = DataUtils.Marker(_databaseType, indice);
            DbParameter parametro = command.CreateParameter();
            parametro.ParameterName = marcador.Replace("?", "p" + indice);
            parametro.Value = valor ?? DBNull.Value;
            command.Parameters.Add(parametro);
            return marcador;
        }

        /// <summary>
        /// Assumes the connection is already open, as Run ensures. The filter is written into the
        /// SQL before binding so marker numbers and parameters agree. A binding error recorded by
        /// AddParameter is thrown here so the surrounding Run records it and returns its default.
        /// </summary>
        private DbCommand Command(string sqlText, ParameterList param)
        {
            if (param != null)
                DataUtils.AddWhereClause(ref sqlText, DataUtils.ParametersListToSQL(_databaseType, param, false));
            DbCommand command = _connection.CreateCommand();
            command.CommandText = sqlText;
            if (param != null)
                AddParameter(command, param);
            if (_dataBaseException != null)
                throw _dataBaseException;
            return command;
        }

        public int ExecuteNonQuery(string sqlText, ParameterList paramList)
        {
            return Execute(sqlText, paramList);
        }

        public int Execute(string sqlText)
        {
            return Execute(sqlText, null);
        }

        public int Execute(string sqlText, ParameterList param)
        {
            // Returns -1 on failure. Some providers also return -1 for statements that change no
            // rows, so DataBaseException is the only reliable failure signal.
            return Run(() => { using (DbCommand c = Command(sqlText, param)) return c.ExecuteNonQuery(); }, -1);
        }

        public object ExecuteScalar(string sqlText)
        {
            return ExecuteScalar(sqlText, null);
        }

        public object ExecuteScalar(string sqlText, ParameterList param)
        {
            // Null means failure or no rows. DBNull means the first column of the first row was
            // NULL.
            return Run(() => { using (DbCommand c = Command(sqlText, param)) return c.ExecuteScalar(); }, null);
        }

        public DbDataReader ExecuteReader(string sqlText)
        {
            return ExecuteReader(sqlText, null);
        }

        public DbDataReader ExecuteReader(string sqlText, ParameterList param)
        {
            // Neither the command nor the reader is disposed here; the caller must close the
            // reader.
            return Run(() => Command(sqlText, param).ExecuteReader(), null);
        }
        #endregion

        #region Consultas
        public DataTable Select(string tableName, string sqlText)
        {
            return Select(tableName, sqlText, (ParameterList)null);
        }

        public DataTable Select(string tableName, string sqlText, ParameterList param)
        {
            return Run(() => Fill(tableName, Command(sqlText, param), null), null);
        }

        public DataTable Select(string tableName, string sqlText, StringCollection strColumn)
        {
            return Run(() => Fill(tableName, Command(sqlText, null), strColumn), null);
        }

        public DataTable Select(string tableName, string sqlText, ParameterList param, OrderFieldsList orderFields)
        {
            // ORDER BY is appended first; AddWhereClause then puts the filter ahead of it. "SELECT
            // * FROM T" with fields A, B becomes "SELECT * FROM T WHERE X = @p0 ORDER BY A, B".
            if (orderFields != null && orderFields.Count > 0)
                sqlText += " ORDER BY " + string.Join(", ", orderFields.ToArray());
            return Select(tableName, sqlText, param);
        }

        public DataTable Select(string tableName, string sqlText, string sqlTextWithParameters, StringCollection keyFieldList, ParameterList parameterList)
        {
            // The text with parameters is used only when the list has items; an empty list runs
            // sqlText unfiltered.
            bool comParametros = parameterList != null && parameterList.Count > 0;
            return Run(() => Fill(tableName, Command(comParametros ? sqlTextWithParameters : sqlText, comParametros ? parameterList : null), keyFieldList), null);
        }

        private DataTable Fill(string tableName, DbCommand command, StringCollection keyFields)
        {
            DataTable table = new DataTable(tableName);
            using (command)
            using (DbDataAdapter adapter = CreateAdapter(command))
            {
                // AddWithKey copies key information from the database when the provider supplies
                // it. keyFields, when given, replaces that key. RowCommand needs a key for updates
                // and deletes.
                adapter.MissingSchemaAction = MissingSchemaAction.AddWithKey;
                adapter.Fill(table);
            }
            if (keyFields != null && keyFields.Count > 0)
            {
                DataColumn[] chave = new DataColumn[keyFields.Count];
                for (int i = 0; i < keyFields.Count; i++)
                    chave[i] = table.Columns[keyFields[i]];
                table.PrimaryKey = chave;
            }
            return table;
        }

        public DataTable GetTableStructure(string tableName)
        {
            return Run(() =>
            {
                DataTable table = new DataTable(tableName);
                using (DbCommand command = Command(string.Format("SELECT * FROM {0} WHERE 1=0", tableName), null))
                using (DbDataAdapter adapter = CreateAdapter(command))
                    adapter.FillSchema(table, SchemaType.Source);
                table.TableName = tableName;
                return table;
            }, null);
        }

        public DataTable Exists(string tableName, string fieldName, object fieldValue)
        {
            ParameterList param = new ParameterList();
            param.AddParameter(fieldName, Operator.Equal, fieldValue);
            return Select(tableName, "SELECT * FROM " + tableName, param);
        }

        public bool Exists(string tableName, string[] fieldsName, object[] fieldsValue)
        {
            ParameterList param = new ParameterList();
            for (int i = 0; i < fieldsName.Length; i++)
                param.AddParameter(fieldsName[i], Operator.Equal, fieldsValue[i]);
            object total = ExecuteScalar("SELECT COUNT(*) FROM " + tableName, param);
            return total != null && Convert.ToInt64(total) > 0;
        }

        public int NextVal(string sequenceName, string tableName, string field)
        {
            return (int)NextVal64(sequenceName, tableName, field);
        }

        /// <summary>
        /// Oracle reads the next value of the sequence. Other databases compute MAX(field) + 1, so
        /// a maximum of 41 gives 42 and an empty table gives 1. Failure gives 0.
        /// </summary>
        public long NextVal64(string sequenceName, string tableName, string field)
        {
            string sql = _databaseType == DatabaseType.Oracle
                ? string.Format("SELECT {0}.NEXTVAL FROM DUAL", sequenceName)
                : string.Format("SELECT COALESCE(MAX({0}), 0) + 1 FROM {1}", field, tableName);
            object valor = ExecuteScalar(sql);
            return valor == null ? 0 : Convert.ToInt64(valor);
        }
        #endregion

        #region Gravação
        private static DataTable ErrorTable()
        {
            DataTable erros = new DataTable("TableError");
            erros.Columns.Add("LineRegister", typeof(int));
            erros.Columns.Add("Message", typeof(string));
            erros.Columns.Add("StackTrace", typeof(string));
            return erros;
        }

        private DbCommand RowCommand(DataRow row, string tableName, DataRowState state)
        {
            DataTable table = row.Table;
            DbCommand command = _connection.CreateCommand();
            StringBuilder sql = new StringBuilder();
            int indice = 0;
            // Each call of the closure binds the value and advances indice, so markers and
            // parameters share one numbering per command.
            Func<object, string> marcador = valor => Bind(command, indice++, valor);
            if (state == DataRowState.Added)
            {
                StringBuilder valores = new StringBuilder();
                foreach (DataColumn col in table.Columns)
                {
                    sql.Append(sql.Length > 0 ? ", " : "").Append(col.ColumnName);
                    valores.Append(valores.Length > 0 ? ", " : "").Append(marcador(row[col]));
                }
                sql.Insert(0, string.Format("INSERT INTO {0} (", tableName)).Append(") VALUES (").Append(valores).Append(")");
            }
            else
            {
                if (table.PrimaryKey.Length == 0)
                    throw new FrameworkDataBaseException(string.Format("Tabela '{0}' sem chave primária.", tableName), null);
                if (state == DataRowState.Modified)
                {
                    sql.Append("UPDATE ").Append(tableName).Append(" SET ");
                    bool primeiro = true;
                    foreach (DataColumn col in table.Columns)
                    {
                        if (Array.IndexOf(table.PrimaryKey, col) >= 0) continue;
                        sql.Append(primeiro ? "" : ", ").Append(col.ColumnName).Append(" = ").Append(marcador(row[col]));
                        primeiro = false;
                    }
                }
                else
                    sql.Append("DELETE FROM ").Append(tableName);
                for (int i = 0; i < table.PrimaryKey.Length; i++)
                    sql.Append(i == 0 ? " WHERE " : " AND ").Append(table.PrimaryKey[i].ColumnName).Append(" = ")
                        .Append(marcador(row[table.PrimaryKey[i], DataRowVersion.Original]));
            }
            command.CommandText = sql.ToString();
            return command;
        }

        /// <summary>
        /// Grava as linhas alteradas; os erros voltam numa tabela TableError (LineRegister, Message, StackTrace).
        /// </summary>
        private DataTable SaveRows(DataTable table, string tableName, bool allRows, bool continueOnError)
        {
            // allRows turns every row into an INSERT whatever its state, and no row is accepted
            // afterwards. Otherwise Unchanged and Detached rows are skipped. LineRegister is the
            // row's index in the table. Unless continueOnError is set, the loop stops at the first
            // failure. Accepting a Deleted row removes it from the table.
            DataTable erros = ErrorTable();
            List<DataRow> gravadas = new List<DataRow>();
            for (int i = 0; i < table.Rows.Count; i++)
            {
                DataRow row = table.Rows[i];
                DataRowState state = allRows ? DataRowState.Added : row.RowState;
                if (state != DataRowState.Added && state != DataRowState.Modified && state != DataRowState.Deleted)
                    continue;
                try
                {
                    using (DbCommand command = RowCommand(row, tableName, state))
                        command.ExecuteNonQuery();
                    gravadas.Add(row);
                }
                catch (Exception ex)
                {
                    erros.Rows.Add(i, ex.Message, ex.StackTrace);
                    if (!continueOnError)
                        break;
                }
            }
            // cada comando já foi gravado (auto-commit): as linhas gravadas deixam de estar pendentes mesmo com erro em outras
            if (!allRows)
                foreach (DataRow row in gravadas)
                    row.AcceptChanges();
            return erros;
        }

        public DataTable BatchInsert(DataTable changeTable)
        {
            return BatchInsert(changeTable, true);
        }

        public DataTable BatchInsert(DataTable changeTable, bool continueOnError)
        {
            // GetChanges copies the added rows in table order, or returns null when there are
            // none. originals collects the same rows in the same order, so copy row i matches
            // originals[i] below. Modified and Deleted rows are not saved here.
            DataTable novas = changeTable.GetChanges(DataRowState.Added) ?? changeTable.Clone();
            List<DataRow> originais = new List<DataRow>();
            foreach (DataRow row in changeTable.Rows)
                if (row.RowState == DataRowState.Added)
                    originais.Add(row);
            DataTable erros = Save(novas, changeTable.TableName, continueOnError);
            // as linhas gravadas (aceitas na cópia) também deixam de estar pendentes na tabela original
            for (int i = 0; i < originais.Count; i++)
                if (novas.Rows[i].RowState == DataRowState.Unchanged)
                    originais[i].AcceptChanges();
            return erros;
        }

        public DataTable BatchUpdate(DataTable table)
        {
            // Saves Added, Modified and Deleted rows of the table itself, continuing past
            // failures, and accepts each row that was written.
            return Save(table, table.TableName, true);
        }

        /// <summary>
        /// Grava as alterações; uma falha de conexão também volta como linha da tabela de erros.
        /// </summary>
        private DataTable Save(DataTable table, string tableName, bool continueOnError)
        {
            // Run returns null when something is thrown outside SaveRows' per-row catch, for
            // example the connection failing to open. In that case an empty error table gets that
            // exception as its row 0, so callers see every failure in the table.
            DataTable erros = Run(() => SaveRows(table, tableName, false, continueOnError), null) ?? ErrorTable();
            if (_dataBaseException != null)
                erros.Rows.Add(0, _dataBaseException.Message, _dataBaseException.StackTrace);
            return erros;
        }

        /// <summary>
        /// Insere todas as linhas; a primeira falha é lançada.
        /// </summary>
        private void InsertAll(DataTable table, string tableName)
        {
            // The first failure is thrown so the calling Run returns false or 0 with the error in
            // DataBaseException. Rows inserted before the failure stay written.
            DataTable erros = SaveRows(table, tableName, true, false);
            if (erros.Rows.Count > 0)
                throw new FrameworkDataBaseException((string)erros.Rows[0]["Message"], null);
        }

        public bool Batch(DataTable table, string tableName, int batchSize)
        {
            return Run(() => { InsertAll(table, tableName); return true; }, false);
        }

        public int BatchInsertOracle(DataTable changeTable)
        {
            // On success, returns the number of rows in the table, all of which were inserted.
            return Run(() => { InsertAll(changeTable, changeTable.TableName); return changeTable.Rows.Count; }, 0);
        }
        #endregion
    }
}
