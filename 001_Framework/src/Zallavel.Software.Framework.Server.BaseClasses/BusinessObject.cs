/*
 * Wraps one database table, named by DatabaseObject, as a designer component that reads rows with
 * GetRecords and writes a changed DataSet back with ApplyChanges. Each of the two calls opens its
 * own framework database connection and closes it in a finally block, so no connection is kept
 * between calls. Setting BusinessServer registers the instance with that server, which is how
 * BusinessServer.GetBusinessObject later finds it by BusinessObjectId. BusinessObject only adds
 * constructors.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Data;
using Zallavel.Software.Framework.BaseClasses;

namespace Zallavel.Software.Framework.Server.BaseClasses
{
    /// <summary>
    /// Objeto de negócio: uma tabela do banco do framework (DatabaseObject) lida com GetRecords e gravada com ApplyChanges.
    /// </summary>
    public class CustomBusinessObject : Component, ISupportInitialize
    {
        private BusinessServer _businessServer;

        /// <summary>
        /// The collection properties have private setters, so they are created here for designer
        /// code to add items to them.
        /// </summary>
        public CustomBusinessObject()
        {
            ParameterList = new ParameterList();
            BusinessListUnitAlias = new StringCollection();
            CustomerListAlias = new StringCollection();
            PrimaryKeyFields = new StringCollection();
            Aggregations = new List<AggregationObject>();
        }

        #region Propriedades do Designer
        public string AutoIncField { get; set; }
        public StringCollection BusinessListUnitAlias { get; private set; }
        public string BusinessObjectId { get; set; }
        public bool ContinueOnError { get; set; }
        public StringCollection CustomerListAlias { get; private set; }
        public string DatabaseObject { get; set; }
        public bool MasterBusinessObject { get; set; }
        public CustomBusinessObject ParentBusinessObject { get; set; }
        public StringCollection PrimaryKeyFields { get; private set; }
        public bool ReadOnly { get; set; }
        public bool SameTransaction { get; set; }
        public bool SQLDistinct { get; set; }
        public string TableAlias { get; set; }
        public bool Transaction { get; set; }
        public List<AggregationObject> Aggregations { get; private set; }

        /// <summary>
        /// The setter casts this to BusinessObject, so assigning a non-null server to a plain
        /// CustomBusinessObject throws InvalidCastException; setting null clears the reference
        /// without taking the object out of the old server's list.
        /// </summary>
        public BusinessServer BusinessServer
        {
            get { return _businessServer; }
            set
            {
                _businessServer = value;
                if (value != null)
                    value.AddBusinessObject((BusinessObject)this);
            }
        }
        #endregion

        public ParameterList ParameterList { get; set; }
        /// <summary>
        /// When null, or when MetadataOnly is false, GetRecords reads rows filtered by
        /// ParameterList.
        /// </summary>
        public BusinessObjectInfo BusinessObjectInfo { get; set; }

        void ISupportInitialize.BeginInit()
        {
        }

        void ISupportInitialize.EndInit()
        {
        }


        /// <summary>
        /// Linhas da tabela filtradas por ParameterList (só a estrutura com BusinessObjectInfo.MetadataOnly).
        /// </summary>
        public DataSet GetRecords()
        {
            ServerDataAccess sda = DataUtils.OpenFrameworkDatabase();
            try
            {
                bool metadata = BusinessObjectInfo != null && BusinessObjectInfo.MetadataOnly;
                // Example: SQLDistinct true, DatabaseObject "PWF_USER" and MetadataOnly true give
                // "SELECT DISTINCT * FROM PWF_USER WHERE 1=0", which returns the columns and no
                // rows.
                string sql = string.Format("SELECT {0}* FROM {1}{2}", SQLDistinct ? "DISTINCT " : "", DatabaseObject, metadata ? " WHERE 1=0" : "");
                // In metadata mode no ParameterList is passed, so the WHERE 1=0 query is not
                // filtered further.
                DataTable table = sda.Select(DatabaseObject, sql, metadata ? null : ParameterList);
                // Select reports failures through DataBaseException rather than throwing, so the
                // error is checked here and rethrown as a BusinessException.
                if (sda.DataBaseException != null)
                    throw new BusinessException(sda.DataBaseException.Message, sda.DataBaseException);
                DataSet data = new DataSet();
                data.Tables.Add(table);
                return data;
            }
            finally
            {
                sda.CloseConnection();
            }
        }

        /// <summary>
        /// Grava as linhas incluídas, alteradas e excluídas; as falhas voltam na tabela "TableError" de data.
        /// </summary>
        public void ApplyChanges(DataSet data, ref bool success)
        {
            // A table named like DatabaseObject is preferred; otherwise the first table is used
            // and renamed, and an empty DataSet makes data.Tables[0] throw.
            DataTable table = data.Tables.Contains(DatabaseObject) ? data.Tables[DatabaseObject] : data.Tables[0];
            table.TableName = DatabaseObject;
            // GUIDs are filled only into string key columns, and only for added rows whose key is
            // still null, so keys the client already set are kept.
            if (!string.IsNullOrEmpty(AutoIncField) && table.Columns.Contains(AutoIncField) && table.Columns[AutoIncField].DataType == typeof(string))
                foreach (DataRow row in table.Rows)
                    if (row.RowState == DataRowState.Added && row.IsNull(AutoIncField))
                        row[AutoIncField] = Utils.NewGuid();
            ServerDataAccess sda = DataUtils.OpenFrameworkDatabase();
            try
            {
                // Success depends only on whether the returned error table has rows.
                DataTable errors = sda.BatchUpdate(table);
                success = errors.Rows.Count == 0;
                if (!success)
                {
                    // An earlier "TableError" is removed first because adding a second table of
                    // the same name would throw.
                    if (data.Tables.Contains("TableError"))
                        data.Tables.Remove("TableError");
                    data.Tables.Add(errors);
                }
            }
            finally
            {
                sda.CloseConnection();
            }
        }

        /// <summary>
        /// A null lease keeps the remoted object alive for as long as the process lives.
        /// </summary>
        public override object InitializeLifetimeService()
        {
            return null;
        }
    }

    public class BusinessObject : CustomBusinessObject
    {
        public BusinessObject()
        {
        }

        /// <summary>
        /// Adding to the container ties this object's disposal to the container's.
        /// </summary>
        public BusinessObject(IContainer container)
        {
            container.Add(this);
        }
    }
}
