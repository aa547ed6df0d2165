/*
 * Wraps one ServerDataAccess so an ETL task can connect, read, write in batches, draw sequence
 * values and commit or roll back, and turns the errors that object reports into thrown exceptions.
 * A caller first connects through ConnectToDatabase, from a connection file or from a type plus
 * connection string. After that, most operations open the connection on demand through
 * InternalOpenConnection before delegating. After each delegated call the wrapper checks
 * DataBaseException on the shared _dataAccess; if it is set, the wrapper builds a message, writes
 * it to the task event log under TaskId and throws. The connect, create and open paths retry with
 * pool clearing between attempts.
 */
using System;
using System.Collections.Specialized;
using System.Data;
using System.Data.Common;
using System.Diagnostics;
using Zallavel.Software.ETL.EXT.Common.Extracao;
using Zallavel.Software.Framework.BaseClasses;
using Zallavel.Software.Framework.Server.BaseClasses;
using System.Threading;

namespace Zallavel.Software.ETL.EXT.Servers.Extracao
{
    /// <summary>
    /// Every operation delegates to the single ServerDataAccess in _dataAccess, so connection
    /// state, transaction state and the last reported database error are shared by all calls made
    /// through one instance. Two wrappers share a connection only when they are built on the same
    /// ServerDataAccess object.
    /// </summary>
    public class ETLServerDataAccess : IETLServerDataAccess, ICloneable
    {
        #region Atributos

        /// <summary>
        /// Tag passed to the event log and to pool clearing. It is read through TaskId, which turns
        /// null into an empty string, so log calls never receive null.
        /// </summary>
        private string _taskId;
        /// <summary>
        /// The wrapped database object, and the only source of connection state, connection string,
        /// database type and the DataBaseException that each method inspects after delegating.
        /// </summary>
        private ServerDataAccess _dataAccess;
        /// <summary>
        /// Owner prefix ending in a dot, for example "ETL." when the configured database name is
        /// "ETL". It is set only by the connection-file path for Oracle and is never cleared, so it
        /// keeps its previous value when a later connection does not set it.
        /// </summary>
        private string tableOwner;

        #endregion Atributos

        #region Construtores

        /// <summary>
        /// Only stores its arguments; it neither opens nor checks the connection. Operations that
        /// find the object disconnected call InternalOpenConnection, so the ServerDataAccess must
        /// already carry usable connection settings by then.
        /// </summary>
        public ETLServerDataAccess(ServerDataAccess dataAccess, string taskId)
        {
            _dataAccess = dataAccess;
            _taskId = taskId;
        }
        #endregion Construtores

        #region Métodos

        /// <summary>
        /// Connection-string route: the type and string are used only when the wrapped object has
        /// no connection or is not connected.
        /// </summary>
        public void ConnectToDatabase(ETLDatabaseType etlDatabaseType, string connectionString)
        {
            // A null connection file and a starting attempt counter of 0. The enum is passed as
            // object because both overloads share one internal signature, and the file overload
            // passes null there.
            InternalConnectToDatabase(etlDatabaseType, connectionString, null, 0);
        }

        /// <summary>
        /// Connection-file route: the file is loaded, and the wrapper reconnects whenever the
        /// connection string built from the file differs from the current one.
        /// </summary>
        public void ConnectToDatabase(string connectionFile)
        {
            // A null connectionString is what makes InternalConnectToDatabase take the file
            // branch; the type argument is ignored there.
            InternalConnectToDatabase(null, null, connectionFile, 0);
        }

        /// <summary>
        /// Returns a separate wrapper with its own freshly opened ServerDataAccess, so work on it
        /// does not touch this instance's connection or transaction.
        /// </summary>
        public IETLServerDataAccess CreateNewDataAccess(string connectionFile)
        {
            return InternalCreateNewDataAccess(connectionFile, 0);
        }

        /// <summary>
        /// Builds and opens a new ServerDataAccess from the file and wraps it with this instance's
        /// task id. On failure it logs, clears the pool and calls itself again with reOpen raised
        /// by one, then returns whatever that later attempt returns.
        /// </summary>
        private IETLServerDataAccess InternalCreateNewDataAccess(string connectionFile, int reOpen)
        {
            try
            {
                ServerDataAccess dataAccess = new ServerDataAccess();

                // The file name goes to the loader unchanged here, whereas
                // InternalConnectToDatabase lowercases it first.
                ConnectionInfo connectionInfo = DataUtils.LoadDatabaseConfiguration(connectionFile);

                // The connection string is set before opening so the new object reports the same
                // string that InternalConnectToDatabase compares against.
                dataAccess.ConnectionString = DataUtils.GetConnectionString(connectionInfo);

                DataUtils.OpenDatabaseConnection(connectionInfo, dataAccess);

                // The new wrapper gets TaskId (null already mapped to empty) but no tableOwner, so
                // its TableOwner is null until it connects through a file itself.
                return new ETLServerDataAccess(dataAccess, TaskId);
            }
            catch (Exception ex)
            {
                string msgError = string.Empty;
                msgError = string.Format("Falha ao criar novo Objeto de conexão - Erro: '{0}' - StackTrace: {1}.", ex.Message, ex.StackTrace);
                if (ex.InnerException != null) msgError += string.Format("InnerException: {0} - StackTrace: {1}.", ex.InnerException.Message, ex.InnerException.StackTrace);
                ETLUtils.ETLWriteEventLogTask("PW.ETL", msgError, System.Diagnostics.EventLogEntryType.Error, TaskId);
                // Attempt trace: reOpen 0 fails and becomes 1; reOpen 1 fails, becomes 2 and
                // sleeps 2 seconds; reOpen 2 fails and becomes 3; a failure at reOpen 3 throws.
                // That is four attempts, three pool clears and one pause.
                if (reOpen >= 3) throw new Exception(msgError);
                else
                {
                    reOpen++;
                    // The 2000 ms pause happens only once, before the third attempt; the other
                    // retries follow each other immediately.
                    if (reOpen == 2)
                        System.Threading.Thread.Sleep(2000);

                    // The pool for this task is cleared before each retry so the next open does
                    // not reuse a pooled connection from the failed attempt.
                    ClearPool(TaskId);
                    return InternalCreateNewDataAccess(connectionFile, reOpen);
                }
            }
        }

