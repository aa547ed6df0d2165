/*
 * Defines two typed DataSets, one for a job's log rows and one for its error rows, each with a
 * single typed table and a typed row class. The public constructors build the typed table
 * directly. The deserialization constructors let DataSet rebuild its tables and then call Typed,
 * which swaps in a typed table with the same rows so the typed table properties can cast. Rows are
 * created through NewRowFromBuilder, so NewRow, Clone and Copy keep the typed classes.
 */
using System;
using System.Data;
using System.Runtime.Serialization;

namespace Zallavel.Software.ETL.EXT.Common.Extracao
{
    /// <summary>
    /// DataSet tipado do detalhamento do log de uma tarefa (ETL_SCHEDULER_JOBLOG).
    /// </summary>
    [Serializable]
    public class ETLLogDetailDataSet : DataSet
    {
        public ETLLogDetailDataSet()
        {
            DataSetName = "ETLLogDetailDataSet";
            Tables.Add(new ETL_SCHEDULER_JOBLOGDataTable());
        }

        protected ETLLogDetailDataSet(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
            // The detail set reuses the error set's helper to replace its deserialized table.
            ETLLogErrosDataSet.Typed<ETL_SCHEDULER_JOBLOGDataTable>(this, "ETL_SCHEDULER_JOBLOG");
        }

        public ETL_SCHEDULER_JOBLOGDataTable ETL_SCHEDULER_JOBLOG
        {
            // Throws InvalidCastException if the table is still a plain DataTable, and yields null
            // if no table with that name exists.
            get { return (ETL_SCHEDULER_JOBLOGDataTable)Tables["ETL_SCHEDULER_JOBLOG"]; }
        }

        [Serializable]
        public class ETL_SCHEDULER_JOBLOGDataTable : DataTable
        {
            public ETL_SCHEDULER_JOBLOGDataTable()
                : base("ETL_SCHEDULER_JOBLOG")
            {
                Columns.Add("ESJ_ID", typeof(string));
                Columns.Add("SCD_TASKID", typeof(string));
                Columns.Add("ESJ_STARTDATE", typeof(DateTime));
                Columns.Add("ESJ_REQUESTDATE", typeof(DateTime));
                Columns.Add("ESJ_ENDDATE", typeof(DateTime));
                Columns.Add("ESJ_LOGINFO", typeof(byte[]));
                // The key is composite: two rows with the same ESJ_ID and SCD_TASKID pair cannot
                // coexist, and adding the second throws ConstraintException.
                PrimaryKey = new[] { Columns["ESJ_ID"], Columns["SCD_TASKID"] };
            }

            protected ETL_SCHEDULER_JOBLOGDataTable(SerializationInfo info, StreamingContext context)
                : base(info, context)
            {
            }

            public ETL_SCHEDULER_JOBLOGRow NewETL_SCHEDULER_JOBLOGRow()
            {
                // NewRow goes through NewRowFromBuilder below, so this cast holds for every row
                // created by this table.
                return (ETL_SCHEDULER_JOBLOGRow)NewRow();
            }

            protected override DataRow NewRowFromBuilder(DataRowBuilder builder)
            {
                return new ETL_SCHEDULER_JOBLOGRow(builder);
            }

            protected override Type GetRowType()
            {
                return typeof(ETL_SCHEDULER_JOBLOGRow);
            }

            /// <summary>
            /// Clone and Copy call this, so their results stay typed and keep the declared columns.
            /// </summary>
            protected override DataTable CreateInstance()
            {
                return new ETL_SCHEDULER_JOBLOGDataTable();
            }
        }

        public class ETL_SCHEDULER_JOBLOGRow : DataRow
        {
            internal ETL_SCHEDULER_JOBLOGRow(DataRowBuilder builder)
                : base(builder)
            {
            }

            /// <summary>
            /// These getters cast directly, so reading a column that holds DBNull throws
            /// InvalidCastException; call IsNull first.
            /// </summary>
            public string ESJ_ID { get { return (string)this["ESJ_ID"]; } set { this["ESJ_ID"] = value; } }
            public string SCD_TASKID { get { return (string)this["SCD_TASKID"]; } set { this["SCD_TASKID"] = value; } }
            public DateTime ESJ_STARTDATE { get { return (DateTime)this["ESJ_STARTDATE"]; } set { this["ESJ_STARTDATE"] = value; } }
            public DateTime ESJ_REQUESTDATE { get { return (DateTime)this["ESJ_REQUESTDATE"]; } set { this["ESJ_REQUESTDATE"] = value; } }
            public DateTime ESJ_ENDDATE { get { return (DateTime)this["ESJ_ENDDATE"]; } set { this["ESJ_ENDDATE"] = value; } }
            public byte[] ESJ_LOGINFO { get { return (byte[])this["ESJ_LOGINFO"]; } set { this["ESJ_LOGINFO"] = value; } }
        }
    }

