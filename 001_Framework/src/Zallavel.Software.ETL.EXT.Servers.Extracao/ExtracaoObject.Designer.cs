namespace Zallavel.Software.ETL.EXT.Servers.Extracao {
    partial class ExtracaoObject {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing) {
            if (disposing && (components != null)) {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Component Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent() {
            this.components = new System.ComponentModel.Container();
            this.boExtracao = new Zallavel.Software.Framework.Server.BaseClasses.BusinessObject(this.components);
            this.boETLSchedulerJob = new Zallavel.Software.Framework.Server.BaseClasses.BusinessObject(this.components);
            this.boETLSchedulerJobParam = new Zallavel.Software.Framework.Server.BaseClasses.BusinessObject(this.components);
            this.boETLSchedulerJobLog = new Zallavel.Software.Framework.Server.BaseClasses.BusinessObject(this.components);
            this.boETLSchedulerJobErrosLog = new Zallavel.Software.Framework.Server.BaseClasses.BusinessObject(this.components);
            this.boPridenorConnector = new Zallavel.Software.Framework.Server.BaseClasses.BusinessObject(this.components);

            ((System.ComponentModel.ISupportInitialize)(this.boExtracao)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.boETLSchedulerJob)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.boETLSchedulerJobParam)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.boETLSchedulerJobLog)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.boETLSchedulerJobErrosLog)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.boPridenorConnector)).BeginInit();
            // 
            // boExtracao
            // 
            this.boExtracao.AutoIncField = "ID";
            this.boExtracao.BusinessListUnitAlias.AddRange(new string[] {
            "BUS_ID",
            "BUS_ID",
            "BUS_ID"});
            this.boExtracao.BusinessObjectId = "CamposEntrada";
            this.boExtracao.BusinessServer = this;
            this.boExtracao.ContinueOnError = false;
            this.boExtracao.CustomerListAlias.AddRange(new string[] {
            "CUS_ID",
            "CUS_ID",
            "CUS_ID"});
            this.boExtracao.DatabaseObject = "CamposEntrada";
            this.boExtracao.MasterBusinessObject = false;
            this.boExtracao.ParentBusinessObject = null;
            this.boExtracao.PrimaryKeyFields.AddRange(new string[] {
            "ID"});
            this.boExtracao.ReadOnly = false;
            this.boExtracao.SameTransaction = false;
            this.boExtracao.SQLDistinct = false;
            this.boExtracao.TableAlias = "CAMPOSENTRADA";
            this.boExtracao.Transaction = true;
            // 
            // boETLSchedulerJob
            // 
            Zallavel.Software.Framework.BaseClasses.AggregationObject aggregationObject1 = new Zallavel.Software.Framework.BaseClasses.AggregationObject();
            Zallavel.Software.Framework.BaseClasses.AggregationFilter aggregationFilter1 = new Zallavel.Software.Framework.BaseClasses.AggregationFilter();
            Zallavel.Software.Framework.BaseClasses.AggregationFilterField aggregationFilterField1 = new Zallavel.Software.Framework.BaseClasses.AggregationFilterField();
            Zallavel.Software.Framework.BaseClasses.AggregationFilterField aggregationFilterField2 = new Zallavel.Software.Framework.BaseClasses.AggregationFilterField();
            aggregationFilterField1.Name = "ETL_SCHEDULER_LOG_PARAM.ESL_ID";
            aggregationFilter1.SourceField = aggregationFilterField1;
            aggregationFilterField2.Name = "ETL_SCHEDULER_LOG.ESL_ID";
            aggregationFilter1.TargetField = aggregationFilterField2;
            aggregationObject1.AggregationFilter.Add(aggregationFilter1);
            aggregationObject1.ReferencedTable = "ETL_SCHEDULER_LOG";
            aggregationObject1.ReferencedTableAlias = "ETL_SCHEDULER_LOG";
            this.boETLSchedulerJob.Aggregations.Add(aggregationObject1);
            this.boETLSchedulerJob.AutoIncField = "ESL_ID";
            this.boETLSchedulerJob.BusinessListUnitAlias.AddRange(new string[] {
            "BUS_ID",
            "BUS_ID",
            "BUS_ID"});
            this.boETLSchedulerJob.BusinessObjectId = "ETL_SCHEDULER_LOG";
            this.boETLSchedulerJob.BusinessServer = this;
            this.boETLSchedulerJob.ContinueOnError = false;
            this.boETLSchedulerJob.CustomerListAlias.AddRange(new string[] {
            "CUS_ID",
            "CUS_ID",
            "CUS_ID"});
            this.boETLSchedulerJob.DatabaseObject = "ETL_SCHEDULER_LOG";
            this.boETLSchedulerJob.MasterBusinessObject = true;
            this.boETLSchedulerJob.ParentBusinessObject = null;
            this.boETLSchedulerJob.PrimaryKeyFields.AddRange(new string[] {
            "ESL_ID"});
            this.boETLSchedulerJob.ReadOnly = false;
            this.boETLSchedulerJob.SameTransaction = false;
            this.boETLSchedulerJob.SQLDistinct = false;
            this.boETLSchedulerJob.TableAlias = "ETL_SCHEDULER_LOG";
            this.boETLSchedulerJob.Transaction = true;
            // 
            // boETLSchedulerJobParam
            // 
            this.boETLSchedulerJobParam.AutoIncField = "ESP_ID";
            this.boETLSchedulerJobParam.BusinessListUnitAlias.AddRange(new string[] {
            "BUS_ID",
            "BUS_ID",
            "BUS_ID"});
            this.boETLSchedulerJobParam.BusinessObjectId = "ETL_SCHEDULER_LOG_PARAM";
            this.boETLSchedulerJobParam.BusinessServer = this;
            this.boETLSchedulerJobParam.ContinueOnError = false;
            this.boETLSchedulerJobParam.CustomerListAlias.AddRange(new string[] {
            "CUS_ID",
            "CUS_ID",
            "CUS_ID"});
            this.boETLSchedulerJobParam.DatabaseObject = "ETL_SCHEDULER_LOG_PARAM";
            this.boETLSchedulerJobParam.MasterBusinessObject = false;
            this.boETLSchedulerJobParam.ParentBusinessObject = ((Zallavel.Software.Framework.Server.BaseClasses.CustomBusinessObject)(this.boETLSchedulerJob));
            this.boETLSchedulerJobParam.PrimaryKeyFields.AddRange(new string[] {
            "ESP_ID"});
            this.boETLSchedulerJobParam.ReadOnly = false;
            this.boETLSchedulerJobParam.SameTransaction = false;
            this.boETLSchedulerJobParam.SQLDistinct = false;
            this.boETLSchedulerJobParam.TableAlias = "ETL_SCHEDULER_LOG_PARAM";
            this.boETLSchedulerJobParam.Transaction = true;
            // 
            // boETLSchedulerJobLog
            // 
            this.boETLSchedulerJobLog.AutoIncField = null;
            this.boETLSchedulerJobLog.BusinessListUnitAlias.AddRange(new string[] {
            "BUS_ID",
            "BUS_ID",
            "BUS_ID"});
            this.boETLSchedulerJobLog.BusinessObjectId = "ETL_SCHEDULER_JOBLOG";
            this.boETLSchedulerJobLog.BusinessServer = this;
            this.boETLSchedulerJobLog.ContinueOnError = false;
            this.boETLSchedulerJobLog.CustomerListAlias.AddRange(new string[] {
            "CUS_ID",
            "CUS_ID",
            "CUS_ID"});
            this.boETLSchedulerJobLog.DatabaseObject = "ETL_SCHEDULER_JOBLOG";
            this.boETLSchedulerJobLog.MasterBusinessObject = false;
            this.boETLSchedulerJobLog.ParentBusinessObject = null;
            this.boETLSchedulerJobLog.PrimaryKeyFields.AddRange(new string[] {
            "ESJ_ID",
            "SCD_TASKID"});
            this.boETLSchedulerJobLog.ReadOnly = false;
            this.boETLSchedulerJobLog.SameTransaction = false;
            this.boETLSchedulerJobLog.SQLDistinct = false;
            this.boETLSchedulerJobLog.TableAlias = "ETL_SCHEDULER_JOBLOG";
            this.boETLSchedulerJobLog.Transaction = true;
            // 
            // boETLSchedulerJobErrosLog
            // 
            this.boETLSchedulerJobErrosLog.AutoIncField = null;
            this.boETLSchedulerJobErrosLog.BusinessListUnitAlias.AddRange(new string[] {
            "BUS_ID"});
            this.boETLSchedulerJobErrosLog.BusinessObjectId = "ETL_SCHEDULER_ERROS_LOG";
            this.boETLSchedulerJobErrosLog.BusinessServer = this;
            this.boETLSchedulerJobErrosLog.ContinueOnError = false;
            this.boETLSchedulerJobErrosLog.CustomerListAlias.AddRange(new string[] {
            "CUS_ID"});
            this.boETLSchedulerJobErrosLog.DatabaseObject = "ETL_SCHEDULER_ERROS_LOG";
            this.boETLSchedulerJobErrosLog.MasterBusinessObject = false;
            this.boETLSchedulerJobErrosLog.ParentBusinessObject = null;
            this.boETLSchedulerJobErrosLog.PrimaryKeyFields.AddRange(new string[] {
            "ESE_ID"});
            this.boETLSchedulerJobErrosLog.ReadOnly = false;
            this.boETLSchedulerJobErrosLog.SameTransaction = false;
            this.boETLSchedulerJobErrosLog.SQLDistinct = false;
            this.boETLSchedulerJobErrosLog.TableAlias = "ETL_SCHEDULER_ERROS_LOG";
            this.boETLSchedulerJobErrosLog.Transaction = true;
            // 
            // boPridenorConnector
            // 
            this.boPridenorConnector.AutoIncField = "ESC_ID";
            this.boPridenorConnector.BusinessObjectId = "ETL_PRIDENOR_CONNECTOR";
            this.boPridenorConnector.BusinessServer = this;
            this.boPridenorConnector.ContinueOnError = false;
            this.boPridenorConnector.CustomerListAlias.AddRange(new string[] {
            "CUS_ID",
            "CUS_ID",
            "CUS_ID",
            "CUS_ID"});
            this.boPridenorConnector.DatabaseObject = "ETL_PRIDENOR_CONNECTOR";
            this.boPridenorConnector.MasterBusinessObject = false;
            this.boPridenorConnector.ParentBusinessObject = null;
            this.boPridenorConnector.PrimaryKeyFields.AddRange(new string[] {
            "ESC_ID"});
            this.boPridenorConnector.ReadOnly = false;
            this.boPridenorConnector.SameTransaction = false;
            this.boPridenorConnector.SQLDistinct = false;
            this.boPridenorConnector.TableAlias = "ETL_PRIDENOR_CONNECTOR";
            this.boPridenorConnector.Transaction = true;

            ((System.ComponentModel.ISupportInitialize)(this.boExtracao)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.boETLSchedulerJob)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.boETLSchedulerJobParam)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.boETLSchedulerJobLog)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.boETLSchedulerJobErrosLog)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.boPridenorConnector)).EndInit();

        }

        #endregion

        private Zallavel.Software.Framework.Server.BaseClasses.BusinessObject boETLSchedulerJob;
        private Zallavel.Software.Framework.Server.BaseClasses.BusinessObject boETLSchedulerJobParam;
        private Zallavel.Software.Framework.Server.BaseClasses.BusinessObject boETLSchedulerJobLog;
        private Zallavel.Software.Framework.Server.BaseClasses.BusinessObject boExtracao;
        private Zallavel.Software.Framework.Server.BaseClasses.BusinessObject boETLSchedulerJobErrosLog;
        private Zallavel.Software.Framework.Server.BaseClasses.BusinessObject boPridenorConnector;
    }
}