        /// <summary>
        /// Shared body of both ConnectToDatabase overloads. etlDatabaseType is read only in the
        /// connection-string branch, and connectionFile only in the file branch. Errors are logged
        /// and retried with the same four-attempt pattern as InternalCreateNewDataAccess.
        /// </summary>
        private void InternalConnectToDatabase(object etlDatabaseType, string connectionString, string connectionFile, int reOpen)
        {
            try
            {

                // The null test on connectionString chooses the route. An empty but non-null
                // string still takes the connection-string branch.
                if (connectionString == null)
                {
                    // The path is lowercased before loading, so "Conn.XML" and "conn.xml" load the
                    // same configuration.
                    ConnectionInfo connectionInfo = DataUtils.LoadDatabaseConfiguration(connectionFile.ToLower());
                    // Reconnects when there is no connection, when it is closed, or when the
                    // string built from the file differs from the current one. Example: already
                    // connected with file A and called with file B whose string differs, so it
                    // opens again with B's settings; the same file while connected does nothing.
                    if (_dataAccess.Connection == null || (!_dataAccess.Connected) || _dataAccess.ConnectionString != DataUtils.GetConnectionString(connectionInfo))
                    {

                        DatabaseType dataBaseType = connectionInfo.DatabaseType;

                        // The owner prefix is only derived for Oracle; for other types tableOwner
                        // is left as it was.
                        if (dataBaseType == Zallavel.Software.Framework.Server.BaseClasses.DatabaseType.Oracle)
                        {
                            // A blank or whitespace-only DatabaseName leaves tableOwner unchanged
                            // instead of producing a lone ".".
                            if (connectionInfo.DatabaseName.Trim() != string.Empty)
                                tableOwner = connectionInfo.DatabaseName + ".";
                        }
                        // The string is assigned before opening so the comparison above matches on
                        // the next call with the same file.
                        _dataAccess.ConnectionString = DataUtils.GetConnectionString(connectionInfo);

                        DataUtils.OpenDatabaseConnection(connectionInfo, _dataAccess);
                    }
                }
                else
                {
                    // Unlike the file branch, this one does not compare connection strings, so a
                    // call with a different string while already connected keeps the existing
                    // connection.
                    if (_dataAccess.Connection == null || (!_dataAccess.Connected))
                    {

                        // The boxed ETLDatabaseType is converted through its number, so each
                        // ETLDatabaseType member must keep the same numeric value as the matching
                        // DatabaseType member.
                        DatabaseType dataBaseType = (DatabaseType)Convert.ToInt32(etlDatabaseType);

                        DataUtils.OpenDatabaseConnection(dataBaseType, connectionString, _dataAccess);
                    }
                }

            }
            catch (Exception ex)
            {
                string msgError = string.Empty;
                // The message names the connection file only on the file route; on the
                // connection-string route the string itself is left out of the log.
                if (connectionString == null)
                    msgError = string.Format("Falha ao conectar com o Base através do arquivo de Conexão: '{0}' - Erro: '{1}' - StackTrace: {2}.", connectionFile, ex.Message, ex.StackTrace);
                else
                    msgError = string.Format("Falha ao conectar com o Base através da connectionString - Erro: '{0}' - StackTrace: {1}.", ex.Message, ex.StackTrace);
                if (ex.InnerException != null) msgError += string.Format("InnerException: {0} - StackTrace: {1}.", ex.InnerException.Message, ex.InnerException.StackTrace);
                ETLUtils.ETLWriteEventLogTask("PW.ETL", msgError, System.Diagnostics.EventLogEntryType.Error, TaskId);
                // Same attempt trace as in InternalCreateNewDataAccess: attempts at 0, 1, 2 and 3,
                // with a 2-second pause before the attempt at 2, and a throw after the fourth
                // failure.
                if (reOpen >= 3) throw new Exception(msgError);
                else
                {
                    reOpen++;
                    if (reOpen == 2)
                        System.Threading.Thread.Sleep(2000);

                    ClearPool(TaskId);
                    // The recursive call runs inside this catch block, so an exception from the
                    // final attempt is not caught here again and goes straight to the original
                    // caller.
                    InternalConnectToDatabase(etlDatabaseType, connectionString, connectionFile, reOpen);
                }
                
            }
        }

        #region IETLServerDataAccess Members

        /// <summary>
        /// Prefix for qualifying table names, such as "ETL." + "ORDERS"; it is null when no Oracle
        /// file connection has set it.
        /// </summary>
        public string TableOwner
        {
            get
            {
                return tableOwner;
            }
        }


        /// <summary>
        /// Closes only an existing, open connection, so calling it twice or before connecting does
        /// nothing. A failure while closing is logged and rethrown as a plain Exception carrying
        /// the built message.
        /// </summary>
        public void CloseConnection()
        {
            try
            {
                if (_dataAccess.Connection != null && _dataAccess.Connected)
                    _dataAccess.CloseConnection();
            }
            catch (Exception ex)
            {
                string msgError = string.Format("Ocorreu um erro ao Fechar a Conexão - Erro: '{0}' -  StackTrace: '{1}'", ex.Message, ex.StackTrace);
                if (ex.InnerException != null) msgError += string.Format("InnerException: '{0}' - StackTrace: '{1}'.", ex.InnerException.Message, ex.InnerException.StackTrace);
                ETLUtils.ETLWriteEventLogTask("PW.ETL", msgError, System.Diagnostics.EventLogEntryType.Error, TaskId);
                throw new Exception(msgError);
            }
        }

        public ETLDatabaseType DatabaseType
        {
            // Converts through the number, so it relies on the same numeric alignment between
            // DatabaseType and ETLDatabaseType as the connect path.
            get { return (ETLDatabaseType)Convert.ToInt32(_dataAccess.DatabaseType); }
        }

        public bool Connected
        {
            get { return _dataAccess.Connected; }
        }

        public DbConnection Connection
        {
            get { return _dataAccess.Connection; }
        }

        public string TaskId
        {
            get
            {
                // Maps null or empty to string.Empty, so log and pool calls always receive a
                // non-null tag.
                return string.IsNullOrEmpty(_taskId) ? string.Empty : _taskId;
            }
        }

        /// <summary>
        /// Returns whatever parameter prefix the wrapped object gives for its database type, for
        /// use when writing SQL text by hand.
        /// </summary>
        public string GetDatabaseParamChar()
        {
            return _dataAccess.GetDatabaseParamChar();
        }

        /// <summary>
        /// The taskId parameter is what gets passed on; the internal retry paths always supply this
        /// instance's TaskId.
        /// </summary>
        public void ClearPool(string taskId)
        {
            ETLUtils.ClearPoolTask(taskId);
        }

        /// <summary>
        /// Throws ETLException when there is no connection object instead of trying to create one;
        /// an existing closed connection is opened with the retrying InternalOpenConnection.
        /// </summary>
        public void OpenConnection()
        {
            if (_dataAccess.Connection != null)
            {
                if (!_dataAccess.Connected)
                    InternalOpenConnection(0);
            }
            else
                throw new ETLException("Não é possível abrir a conexão pois o ServerDataAccess está nulo!");
        }

        /// <summary>
        /// Returns the structure the wrapped object reports for tableName. It opens on demand, and
        /// any reported or thrown error becomes a logged Exception.
        /// </summary>
        public DataTable GetTableStructure(string tableName)
        {
            DataTable dstResult = new DataTable();
            try
            {
                // Opening on demand means a closed connection is reopened here with up to four
                // attempts before the structure is read.
                if (!_dataAccess.Connected)
                    InternalOpenConnection(0);


                dstResult = _dataAccess.GetTableStructure(tableName);

                // The wrapped object can signal failure through DataBaseException instead of
                // throwing, so the result is checked after the call and is not returned when an
                // error is set.
                if (_dataAccess.DataBaseException != null)
                {
                    string msgError = string.Format("Erro ao executar fórmula - IOException: '{0}' - StackTrace: '{1}'",
                        _dataAccess.DataBaseException.Message, _dataAccess.DataBaseException.StackTrace);

                    if (_dataAccess.DataBaseException.InnerException != null) msgError = string.Format("{0} - Exception: '{1}' - StackTrace: '{2}'", msgError,
                        _dataAccess.DataBaseException.InnerException.Message, _dataAccess.DataBaseException.InnerException.StackTrace);
                    ETLUtils.ETLWriteEventLogTask("PW.ETL", msgError, System.Diagnostics.EventLogEntryType.Error, TaskId);
                    // This exception is caught by the catch below, which logs again and wraps the
                    // message, so the caller sees the first message nested inside the second.
                    throw new Exception(msgError);
                }
            }
            catch (Exception e)
            {
                string msgError = string.Format("Erro ao executar fórmula - IOException: '{0}' - StackTrace: '{1}'", e.Message, e.StackTrace);
                if (e.InnerException != null) msgError = string.Format("{0} - Exception: '{1}' - StackTrace: '{2}'", msgError,
                        e.InnerException.Message, e.InnerException.StackTrace);
                // The logged text here joins the raw message, inner exception and stack trace,
                // while the thrown exception carries the formatted msgError built above.
                ETLUtils.ETLWriteEventLogTask("PW.ETL", e.Message + e.InnerException + e.StackTrace, System.Diagnostics.EventLogEntryType.Error, TaskId);
                throw new Exception(msgError);
            }

            return dstResult;
        }

