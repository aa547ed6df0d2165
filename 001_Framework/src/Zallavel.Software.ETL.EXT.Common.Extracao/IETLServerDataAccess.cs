/*
 * Declares the ETL's database kinds, its exception type, and the data-access contract the
 * extraction engine and connectors rely on. That contract covers connecting, running SQL with
 * ParameterList filters, batch-loading DataTables, reading sequence values, and committing or
 * rolling back.
 */
using System;
using System.Collections.Specialized;
using System.Data;
using System.Data.Common;
using Zallavel.Software.Framework.BaseClasses;

namespace Zallavel.Software.ETL.EXT.Common.Extracao
{
    /// <summary>
    /// Tipos de banco de dados do ETL (mesmos nomes e valores de DatabaseType do framework).
    /// </summary>
    public enum ETLDatabaseType
    {
        /// <summary>
        /// The numbers are explicit, so a stored or cast integer keeps naming the same database
        /// kind; changing them changes that mapping.
        /// </summary>
        Mssql = 0,
        Oracle = 1,
        MySql = 2,
        ODBC = 3
    }

    [Serializable]
    public class ETLException : Exception
    {
        /// <summary>
        /// There is only a message constructor, with no inner-exception overload.
        /// </summary>
        public ETLException(string message)
            : base(message)
        {
        }
    }

    /// <summary>
    /// Acesso a dados usado pelo motor de extração e pelos conectores.
    /// </summary>
    public interface IETLServerDataAccess
    {
        /// <summary>
        /// There are two ways to connect: a database kind plus a connection string, or a connection
        /// file. CreateNewDataAccess also takes a connection file and returns another
        /// IETLServerDataAccess.
        /// </summary>
        void ConnectToDatabase(ETLDatabaseType etlDdatabaseType, string connectionString);
        void ConnectToDatabase(string connectionFile);
        IETLServerDataAccess CreateNewDataAccess(string connectionFile);
        string TableOwner { get; }
        void CloseConnection();
        ETLDatabaseType DatabaseType { get; }
        bool Connected { get; }
        DbConnection Connection { get; }
        string TaskId { get; }
        string GetDatabaseParamChar();
        void ClearPool(string taskId);
        void OpenConnection();
        DataTable GetTableStructure(string tableName);
        DbCommand CreateCommand(string sqlText);
        DbCommand AddParameter(DbCommand command, ParameterList param);
        void AddWhereClause(DbCommand command, ParameterList paramList);
        int ExecuteNonQuery(string sqlText, ParameterList paramList);
        object ExecuteScalar(string sqlText);
        object ExecuteScalar(string sqlText, ParameterList param);
        /// <summary>
        /// Batch reports a bool, BatchUpdate and BatchInsert return DataTables, and
        /// BatchInsertOracle returns an int; only BatchInsert takes a continueOnError flag.
        /// </summary>
        bool Batch(DataTable table, string tableName, int batchSize);
        DataTable BatchUpdate(DataTable table);
        int BatchInsertOracle(DataTable changeTable);
        DataTable BatchInsert(DataTable changeTable, bool continueOnError);
        int NextVal(string sequenceName, string tableName, string field);
        DataTable Select(string tableName, string sqlText);
        DataTable Select(string tableName, string sqlText, ParameterList param);
        DataTable Select(string tableName, string sqlText, StringCollection strColumn);
        DataTable Select(string tableName, string sqlText, ParameterList param, OrderFieldsList OrderFieldList);
        DataTable Select(string tableName, string sqlText, string sqlTextWithParameters, StringCollection keyFieldList, ParameterList ParameterList);
        /// <summary>
        /// These overloads differ in return type: a single field and value gives a DataTable, while
        /// parallel arrays of names and values give a bool.
        /// </summary>
        DataTable Exists(string tableName, string fieldsName, object fieldsValue);
        bool Exists(string tableName, string[] fieldsName, object[] fieldsValue);
        bool Exists(string tableName, string[] fieldsName, string[] fieldsValue);
        int Execute(string sqlText);
        int Execute(string sqlText, ParameterList param);
        DbDataReader ExecuteReader(string sqlText);
        DbDataReader ExecuteReader(string sqlText, ParameterList param);
        /// <summary>
        /// Commit and Rollback take no arguments, so the transaction they end belongs to the
        /// instance itself rather than to a command passed in.
        /// </summary>
        void Commit();
        void Rollback();
        long GetNextValTable(string tableName, string coluns);
    }
}