    /// <summary>
    /// DataSet tipado dos erros de uma tarefa (ETL_SCHEDULER_ERROS_LOG).
    /// </summary>
    [Serializable]
    public class ETLLogErrosDataSet : DataSet
    {
        public ETLLogErrosDataSet()
        {
            DataSetName = "ETLLogErrosDataSet";
            Tables.Add(new ETL_SCHEDULER_ERROS_LOGDataTable());
        }

        protected ETLLogErrosDataSet(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
            Typed<ETL_SCHEDULER_ERROS_LOGDataTable>(this, "ETL_SCHEDULER_ERROS_LOG");
        }

        /// <summary>
        /// Depois da desserialização, troca a tabela comum pela tabela tipada com as mesmas linhas.
        /// </summary>
        internal static void Typed<T>(DataSet dataSet, string tableName) where T : DataTable, new()
        {
            DataTable plain = dataSet.Tables[tableName];
            // Does nothing when the table is absent or already typed, so calling this twice is
            // harmless.
            if (plain == null || plain is T)
                return;
            // The new instance brings the declared columns and primary key before any rows are
            // merged in.
            T typed = new T();
            // Merge copies the rows with their values and row states; rows that share a primary
            // key are combined rather than duplicated.
            typed.Merge(plain);
            // The plain table must be removed before the typed one is added, because adding first
            // would clash on the table name and throw DuplicateNameException.
            dataSet.Tables.Remove(plain);
            dataSet.Tables.Add(typed);
        }

        public ETL_SCHEDULER_ERROS_LOGDataTable ETL_SCHEDULER_ERROS_LOG
        {
            get { return (ETL_SCHEDULER_ERROS_LOGDataTable)Tables["ETL_SCHEDULER_ERROS_LOG"]; }
        }

        [Serializable]
        public class ETL_SCHEDULER_ERROS_LOGDataTable : DataTable
        {
            public ETL_SCHEDULER_ERROS_LOGDataTable()
                : base("ETL_SCHEDULER_ERROS_LOG")
            {
                Columns.Add("ESE_ID", typeof(string));
                Columns.Add("SCD_TASKID", typeof(string));
                Columns.Add("SCD_ID", typeof(string));
                Columns.Add("ESE_ORIGEM", typeof(string));
                Columns.Add("ESE_POSSICAO", typeof(string));
                Columns.Add("ESE_ERRO", typeof(string));
                Columns.Add("ESE_DADO_ORIG", typeof(byte[]));
                Columns.Add("ESE_STATUS", typeof(string));
                // ESE_ID alone is the key, so many error rows can belong to the same task.
                PrimaryKey = new[] { Columns["ESE_ID"] };
            }

            protected ETL_SCHEDULER_ERROS_LOGDataTable(SerializationInfo info, StreamingContext context)
                : base(info, context)
            {
            }

            public ETL_SCHEDULER_ERROS_LOGRow NewETL_SCHEDULER_ERROS_LOGRow()
            {
                return (ETL_SCHEDULER_ERROS_LOGRow)NewRow();
            }

            protected override DataRow NewRowFromBuilder(DataRowBuilder builder)
            {
                return new ETL_SCHEDULER_ERROS_LOGRow(builder);
            }

            protected override Type GetRowType()
            {
                return typeof(ETL_SCHEDULER_ERROS_LOGRow);
            }

            protected override DataTable CreateInstance()
            {
                return new ETL_SCHEDULER_ERROS_LOGDataTable();
            }
        }

        public class ETL_SCHEDULER_ERROS_LOGRow : DataRow
        {
            internal ETL_SCHEDULER_ERROS_LOGRow(DataRowBuilder builder)
                : base(builder)
            {
            }

            public string ESE_ID { get { return (string)this["ESE_ID"]; } set { this["ESE_ID"] = value; } }
            public string SCD_TASKID { get { return (string)this["SCD_TASKID"]; } set { this["SCD_TASKID"] = value; } }
            /// <summary>
            /// Unlike the detail row, these getters use 'as', so DBNull reads back as null, and
            /// this setter also turns null into DBNull.
            /// </summary>
            public string SCD_ID { get { return this["SCD_ID"] as string; } set { this["SCD_ID"] = (object)value ?? DBNull.Value; } }
            public string ESE_ORIGEM { get { return this["ESE_ORIGEM"] as string; } set { this["ESE_ORIGEM"] = value; } }
            public string ESE_POSSICAO { get { return this["ESE_POSSICAO"] as string; } set { this["ESE_POSSICAO"] = value; } }
            public string ESE_ERRO { get { return this["ESE_ERRO"] as string; } set { this["ESE_ERRO"] = value; } }
            public byte[] ESE_DADO_ORIG { get { return this["ESE_DADO_ORIG"] as byte[]; } set { this["ESE_DADO_ORIG"] = value; } }
            public string ESE_STATUS { get { return this["ESE_STATUS"] as string; } set { this["ESE_STATUS"] = value; } }
        }
    }
}