        /// <summary>
        /// Builds a command for sqlText on the wrapped connection after opening on demand. A
        /// reported error includes the query text in both the log and the thrown message.
        /// </summary>
        public DbCommand CreateCommand(string sqlText)
        {
            try
            {
                if (!_dataAccess.Connected)
                    InternalOpenConnection(0);

                DbCommand result = _dataAccess.CreateCommand(sqlText);
                if (_dataAccess.DataBaseException != null)
                {
                    Exception ex = _dataAccess.DataBaseException;
                    string msgError = string.Format("Falha ao processar Método (CreateCommand)- Query '{0}': '{1}' - StackTrace: {2}.", sqlText, ex.Message, ex.StackTrace);
                    if (ex.InnerException != null) msgError += string.Format("InnerException: {0} - StackTrace: {1}.", ex.InnerException.Message, ex.InnerException.StackTrace);
                    ETLUtils.ETLWriteEventLogTask("PW.ETL", msgError, System.Diagnostics.EventLogEntryType.Error, TaskId);
                    // Caught by the catch below and wrapped again, so the message appears nested
                    // and is logged twice.
                    throw new Exception(msgError);
                }
                return result;
            }
            catch (Exception ex)
            {
                string msgError = string.Format("Falha ao processar Método (CreateCommand)- Query '{0}': '{1}' - StackTrace: {2}.", sqlText, ex.Message, ex.StackTrace);
                if (ex.InnerException != null) msgError += string.Format("InnerException: {0} - StackTrace: {1}.", ex.InnerException.Message, ex.InnerException.StackTrace);
                ETLUtils.ETLWriteEventLogTask("PW.ETL", msgError, System.Diagnostics.EventLogEntryType.Error, TaskId);
                throw new Exception(msgError);
            }
        }

        /// <summary>
        /// Binds param to command through the wrapped object and returns the command it gives back.
        /// The error text quotes command.CommandText, so command must not be null for the message
        /// to be built.
        /// </summary>
        public DbCommand AddParameter(DbCommand command, ParameterList param)
        {
            try
            {
                if (!_dataAccess.Connected)
                    InternalOpenConnection(0);

                DbCommand result = _dataAccess.AddParameter(command, param);
                if (_dataAccess.DataBaseException != null)
                {
                    Exception ex = _dataAccess.DataBaseException;
                    string msgError = string.Format("Falha ao processar Método (AddParameter) command.CommandText '{0}': '{1}' StackTrace: {2}.",
                        command.CommandText, ex.Message, ex.StackTrace);
                    if (ex.InnerException != null) msgError += string.Format("InnerException: {0} - StackTrace: {1}.", ex.InnerException.Message, ex.InnerException.StackTrace);
                    ETLUtils.ETLWriteEventLogTask("PW.ETL", msgError, System.Diagnostics.EventLogEntryType.Error, TaskId);
                    throw new Exception(msgError);
                }
                return result;
            }
            catch (Exception ex)
            {
                string msgError = string.Format("Falha ao processar Método (AddParameter) command.CommandText '{0}': '{1}' StackTrace: {2}.",
                    command.CommandText, ex.Message, ex.StackTrace);
                if (ex.InnerException != null) msgError += string.Format("InnerException: {0} - StackTrace: {1}.", ex.InnerException.Message, ex.InnerException.StackTrace);
                ETLUtils.ETLWriteEventLogTask("PW.ETL", msgError, System.Diagnostics.EventLogEntryType.Error, TaskId);
                throw new Exception(msgError);
            }
        }

        /// <summary>
        /// Appends a WHERE condition built from paramList to the command text, then binds the same
        /// parameters. The text must change before binding so the placeholders exist when
        /// parameters are added.
        /// </summary>
        public void AddWhereClause(DbCommand command, ParameterList paramList)
        {
            // The condition text comes from the current database type, so the placeholder style
            // matches the connected engine.
            string parameterListAsSQL = DataUtils.ParametersListToSQL(_dataAccess.DatabaseType, paramList, false);
            string sqlText = command.CommandText;
            // DataUtils.AddWhereClause edits the string through ref; the result is written back
            // because CommandText itself cannot be passed by reference.
            DataUtils.AddWhereClause(ref sqlText, parameterListAsSQL);
            command.CommandText = sqlText;
            // The command returned by AddParameter is discarded, so callers keep using the same
            // command object they passed in.
            AddParameter(command, paramList);
        }

        /// <summary>
        /// Runs sqlText with paramList and returns the count reported by the wrapped object. Errors
        /// carry the query text and are wrapped twice when the wrapped object reports them instead
        /// of throwing.
        /// </summary>
        public int ExecuteNonQuery(string sqlText, ParameterList paramList)
        {
            try
            {
                if (!_dataAccess.Connected)
                    InternalOpenConnection(0);

                int execNonQuery = _dataAccess.ExecuteNonQuery(sqlText, paramList);
                if (_dataAccess.DataBaseException != null)
                {
                    Exception ex = _dataAccess.DataBaseException;
                    string msgError = string.Format("Falha ao processar Método (ExecuteNonQuery) Query '{0}': '{1}' StackTrace: {2}.", sqlText, ex.Message, ex.StackTrace);
                    if (ex.InnerException != null) msgError += string.Format("InnerException: {0} - StackTrace: {1}.", ex.InnerException.Message, ex.InnerException.StackTrace);
                    ETLUtils.ETLWriteEventLogTask("PW.ETL", msgError, System.Diagnostics.EventLogEntryType.Error, TaskId);
                    throw new Exception(msgError);
                }
                return execNonQuery;
            }
            catch (Exception ex)
            {
                string msgError = string.Format("Falha ao processar Método (ExecuteNonQuery) Query '{0}': '{1}' StackTrace: {2}.", sqlText, ex.Message, ex.StackTrace);
                if (ex.InnerException != null) msgError += string.Format("InnerException: {0} - StackTrace: {1}.", ex.InnerException.Message, ex.InnerException.StackTrace);
                ETLUtils.ETLWriteEventLogTask("PW.ETL", msgError, System.Diagnostics.EventLogEntryType.Error, TaskId);
                throw new Exception(msgError);
            }
        }

        /// <summary>
        /// Returns the first value the wrapped object yields for sqlText, opening on demand. A
        /// reported error becomes an Exception quoting the query.
        /// </summary>
        public object ExecuteScalar(string sqlText)
        {
            try
            {
                if (!_dataAccess.Connected)
                    InternalOpenConnection(0);

                object result = _dataAccess.ExecuteScalar(sqlText);
                if (_dataAccess.DataBaseException != null)
                {
                    Exception ex = _dataAccess.DataBaseException;
                    string msgError = string.Format("Falha ao processar Método (ExecuteScalar) Query '{0}': '{1}' StackTrace: {2}.", sqlText, ex.Message, ex.StackTrace);
                    if (ex.InnerException != null) msgError += string.Format("InnerException: {0} - StackTrace: {1}.", ex.InnerException.Message, ex.InnerException.StackTrace);
                    ETLUtils.ETLWriteEventLogTask("PW.ETL", msgError, System.Diagnostics.EventLogEntryType.Error, TaskId);
                    throw new Exception(msgError);
                }
                return result;
            }
            catch (Exception ex)
            {
                string msgError = string.Format("Falha ao processar Método (ExecuteScalar) Query '{0}': '{1}' StackTrace: {2}.", sqlText, ex.Message, ex.StackTrace);
                if (ex.InnerException != null) msgError += string.Format("InnerException: {0} - StackTrace: {1}.", ex.InnerException.Message, ex.InnerException.StackTrace);
                ETLUtils.ETLWriteEventLogTask("PW.ETL", msgError, System.Diagnostics.EventLogEntryType.Error, TaskId);
                throw new Exception(msgError);
            }
        }

        /// <summary>
        /// Parameterised form of ExecuteScalar; its messages are tagged "ExecuteScalar, param" so
        /// the log tells the two overloads apart.
        /// </summary>
        public object ExecuteScalar(string sqlText, ParameterList param)
        {
            try
            {
                if (!_dataAccess.Connected)
                    InternalOpenConnection(0);

                object result = _dataAccess.ExecuteScalar(sqlText, param);
                if (_dataAccess.DataBaseException != null)
                {
                    Exception ex = _dataAccess.DataBaseException;
                    string msgError = string.Format("Falha ao processar Método (ExecuteScalar, param) Query '{0}': '{1}' - StackTrace: {2}.", sqlText, ex.Message, ex.StackTrace);
                    if (ex.InnerException != null) msgError += string.Format("InnerException: {0} - StackTrace: {1}.", ex.InnerException.Message, ex.InnerException.StackTrace);
                    ETLUtils.ETLWriteEventLogTask("PW.ETL", msgError, System.Diagnostics.EventLogEntryType.Error, TaskId);
                    throw new Exception(msgError);
                }
                return result;
            }
            catch (Exception ex)
            {
                string msgError = string.Format("Falha ao processar Método (ExecuteScalar, param) Query '{0}': '{1}' - StackTrace: {2}.", sqlText, ex.Message, ex.StackTrace);
                if (ex.InnerException != null) msgError += string.Format("InnerException: {0} - StackTrace: {1}.", ex.InnerException.Message, ex.InnerException.StackTrace);
                ETLUtils.ETLWriteEventLogTask("PW.ETL", msgError, System.Diagnostics.EventLogEntryType.Error, TaskId);
                throw new Exception(msgError);
            }
        }

        /// <summary>
        /// Writes table to tableName in groups of batchSize through the wrapped object and returns
        /// its success flag. A reported error becomes an exception instead of a false result.
        /// </summary>
        public bool Batch(DataTable table, string tableName, int batchSize)
        {
            try
            {
                if (!_dataAccess.Connected)
                    InternalOpenConnection(0);

                bool result = _dataAccess.Batch(table, tableName, batchSize);
                if (_dataAccess.DataBaseException != null)
                {
                    Exception ex = _dataAccess.DataBaseException;
                    // The label joins the source table name in parentheses with the target, for
                    // example a DataTable named "Src" written to "DEST" gives "(Src)DEST".
                    string msgError = string.Format("Falha ao processar Método (Batch) Tabela '{0}': '{1}' - StackTrace: {2}.", "(" + table.TableName + ")" + tableName, ex.Message, ex.StackTrace);
                    if (ex.InnerException != null) msgError += string.Format("InnerException: {0} - StackTrace: {1}.", ex.InnerException.Message, ex.InnerException.StackTrace);
                    ETLUtils.ETLWriteEventLogTask("PW.ETL", msgError, System.Diagnostics.EventLogEntryType.Error, TaskId);
                    throw new Exception(msgError);
                }
                return result;
            }
            catch (Exception ex)
            {
                string msgError = string.Format("Falha ao processar Método (Batch) Tabela '{0}': '{1}' - StackTrace: {2}.", "(" + table.TableName + ")" + tableName, ex.Message, ex.StackTrace);
                if (ex.InnerException != null) msgError += string.Format("InnerException: {0} - StackTrace: {1}.", ex.InnerException.Message, ex.InnerException.StackTrace);
                ETLUtils.ETLWriteEventLogTask("PW.ETL", msgError, System.Diagnostics.EventLogEntryType.Error, TaskId);
                throw new Exception(msgError);
            } 
        }

        /// <summary>
        /// Opens the wrapped connection when it is closed. On failure it logs the thread id and the
        /// attempt label, clears the pool and calls itself with retry raised by one, up to four
        /// attempts in total with a 2-second pause before the third.
        /// </summary>
        private void InternalOpenConnection(int retry)
        {
            try
            {
                if (!_dataAccess.Connected)
                    _dataAccess.OpenConnection();
            }
            catch (Exception ex)
            {

                // The label prints the retry count, with retry 0 also printed as 1, so the first
                // two attempts both show "1ª"; the "new attempt" suffix is added while retry is
                // below 3.
                string msgTentativa = "1ª tentativa";
                if (retry != 0)
                    msgTentativa = retry + "ª tentativa";
                if (retry < 3)
                    msgTentativa += " será realizada uma nova tentativa";

                string msgError = string.Empty;
                msgError = string.Format("Falha ao Abrir conexão Thread: '{0}' - {1} - Erro: '{2}' - StackTrace: {3}.", Thread.CurrentThread.ManagedThreadId, msgTentativa, ex.Message, ex.StackTrace);
                if (ex.InnerException != null) msgError += string.Format("InnerException: {0} - StackTrace: {1}.", ex.InnerException.Message, ex.InnerException.StackTrace);
                ETLUtils.ETLWriteEventLogTask("PW.ETL", msgError, System.Diagnostics.EventLogEntryType.Error, TaskId);

                // After the fourth failure this throws out of the catch, and each caller's own
                // catch logs and wraps it once more.
                if (retry >= 3) throw new Exception(msgError);
                else
                {
                    retry++;
                    if (retry == 2)
                        System.Threading.Thread.Sleep(2000);

                    // The task's pool is cleared before every retry so the next open starts
                    // without pooled connections left by the failed one.
                    ClearPool(TaskId);
                    InternalOpenConnection(retry);
                }
            }
        }

        /// <summary>
        /// Sends the changes in table through the wrapped object and returns the table it gives
        /// back. Errors name the table and are logged before throwing.
        /// </summary>
        public DataTable BatchUpdate(DataTable table)
        {
            try
            {
                if (!_dataAccess.Connected)
                    InternalOpenConnection(0);

                DataTable result = _dataAccess.BatchUpdate(table);
                if (_dataAccess.DataBaseException != null)
                {
                    Exception ex = _dataAccess.DataBaseException;
                    string msgError = string.Format("Falha ao processar Método (BatchUpdate) Tabela '{0}': '{1}' - StackTrace: {2}.", table.TableName, ex.Message, ex.StackTrace);
                    if (ex.InnerException != null) msgError += string.Format("InnerException: {0} - StackTrace: {1}.", ex.InnerException.Message, ex.InnerException.StackTrace);
                    ETLUtils.ETLWriteEventLogTask("PW.ETL", msgError, System.Diagnostics.EventLogEntryType.Error, TaskId);

                    throw new Exception(msgError);
                }

                return result;
            }
            catch (Exception ex)
            {
                string msgError = string.Format("Falha ao processar Método (BatchUpdate) Tabela '{0}': '{1}' - StackTrace: {2}.", table.TableName, ex.Message, ex.StackTrace);
                if (ex.InnerException != null) msgError += string.Format("InnerException: {0} - StackTrace: {1}.", ex.InnerException.Message, ex.InnerException.StackTrace);
                ETLUtils.ETLWriteEventLogTask("PW.ETL", msgError, System.Diagnostics.EventLogEntryType.Error, TaskId);
                throw new Exception(msgError);

            }
        }

         
        /// <summary>
        /// Oracle-specific bulk insert that returns the wrapped object's count.
        /// </summary>
        public int BatchInsertOracle(DataTable changeTable)
        {
            try
            {
                if (!_dataAccess.Connected)
                    InternalOpenConnection(0);

                int result = _dataAccess.BatchInsertOracle(changeTable);
                if (_dataAccess.DataBaseException != null)
                {
                    Exception ex = _dataAccess.DataBaseException;
                    string msgError = string.Format("Falha ao processar Método (BatchInsertOracle) Tabela '{0}': '{1}' - StackTrace: {2}!", changeTable.TableName, ex.Message, ex.StackTrace);
                    if (ex.InnerException != null) msgError += string.Format("InnerException: {0} - StackTrace: {1}.", ex.InnerException.Message, ex.InnerException.StackTrace);
                    ETLUtils.ETLWriteEventLogTask("PW.ETL", msgError, System.Diagnostics.EventLogEntryType.Error, TaskId);
                    // This plain Exception is not a FrameworkDataBaseException, so it is caught by
                    // the general catch below and wrapped and logged again.
                    throw new Exception(msgError);
                }

                return result;
            }
           catch (FrameworkDataBaseException ex)
            {
                // A FrameworkDataBaseException passes through unwrapped and unlogged so callers
                // can catch that type. Because `throw ex` is used, the stack trace the caller sees
                // starts at this line.
                throw ex;
            }
            catch (Exception ex)
            {
                string msgError = string.Format("Falha ao processar Método (BatchInsertOracle) Tabela '{0}': '{1}' - StackTrace: {2}.", changeTable.TableName, ex.Message, ex.StackTrace);
                if (ex.InnerException != null) msgError += string.Format("InnerException: {0} - StackTrace: {1}.", ex.InnerException.Message, ex.InnerException.StackTrace);
                ETLUtils.ETLWriteEventLogTask("PW.ETL", msgError, System.Diagnostics.EventLogEntryType.Error, TaskId);
                throw new Exception(msgError);
            }
        }

        /// <summary>
        /// Inserts changeTable through the wrapped object and returns the table it gives back.
        /// continueOnError is handed through unchanged.
        /// </summary>
        public DataTable BatchInsert(DataTable changeTable, bool continueOnError)
        {
            try
            {
                if (!_dataAccess.Connected)
                    InternalOpenConnection(0);

                DataTable result = _dataAccess.BatchInsert(changeTable, continueOnError);
                if (_dataAccess.DataBaseException != null)
                {
                    Exception ex = _dataAccess.DataBaseException;
                    string msgError = string.Format("Falha ao processar Método (BatchInsert) Tabela '{0}': '{1}' - StackTrace: {2}.", changeTable.TableName, ex.Message, ex.StackTrace);
                    if (ex.InnerException != null) msgError += string.Format("InnerException: {0} - StackTrace: {1}.", ex.InnerException.Message, ex.InnerException.StackTrace);
                    ETLUtils.ETLWriteEventLogTask("PW.ETL", msgError, System.Diagnostics.EventLogEntryType.Error, TaskId);
                    throw new Exception(msgError);
                }

                return result;
            }
            catch (Exception ex)
            {
                string msgError = string.Format("Falha ao processar Método (BatchInsert) Tabela '{0}': '{1}' - StackTrace: {2}.", changeTable.TableName, ex.Message, ex.StackTrace);
                if (ex.InnerException != null) msgError += string.Format("InnerException: {0} - StackTrace: {1}.", ex.InnerException.Message, ex.InnerException.StackTrace);
                ETLUtils.ETLWriteEventLogTask("PW.ETL", msgError, System.Diagnostics.EventLogEntryType.Error, TaskId);
                throw new Exception(msgError);
            }
        }

        /// <summary>
        /// Public entry with the attempt counter at 0.
        /// </summary>
        public int NextVal(string sequenceName, string tableName, string field)
        {
            return InternalNextVal(sequenceName, tableName, field, 0);
        }

        /// <summary>
        /// Reads the next value of a named sequence. Unlike the other operations it throws the
        /// reported DataBaseException directly, so its own catch handles reported and thrown errors
        /// alike and retries up to four times.
        /// </summary>
        private int InternalNextVal(string sequenceName, string tableName, string field, int retry)
        {
            try
            {
                // The open step has its own four attempts. If it fails completely, this method's
                // catch retries the whole call, so a dead server can mean up to sixteen open
                // attempts.
                if (!_dataAccess.Connected)
                    InternalOpenConnection(0);

                int result = _dataAccess.NextVal(sequenceName, tableName, field);
                // Throwing the reported exception sends it into the retry logic below instead of
                // returning a value that may not be valid.
                if (_dataAccess.DataBaseException != null)
                    throw _dataAccess.DataBaseException;

                return result;
            }
            catch (Exception ex)
            {
                string msgTentativa = "1ª tentativa";
                if (retry != 0)
                    msgTentativa = retry + "ª tentativa";
                if (retry < 3)
                    msgTentativa += " será realizada uma nova tentativa";
                string msgError = string.Empty;
                msgError = string.Format("Falha ao processar Método (NextVal) Tabela '{0}'  Thread: '{1}' - {2} - Erro: '{3}' - StackTrace: {4}.", tableName + " (sequenceName:" + sequenceName + ")", Thread.CurrentThread.ManagedThreadId, msgTentativa, ex.Message, ex.StackTrace);
                if (ex.InnerException != null) msgError += string.Format("InnerException: {0} - StackTrace: {1}.", ex.InnerException.Message, ex.InnerException.StackTrace);
                ETLUtils.ETLWriteEventLogTask("PW.ETL", msgError, System.Diagnostics.EventLogEntryType.Error, TaskId);
                // Same trace as InternalOpenConnection: attempts at 0, 1, 2 and 3 with a 2-second
                // pause before the attempt at 2. This retry does not clear the pool.
                if (retry >= 3) throw new Exception(msgError);
                else
                {
                    retry++;
                    if (retry == 2)
                        System.Threading.Thread.Sleep(2000);

                    // The value from the successful later attempt is returned up the recursion.
                    return InternalNextVal(sequenceName, tableName, field, retry);
                }
            }
        }

        /// <summary>
        /// Captures a thrown or reported error in exceptionFramework instead of throwing inside
        /// try, so the error is logged once and wrapped once after the block.
        /// </summary>
        public DataTable Select(string tableName, string sqlText)
        {
            Exception exceptionFramework = null;
            // Records whether the error came from DataBaseException, which picks the message
            // prefix below.
            bool isDataBaseException = false;
            DataTable result = null;
            try
            {
                if (!_dataAccess.Connected)
                    InternalOpenConnection(0);

                result = _dataAccess.Select(tableName, sqlText);
                if (_dataAccess.DataBaseException != null)
                {
                    exceptionFramework = _dataAccess.DataBaseException;
                    isDataBaseException = true;
                }
                
            }
            catch (Exception ex)
            {
                // Failures from the on-demand open also land here and get the same message as
                // query errors.
                exceptionFramework = ex;
            }
            
            // Because result may have been assigned before DataBaseException was seen, the error
            // check must come before the return.
            if(exceptionFramework != null)
            {
                string msgError = string.Format(" ao processar Método (Select( tableName, sqlText)) Tabela '{0}': '{1}' - StackTrace: {2}.", 
                    tableName + " (Query: "+ sqlText + ")", exceptionFramework.Message, exceptionFramework.StackTrace);
                // The format text starts with a space, so a thrown error gives "Falha ao
                // processar..." and a reported one gives "Falha 'DataBaseException' ao
                // processar...".
                if (!isDataBaseException) msgError = "Falha" + msgError;
                else msgError = "Falha 'DataBaseException'" + msgError;
                if (exceptionFramework.InnerException != null) msgError += string.Format("InnerException: {0} - StackTrace: {1}.", exceptionFramework.InnerException.Message, exceptionFramework.InnerException.StackTrace);
                ETLUtils.ETLWriteEventLogTask("PW.ETL", msgError, System.Diagnostics.EventLogEntryType.Error, TaskId);
                throw new Exception(msgError);
            }
                return result;
        }

        /// <summary>
        /// Parameterised select using the same capture-then-throw pattern as the two-argument
        /// Select, without the prefix distinction.
        /// </summary>
        public DataTable Select(string tableName, string sqlText, ParameterList param)
        {
            Exception exceptionFramework = null;
            DataTable result = null;
            try
            {
                if (!_dataAccess.Connected)
                    InternalOpenConnection(0);

                result = _dataAccess.Select(tableName, sqlText, param);
                if (_dataAccess.DataBaseException != null)
                    exceptionFramework = _dataAccess.DataBaseException;

            }
            catch (Exception ex)
            {
                exceptionFramework = ex;
            }
            if (exceptionFramework != null)
            {
                string msgError = string.Format("Falha ao processar Método (Select( tableName, sqlText, param)) Tabela '{0}': '{1}' - StackTrace: {2}.",
                   tableName + " (Query: " + sqlText + ")", exceptionFramework.Message, exceptionFramework.StackTrace);
                if (exceptionFramework.InnerException != null) msgError += string.Format("InnerException: {0} - StackTrace: {1}.", exceptionFramework.InnerException.Message, exceptionFramework.InnerException.StackTrace);
                ETLUtils.ETLWriteEventLogTask("PW.ETL", msgError, System.Diagnostics.EventLogEntryType.Error, TaskId);
                throw new Exception(msgError);
            }
            return result;
        }

        /// <summary>
        /// Select restricted to the columns in strColumn, with the same single log and single wrap
        /// on error.
        /// </summary>
        public DataTable Select(string tableName, string sqlText, StringCollection strColumn)
        {
            Exception exceptionFramework = null;
            DataTable result = null;
            try
            {
                if (!_dataAccess.Connected)
                    InternalOpenConnection(0);

                result = _dataAccess.Select(tableName, sqlText, strColumn);
                if (_dataAccess.DataBaseException != null)
                    exceptionFramework = _dataAccess.DataBaseException;

            }
            catch (Exception ex)
            {
                exceptionFramework = ex;
            }
            if (exceptionFramework != null)
            {
                string msgError = string.Format("Falha ao processar Método (Select( tableName, sqlText, strColumn)) Tabela '{0}': '{1}' - StackTrace: {2}.",
                   tableName + " (Query: " + sqlText + ")", exceptionFramework.Message, exceptionFramework.StackTrace);
                if (exceptionFramework.InnerException != null) msgError += string.Format("InnerException: {0} - StackTrace: {1}.", exceptionFramework.InnerException.Message, exceptionFramework.InnerException.StackTrace);
                ETLUtils.ETLWriteEventLogTask("PW.ETL", msgError, System.Diagnostics.EventLogEntryType.Error, TaskId);
                throw new Exception(msgError);

            }
            return result;
        }

        /// <summary>
        /// Select with parameters and an OrderFieldsList handed through unchanged; the logged
        /// message shows the table and the query.
        /// </summary>
        public DataTable Select(string tableName, string sqlText, ParameterList param, OrderFieldsList OrderFieldList)
        {
            Exception exceptionFramework = null;
            DataTable result = null;
            try
            {
                if (!_dataAccess.Connected)
                    InternalOpenConnection(0);

                result = _dataAccess.Select(tableName, sqlText, param, OrderFieldList);
                if (_dataAccess.DataBaseException != null)
                    exceptionFramework = _dataAccess.DataBaseException;
            }
            catch (Exception ex)
            {
                exceptionFramework = ex;
            }
            if (exceptionFramework != null)
            {
                string msgError = string.Format("Falha ao processar Método (Select( tableName, sqlText, param, OrderFieldList)) Tabela '{0}': '{1}' - StackTrace: {2}.",
                  tableName + " (Query: " + sqlText + ")", exceptionFramework.Message, exceptionFramework.StackTrace);
                if (exceptionFramework.InnerException != null) msgError += string.Format("InnerException: {0} - StackTrace: {1}.", exceptionFramework.InnerException.Message, exceptionFramework.InnerException.StackTrace);
                ETLUtils.ETLWriteEventLogTask("PW.ETL", msgError, System.Diagnostics.EventLogEntryType.Error, TaskId);
                throw new Exception(msgError);
            }
            return result;
        }

        /// <summary>
        /// Select that passes both the plain and the parameterised SQL plus key fields; both query
        /// texts appear in the error message to help match log lines to the calling code.
        /// </summary>
        public DataTable Select(string tableName, string sqlText, string sqlTextWithParameters, StringCollection keyFieldList, ParameterList ParameterList)
        {
            Exception exceptionFramework = null;
            DataTable result = null;
            try
            {
                if (!_dataAccess.Connected)
                    InternalOpenConnection(0);

                result = _dataAccess.Select(tableName, sqlText, sqlTextWithParameters, keyFieldList, ParameterList);
                if (_dataAccess.DataBaseException != null)
                    exceptionFramework = _dataAccess.DataBaseException;
            }
            catch (Exception ex)
            {
                exceptionFramework = ex;
            }
            if (exceptionFramework != null)
            {
                string msgError = string.Format("Falha ao processar Método (Select( tableName, sqlText , sqlTextWithParameters, keyFieldList, ParameterList)) Tabela '{0}': '{1}' - StackTrace: {2}.",
                    tableName + " (Query: " + sqlText + ") (QueryWithParam: " + sqlTextWithParameters + ")", exceptionFramework.Message, exceptionFramework.StackTrace);
                if (exceptionFramework.InnerException != null) msgError += string.Format("InnerException: {0} - StackTrace: {1}.", exceptionFramework.InnerException.Message, exceptionFramework.InnerException.StackTrace);
                ETLUtils.ETLWriteEventLogTask("PW.ETL", msgError, System.Diagnostics.EventLogEntryType.Error, TaskId);
                throw new Exception(msgError);
            }
            return result;
        }

        /// <summary>
        /// Single-field existence check returning the matching rows as a DataTable. The message
        /// shows the field name and value, with the value formatted through string concatenation.
        /// </summary>
        public DataTable Exists(string tableName, string fieldsName, object fieldsValue)
        {
            try
            {
                if (!_dataAccess.Connected)
                    InternalOpenConnection(0);

                DataTable result = _dataAccess.Exists(tableName, fieldsName, fieldsValue);
                if (_dataAccess.DataBaseException != null)
                {
                    Exception ex = _dataAccess.DataBaseException;
                    string msgError = string.Format("Falha ao processar Método (Exists(string tableName, string fieldsName, object fieldsValue)) Tabela '{0}': '{1}' - StackTrace: {2}.",
                        (tableName + " (fieldsName: " + fieldsName + ") (fieldsValue: " + fieldsValue + ")"), ex.Message, ex.StackTrace);
                    if (ex.InnerException != null) msgError += string.Format("InnerException: {0} - StackTrace: {1}.", ex.InnerException.Message, ex.InnerException.StackTrace);
                    ETLUtils.ETLWriteEventLogTask("PW.ETL", msgError, System.Diagnostics.EventLogEntryType.Error, TaskId);
                    throw new Exception(msgError);
                }
                return result;
            }

            catch (Exception ex)
            {
                string msgError = string.Format("Falha ao processar Método (Exists(string tableName, string fieldsName, object fieldsValue)) Tabela '{0}': '{1}' - StackTrace: {2}.",
                    (tableName + " (fieldsName: " + fieldsName + ") (fieldsValue: " + fieldsValue + ")"), ex.Message, ex.StackTrace);
                if (ex.InnerException != null) msgError += string.Format("InnerException: {0} - StackTrace: {1}.", ex.InnerException.Message, ex.InnerException.StackTrace);
                ETLUtils.ETLWriteEventLogTask("PW.ETL", msgError, System.Diagnostics.EventLogEntryType.Error, TaskId);
                throw new Exception(msgError);
            }
        }

        /// <summary>
        /// Multi-field existence check over paired name and value arrays, returning the wrapped
        /// object's flag. Only the table name appears in the error message.
        /// </summary>
        public bool Exists(string tableName, string[] fieldsName, object[] fieldsValue)
        {
            try
            {
                if (!_dataAccess.Connected)
                    InternalOpenConnection(0);

                bool result = _dataAccess.Exists(tableName, fieldsName, fieldsValue);
                if (_dataAccess.DataBaseException != null)
                {
                    Exception ex = _dataAccess.DataBaseException;
                    string msgError = string.Format("Falha ao processar Método (Exists(string tableName, string[] fieldsName, object[] fieldsValue)) Tabela '{0}': '{1}' - StackTrace: {2}.",
                        tableName, ex.Message, ex.StackTrace);
                    if (ex.InnerException != null) msgError += string.Format("InnerException: {0} - StackTrace: {1}.", ex.InnerException.Message, ex.InnerException.StackTrace);
                    ETLUtils.ETLWriteEventLogTask("PW.ETL", msgError, System.Diagnostics.EventLogEntryType.Error, TaskId);
                    throw new Exception(msgError);
                }
                return result;
            }

            catch (Exception ex)
            {
                string msgError = string.Format("Falha ao processar Método (Exists(string tableName, string[] fieldsName, object[] fieldsValue)) Tabela '{0}': '{1}' - StackTrace: {2}.",
                    tableName, ex.Message, ex.StackTrace);
                if (ex.InnerException != null) msgError += string.Format("InnerException: {0} - StackTrace: {1}.", ex.InnerException.Message, ex.InnerException.StackTrace);
                ETLUtils.ETLWriteEventLogTask("PW.ETL", msgError, System.Diagnostics.EventLogEntryType.Error, TaskId);
                throw new Exception(msgError);
            }
        }

        /// <summary>
        /// String-valued form of the multi-field check; C# overload resolution chooses it when
        /// fieldsValue is a string[].
        /// </summary>
        public bool Exists(string tableName, string[] fieldsName, string[] fieldsValue)
        {
            try
            {
                if (!_dataAccess.Connected)
                    InternalOpenConnection(0);

                bool result = _dataAccess.Exists(tableName, fieldsName, fieldsValue);
                if (_dataAccess.DataBaseException != null)
                {
                    Exception ex = _dataAccess.DataBaseException;
                    string msgError = string.Format("Falha ao processar Método (Exists(string tableName, string[] fieldsName, string[] fieldsValue)) Tabela '{0}': '{1}' - StackTrace: {2}.",
                        tableName, ex.Message, ex.StackTrace);
                    if (ex.InnerException != null) msgError += string.Format("InnerException: {0} - StackTrace: {1}.", ex.InnerException.Message, ex.InnerException.StackTrace);
                    ETLUtils.ETLWriteEventLogTask("PW.ETL", msgError, System.Diagnostics.EventLogEntryType.Error, TaskId);
                    throw new Exception(msgError);
                }
                return result;
            }

            catch (Exception ex)
            {
                string msgError = string.Format("Falha ao processar Método (Exists(string tableName, string[] fieldsName, string[] fieldsValue)) Tabela '{0}': '{1}' - StackTrace: {2}.",
                    tableName, ex.Message, ex.StackTrace);
                if (ex.InnerException != null) msgError += string.Format("InnerException: {0} - StackTrace: {1}.", ex.InnerException.Message, ex.InnerException.StackTrace);
                ETLUtils.ETLWriteEventLogTask("PW.ETL", msgError, System.Diagnostics.EventLogEntryType.Error, TaskId);
                throw new Exception(msgError);
            }
        }

        /// <summary>
        /// Executes sqlText through the wrapped object's Execute and returns the count it reports,
        /// opening on demand.
        /// </summary>
        public int Execute(string sqlText)
        {
            try
            {
                if (!_dataAccess.Connected)
                    InternalOpenConnection(0);

                int result = _dataAccess.Execute(sqlText);
                if (_dataAccess.DataBaseException != null)
                {
                    Exception ex = _dataAccess.DataBaseException;
                    string msgError = string.Format("Falha ao processar Método (Execute) Query '{0}': '{1}' - StackTrace: {2}.", sqlText, ex.Message, ex.StackTrace);
                    if (ex.InnerException != null) msgError += string.Format("InnerException: {0} - StackTrace: {1}.", ex.InnerException.Message, ex.InnerException.StackTrace);
                    ETLUtils.ETLWriteEventLogTask("PW.ETL", msgError, System.Diagnostics.EventLogEntryType.Error, TaskId);
                    throw new Exception(msgError);
                }
                return result;
            }
            catch (Exception ex)
            {
                string msgError = string.Format("Falha ao processar Método (Execute) Query '{0}': '{1}' - StackTrace: {2}.", sqlText, ex.Message, ex.StackTrace);
                if (ex.InnerException != null) msgError += string.Format("InnerException: {0} - StackTrace: {1}.", ex.InnerException.Message, ex.InnerException.StackTrace);
                ETLUtils.ETLWriteEventLogTask("PW.ETL", msgError, System.Diagnostics.EventLogEntryType.Error, TaskId);
                throw new Exception(msgError);
            }
        }

        /// <summary>
        /// Parameterised Execute; its messages are tagged "Execute(sqlText, param)" to separate it
        /// from the plain form in the log.
        /// </summary>
        public int Execute(string sqlText, ParameterList param)
        {
            try
            {
                if (!_dataAccess.Connected)
                    InternalOpenConnection(0);

                int result = _dataAccess.Execute(sqlText, param);
                if (_dataAccess.DataBaseException != null)
                {
                    Exception ex = _dataAccess.DataBaseException;
                    string msgError = string.Format("Falha ao processar Método (Execute(sqlText, param)) Query '{0}': '{1}' - StackTrace: {2}.", sqlText, ex.Message, ex.StackTrace);
                    if (ex.InnerException != null) msgError += string.Format("InnerException: {0} - StackTrace: {1}.", ex.InnerException.Message, ex.InnerException.StackTrace);
                    ETLUtils.ETLWriteEventLogTask("PW.ETL", msgError, System.Diagnostics.EventLogEntryType.Error, TaskId);
                    throw new Exception(msgError);
                }
                return result;
            }
            catch (Exception ex)
            {
                string msgError = string.Format("Falha ao processar Método (Execute(sqlText, param)) Query '{0}': '{1}' - StackTrace: {2}.", sqlText, ex.Message, ex.StackTrace);
                if (ex.InnerException != null) msgError += string.Format("InnerException: {0} - StackTrace: {1}.", ex.InnerException.Message, ex.InnerException.StackTrace);
                ETLUtils.ETLWriteEventLogTask("PW.ETL", msgError, System.Diagnostics.EventLogEntryType.Error, TaskId);
                throw new Exception(msgError);
            }
        }

        /// <summary>
        /// Returns a reader from the wrapped object. The connection must stay open while the caller
        /// reads from it, since CloseConnection acts on the same shared connection.
        /// </summary>
        public DbDataReader ExecuteReader(string sqlText)
        {
            try
            {
                if (!_dataAccess.Connected)
                    InternalOpenConnection(0);

                DbDataReader result = _dataAccess.ExecuteReader(sqlText);
                if (_dataAccess.DataBaseException != null)
                {
                    Exception ex = _dataAccess.DataBaseException;
                    string msgError = string.Format("Falha ao processar Método (ExecuteReader) Query '{0}': '{1}' - StackTrace: {2}.", sqlText, ex.Message, ex.StackTrace);
                    if (ex.InnerException != null) msgError += string.Format("InnerException: {0} - StackTrace: {1}.", ex.InnerException.Message, ex.InnerException.StackTrace);
                    ETLUtils.ETLWriteEventLogTask("PW.ETL", msgError, System.Diagnostics.EventLogEntryType.Error, TaskId);
                    throw new Exception(msgError);
                }

                return result;
            }
            catch (Exception ex)
            {
                string msgError = string.Format("Falha ao processar Método (ExecuteReader) Query '{0}': '{1}' - StackTrace: {2}.", sqlText, ex.Message, ex.StackTrace);
                if (ex.InnerException != null) msgError += string.Format("InnerException: {0} - StackTrace: {1}.", ex.InnerException.Message, ex.InnerException.StackTrace);
                ETLUtils.ETLWriteEventLogTask("PW.ETL", msgError, System.Diagnostics.EventLogEntryType.Error, TaskId);
                throw new Exception(msgError);
            }
        }

        /// <summary>
        /// Parameterised reader; the same open-connection requirement applies to the returned
        /// DbDataReader.
        /// </summary>
        public DbDataReader ExecuteReader(string sqlText, ParameterList param)
        {
            try
            {
                if (!_dataAccess.Connected)
                    InternalOpenConnection(0);

                DbDataReader result = _dataAccess.ExecuteReader(sqlText, param);
                if (_dataAccess.DataBaseException != null)
                {
                    Exception ex = _dataAccess.DataBaseException;
                    string msgError = string.Format("Falha ao processar Método (ExecuteReader(sqlText, param)) Query '{0}': '{1}' - StackTrace: {2}.", sqlText, ex.Message, ex.StackTrace);
                    if (ex.InnerException != null) msgError += string.Format("InnerException: {0} - StackTrace: {1}.", ex.InnerException.Message, ex.InnerException.StackTrace);
                    ETLUtils.ETLWriteEventLogTask("PW.ETL", msgError, System.Diagnostics.EventLogEntryType.Error, TaskId);
                    throw new Exception(msgError);
                }

                return result;
            }
            catch (Exception ex)
            {
                string msgError = string.Format("Falha ao processar Método (ExecuteReader(sqlText, param)) Query '{0}': '{1}' - StackTrace: {2}.", sqlText, ex.Message, ex.StackTrace);
                if (ex.InnerException != null) msgError += string.Format("InnerException: {0} - StackTrace: {1}.", ex.InnerException.Message, ex.InnerException.StackTrace);
                ETLUtils.ETLWriteEventLogTask("PW.ETL", msgError, System.Diagnostics.EventLogEntryType.Error, TaskId);
                throw new Exception(msgError);
            }
        }

        /// <summary>
        /// Commits through the wrapped object without opening first, so it acts only on a
        /// transaction that is already on the shared connection.
        /// </summary>
        public void Commit()
        {
            try
            {
                _dataAccess.Commit();
                if (_dataAccess.DataBaseException != null)
                {
                    Exception ex = _dataAccess.DataBaseException;
                    string msgError = string.Format("Falha no Commit: '{0}'- StackTrace: {1}.", ex.Message, ex.StackTrace);
                    if (ex.InnerException != null) msgError += string.Format("InnerException: {0} - StackTrace: {1}.", ex.InnerException.Message, ex.InnerException.StackTrace);
                    ETLUtils.ETLWriteEventLogTask("PW.ETL", msgError, System.Diagnostics.EventLogEntryType.Error, TaskId);
                    throw new Exception(msgError);
                }
            }
            catch (Exception ex)
            {
                string msgError = string.Format("Falha no Commit: '{0}'- StackTrace: {1}.", ex.Message, ex.StackTrace);
                if (ex.InnerException != null) msgError += string.Format("InnerException: {0} - StackTrace: {1}.", ex.InnerException.Message, ex.InnerException.StackTrace);
                ETLUtils.ETLWriteEventLogTask("PW.ETL", msgError, System.Diagnostics.EventLogEntryType.Error, TaskId);
                throw new Exception(msgError);
            }
        }

        /// <summary>
        /// Rolls back through the wrapped object without opening first. A reported failure is
        /// logged and rethrown wrapped twice, as in Commit.
        /// </summary>
        public void Rollback()
        {
            try
            {
                
                _dataAccess.Rollback();
                if (_dataAccess.DataBaseException != null)
                {
                    Exception ex = _dataAccess.DataBaseException;
                    string msgError = string.Format("Falha no Rolback: '{0}'- StackTrace: {1}.", ex.Message, ex.StackTrace);
                    if (ex.InnerException != null) msgError += string.Format("InnerException: {0} - StackTrace: {1}.", ex.InnerException.Message, ex.InnerException.StackTrace);
                    ETLUtils.ETLWriteEventLogTask("PW.ETL", msgError, System.Diagnostics.EventLogEntryType.Error, TaskId);
                    throw new Exception(msgError);
                }
            }
            catch (Exception ex)
            {
                string msgError = string.Format("Falha no Rolback: '{0}'- StackTrace: {1}.", ex.Message, ex.StackTrace);
                if (ex.InnerException != null) msgError += string.Format("InnerException: {0} - StackTrace: {1}.", ex.InnerException.Message, ex.InnerException.StackTrace);
                ETLUtils.ETLWriteEventLogTask("PW.ETL", msgError, System.Diagnostics.EventLogEntryType.Error, TaskId);
                throw new Exception(msgError);
            }
        }

        #endregion

        #region ICloneable Members

        /// <summary>
        /// Explicit interface member, reachable only through an ICloneable reference. It yields an
        /// unopened copy that the first operation opens on demand.
        /// </summary>
        object ICloneable.Clone()
        {
            // A new ServerDataAccess gives the clone its own connection and transaction, so the
            // original and the clone do not share state.
            ServerDataAccess dataAccess = new ServerDataAccess();
            dataAccess.ConnectionString = _dataAccess.ConnectionString;
            // Copying the database type keeps DatabaseType and GetDatabaseParamChar consistent on
            // the clone before it connects.
            dataAccess.DatabaseType = _dataAccess.DatabaseType;

            // tableOwner is copied because the clone never passes through the file path that sets
            // it; the task id goes through TaskId, so a null becomes empty.
            return new ETLServerDataAccess(dataAccess, TaskId) { tableOwner = this.tableOwner };
        }

        /// <summary>
        /// Draws the next 64-bit value for a column. Unlike NextVal it has no retry loop; only the
        /// on-demand open retries.
        /// </summary>
        public long GetNextValTable(string tableName, string coluns)
        {
            try
            {
                if (!_dataAccess.Connected)
                    InternalOpenConnection(0);

                // The sequence name joins the table and column with an underscore, for example
                // "ORDERS" and "ID" give "ORDERS_ID", and the same table and column are also
                // passed to NextVal64.
                long result = _dataAccess.NextVal64(string.Format("{0}_{1}", tableName, coluns), tableName, coluns);
                if (_dataAccess.DataBaseException != null)
                {
                    Exception ex = _dataAccess.DataBaseException;
                    string msgError = string.Format("Falha ao processar Método GetNextValTable. Query '{0}': '{1}' - (GetNextValTable)- StackTrace: {2}.", tableName + "(coluns: " + coluns + ")", ex.Message, ex.StackTrace);
                    if (ex.InnerException != null) msgError += string.Format("InnerException: {0} - StackTrace: {1}.", ex.InnerException.Message, ex.InnerException.StackTrace);
                    ETLUtils.ETLWriteEventLogTask("PW.ETL", msgError, System.Diagnostics.EventLogEntryType.Error, TaskId);
                    throw new Exception(msgError);
                }
                return result;
            }
            catch (Exception ex)
            {
                string msgError = string.Format("Falha ao processar Método GetNextValTable. Query '{0}': '{1}' - (GetNextValTable)- StackTrace: {2}.", tableName + "(coluns: " + coluns + ")", ex.Message, ex.StackTrace);
                if (ex.InnerException != null) msgError += string.Format("InnerException: {0} - StackTrace: {1}.", ex.InnerException.Message, ex.InnerException.StackTrace);
                ETLUtils.ETLWriteEventLogTask("PW.ETL", msgError, System.Diagnostics.EventLogEntryType.Error, TaskId);
                throw new Exception(msgError);
            }
        }

        #endregion ICloneable Members
        #endregion Métodos
    }


}
