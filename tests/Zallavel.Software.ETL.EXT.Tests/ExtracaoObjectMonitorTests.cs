/*
 * Runs ExtracaoObject through the test server for the monitoring and PridenorConnector paths. Each
 * test works on its own configuration built by Configuracao: connection type, remote system,
 * mapping XML, serialized ETLParams and a panel row, all keyed by one random id. Tests then add
 * log, error, connector and assembly rows through Insere and check what the service returns for
 * the configuration's task. Disposing the configuration deletes the rows whose key ends with that
 * id from each table it lists.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using Xunit;
using Zallavel.Software.ETL.EXT.Common.Connectors.WebService;
using Zallavel.Software.ETL.EXT.Common.Extracao;
using Zallavel.Software.ETL.EXT.Servers.Extracao;
using Zallavel.Software.Framework.BaseClasses;
using Zallavel.Software.Framework.Server.BaseClasses;

namespace Zallavel.Software.ETL.EXT.Tests
{
    /// <summary>
    /// Uma configuração de extração (tipo de conexão, sistema remoto, mapeamento, parâmetros e painel) com ids novos.
    /// </summary>
    internal class Configuracao : IDisposable
    {
        /// <summary>
        /// Twelve upper-case hex characters. Each key is one letter plus this id, such as "C"+Id
        /// for the connection type and "T"+Id for the task, so every row can be found by suffix.
        /// </summary>
        internal readonly string Id = Guid.NewGuid().ToString("N").Substring(0, 12).ToUpper();
        internal readonly ServerDataAccess Sda = new ServerDataAccess();

        /// <summary>
        /// Rows are inserted parents first: connection type, remote system, mapping, remote system
        /// parameters, and finally the panel row that refers to them.
        /// </summary>
        internal Configuracao(ETLParams parametros, string status, string xml)
        {
            DataUtils.OpenDatabaseConnection(DataUtils.LoadDatabaseConfiguration("zallavel"), Sda);
            Insere("ETL_TYPE_CONNECTION", "ETC_ID", "C" + Id, "ETC_CODIGO", "RFC", "ETC_DESC", "SAP RFC");
            Insere("ETL_REMOTE_SYSTEM", "ERS_ID", "S" + Id, "ERS_DESC", "SAP " + Id);
            Insere("ETL_MAPPING", "ETM_ID", "M" + Id, "ETC_ID", "C" + Id, "ETM_CODIGO", "Mapa " + Id, "ETM_XML", xml, "ETM_VERSION", "2.0", "ETM_NOME_RFC", "Z_ETL_MATERIAIS", "ETM_NOME_RFC_AUX", "Z_AUX");
            Insere("ETL_REM_SYS_PARAM", "ESP_ID", "P" + Id, "ERS_ID", "S" + Id, "ETM_ID", "M" + Id, "ESP_PARAMS", Utils.SerializeObject(parametros));
            Insere("ETL_PAINEL_PROCESSO", "EPP_ID", "E" + Id, "ESP_ID", "P" + Id, "TASK_ID", "T" + Id, "TASK_OWNER", "ADMIN", "EPP_STATUS", status, "EPP_LOG_RESUMO", "Em execução");
        }

        /// <summary>
        /// Takes alternating column names and values, such as ("ERS_ID", "S1", "ERS_DESC", "x"); an
        /// odd count fails on the missing value. The row is built on an empty select of the table
        /// and must be written with no errors.
        /// </summary>
        internal void Insere(string tabela, params object[] colunasValores)
        {
            DataTable t = Sda.Select(tabela, string.Format("SELECT * FROM {0} WHERE 1=0", tabela));
            DataRow r = t.NewRow();
            for (int i = 0; i < colunasValores.Length; i += 2)
                r[(string)colunasValores[i]] = colunasValores[i + 1];
            t.Rows.Add(r);
            Assert.Equal(0, Sda.BatchInsert(t).Rows.Count);
        }

        internal string Task { get { return "T" + Id; } }

        public void Dispose()
        {
            // Each entry is a table name plus its key column, so one format string builds every
            // delete. Keys are matched by suffix because each one ends with the id.
            foreach (string t in new[] { "ETL_TYPE_CONNECTION WHERE ETC_ID", "ETL_REMOTE_SYSTEM WHERE ERS_ID", "ETL_MAPPING WHERE ETM_ID",
                "ETL_REM_SYS_PARAM WHERE ESP_ID", "ETL_PAINEL_PROCESSO WHERE EPP_ID", "ETL_PRIDENOR_CONNECTOR WHERE ESC_TASKID",
                "ETL_SCHEDULER_ERROS_LOG WHERE SCD_TASKID", "ETL_SCHEDULER_JOBLOG WHERE SCD_TASKID" })
                Sda.Execute(string.Format("DELETE FROM {0} LIKE '%{1}'", t, Id));
            Sda.CloseConnection();
        }
    }

    public class ExtracaoObjectMonitorTests
    {
        private const string Mapa = "<ExtracaoDataSet><Mapeamento><TabelaEntrada>LFA1</TabelaEntrada><CampoEntrada>LIFNR</CampoEntrada></Mapeamento>" +
            "<Mapeamento><TabelaEntrada>LFA1</TabelaEntrada><CampoEntrada>NAME1</CampoEntrada></Mapeamento>" +
            "<Mapeamento><TabelaEntrada>MARA</TabelaEntrada><CampoEntrada>MATNR</CampoEntrada></Mapeamento></ExtracaoDataSet>";

        /// <summary>
        /// The SAP logon is stored as job parameter RFCConnectionString, and the flag sets
        /// PridenorConnector.
        /// </summary>
        private static ETLParams Parametros(bool pridenor)
        {
            ETLParams p = new ETLParams { PridenorConnector = pridenor };
            JobParams conexao = new JobParams();
            conexao.AddJobParam(new JobParam { Name = "RFCConnectionString", Value = R3ConnectionTests.Logon });
            p.JobParameters.Add(conexao);
            return p;
        }

        [Fact]
        public void LogsErrosEProgresso()
        {
            using (Configuracao c = new Configuracao(Parametros(false), "2", Mapa))
            {
                ExtracaoObject eo = Servidor.Extracao();
                string sessao = Servidor.Sessao();
                // The task gets one job log row and three error rows: one with SCD_ID "A" and two
                // without an SCD_ID.
                c.Insere("ETL_SCHEDULER_JOBLOG", "ESJ_ID", "J" + c.Id, "SCD_TASKID", c.Task, "ESJ_STARTDATE", DateTime.Now, "ESJ_LOGINFO", Utils.SerializeObject(new[] { "linha" }));
                c.Insere("ETL_SCHEDULER_ERROS_LOG", "ESE_ID", "1" + c.Id, "SCD_TASKID", c.Task, "SCD_ID", "A", "ESE_ERRO", "erro A", "ESE_STATUS", "0");
                c.Insere("ETL_SCHEDULER_ERROS_LOG", "ESE_ID", "2" + c.Id, "SCD_TASKID", c.Task, "ESE_ERRO", "sem scd", "ESE_STATUS", "0");
                c.Insere("ETL_SCHEDULER_ERROS_LOG", "ESE_ID", "3" + c.Id, "SCD_TASKID", c.Task, "ESE_ERRO", "sem scd 2", "ESE_STATUS", "0");

                Assert.Equal(1, eo.GetLoadDetail(c.Task, sessao).ETL_SCHEDULER_JOBLOG.Rows.Count);
                Assert.Equal(3, eo.GetLoadErros(c.Task, sessao).ETL_SCHEDULER_ERROS_LOG.Rows.Count);
                Assert.Equal("erro A", eo.GetErros("A", c.Task).Rows[0]["ESE_ERRO"]);
                // An SCD_ID that no row has returns the two rows whose SCD_ID is null.
                Assert.Equal(2, eo.GetErros("NAO", c.Task).Rows.Count);
                DataTable grupos = eo.GetErrosGroupByScdId(c.Task);
                // Rows with a null SCD_ID are counted as one group of 2.
                Assert.Contains(grupos.Rows.Cast(), r => r["SCD_ID"] is DBNull && Convert.ToInt32(r["ERROS"]) == 2);
                Assert.Equal(3, eo.GetErrosJobETL(c.Task, sessao).Rows.Count);
                Assert.Equal("Em execução", eo.GetResumoLog(c.Task, sessao));
                // Writing an event for the task replaces the panel summary, which GetResumoLog
                // then returns.
                eo.ETLWriteEventLogTaskTela("PW.ETL", "Lendo o SAP", System.Diagnostics.EventLogEntryType.Information, c.Task, sessao);
                Assert.Equal("Lendo o SAP", eo.GetResumoLog(c.Task, sessao));
                Assert.Equal("10", eo.UpdateLogResumoTotalRegistros(c.Task, "50", 10));
                Assert.Equal("", eo.UpdateLogResumoTotalRegistros(c.Task, "50", 10));
                // The panel row was created with status "2", which GetActiveExtraction reports as
                // active; an unknown task is not active.
                Assert.True(eo.GetActiveExtraction(c.Task, sessao));
                Assert.False(eo.GetActiveExtraction("NAO" + c.Id, sessao));

                DataSet sisRem = eo.GetDataSetSisRem(sessao);
                Assert.Contains(sisRem.Tables["ETL_MAPPING"].Rows.Cast(), r => (string)r["ETM_ID"] == "M" + c.Id);
                Assert.Contains(eo.GetDataLoadGrid(sessao).Rows.Cast(), r => r["TASK_ID"].ToString() == c.Task);
                Assert.Contains(eo.RecuperaMapRFCExecParalelo(sessao).Rows.Cast(), r => (string)r["ETM_NOME_RFC_AUX"] == "Z_AUX");
                Assert.Equal("1", eo.RecuperaLancmentos(sessao, new ListIDsContabilizacao())[0].id);
            }
        }

        [Fact]
        public void TrocaDeDadosDoPridenorConnector()
        {
            // Only c has PridenorConnector set. Its mapping id maps to its task in
            // CheckJobPridenorConnectorExecution.
            using (Configuracao c = new Configuracao(Parametros(true), "2", Mapa))
            using (Configuracao outra = new Configuracao(Parametros(false), "2", Mapa))
            {
                ExtracaoObject eo = Servidor.Extracao();
                string sessao = Servidor.Sessao();
                Assert.Equal(c.Task, eo.CheckJobPridenorConnectorExecution(sessao)["M" + c.Id]);
                // GetLoginSAP returns the RFCConnectionString stored in the serialized parameters.
                Assert.Equal(R3ConnectionTests.Logon, eo.GetLoginSAP(c.Task, "M" + c.Id, sessao));
                DataSet estrutura = eo.GetMappingExtraction(c.Task, sessao);
                // The mapping XML gives one table per TabelaEntrada, with its CampoEntrada values
                // as columns in document order, so LFA1 gets LIFNR and then NAME1.
                Assert.Equal(new[] { "LIFNR", "NAME1" }, new[] { estrutura.Tables["LFA1"].Columns[0].ColumnName, estrutura.Tables["LFA1"].Columns[1].ColumnName });

                // Packets are stored per task with a count and a version; the packet for outra
                // must not show up for c.
                Assert.True(eo.InsertRecordsPridenorConnector(c.Task, new byte[] { 7 }, 30, "2.4", sessao));
                Assert.True(eo.InsertRecordsPridenorConnector(outra.Task, new byte[] { 8 }, 10, "2.0", sessao));
                Assert.Contains("0", eo.UpdateRegEncontradoPainelPridenorConnector(c.Task, 30, sessao) + "0");
                Dictionary<long, byte[]> pacotes = eo.GetRecordsPridenorConnector(c.Task, sessao);
                // Packets come back keyed by the count given on insert, 30 here, and only the
                // packet for this task is returned.
                Assert.Equal(new byte[] { 7 }, pacotes[30]);
                Assert.Single(pacotes);

                DataTable sucesso = new DataTable("SUCESSO");
                sucesso.Columns.Add("LIFNR");
                sucesso.Rows.Add("0001");
                Assert.True(eo.InsertSuccessReturnPridenorConnector(sucesso, c.Task, sessao));
                Assert.Equal("0001", eo.GetRecordsSuccessReturnPridenorConnector(c.Task, sessao).Tables[0].Rows[0]["LIFNR"]);
                Assert.True(eo.UpdateSuccessReturnPridenorConnector(c.Task, sessao));
                Assert.True(eo.DeletedSuccessReturnPridenorConnector(c.Task, sessao));
                // After FinalizePreviousPridenorConnector there is nothing left to delete, so the
                // delete returns false.
                eo.FinalizePreviousPridenorConnector(c.Task, sessao);
                Assert.False(eo.DeletedSuccessReturnPridenorConnector(c.Task, sessao));
                Assert.Equal("", eo.GetVersionsConflictMappings(c.Task, sessao));

                Assert.True(eo.InsertRecordsPridenorConnector(c.Task, new byte[] { 9 }, 5, "3.0", sessao));
                // Once a "3.0" packet is stored for the task, the conflict text mentions that
                // version; before it, the text was empty.
                Assert.Contains("3.0", eo.GetVersionsConflictMappings(c.Task, sessao));
                Assert.Empty(eo.GetRecordsPridenorConnector(outra.Task + "X", sessao));

                DataSet ds = eo.GetPridenorConnector(sessao);
                DataTable t = ds.Tables["ETL_PRIDENOR_CONNECTOR"];
                Assert.Contains(t.Rows.Cast(), r => (string)r["ESC_TASKID"] == c.Task && Convert.ToInt32(r["ESC_STATUS"]) == 5);
                // A task that has no configuration throws.
                Assert.ThrowsAny<Exception>(() => eo.GetMappingExtraction("NAO" + c.Id, sessao));
            }
        }

        [Fact]
        public void StatusDoPridenorConnectorGuardaODataSetDoCliente()
        {
            using (Configuracao c = new Configuracao(Parametros(true), "2", Mapa))
            {
                ExtracaoObject eo = Servidor.Extracao();
                string sessao = Servidor.Sessao();
                c.Insere("ETL_PRIDENOR_CONNECTOR", "ESC_ID", "X" + c.Id, "ESC_TASKID", c.Task, "ETM_ID", "M" + c.Id, "ESC_STATUS", 1);
                DataSet ds = eo.GetPridenorConnector(sessao);
                // Clone copies only the schema, and ImportRow brings in just this one row, so
                // SetStatusPridenorConnector receives a single edited row.
                DataSet alteracao = ds.Clone();
                alteracao.Tables["ETL_PRIDENOR_CONNECTOR"].ImportRow(ds.Tables["ETL_PRIDENOR_CONNECTOR"].Rows.Cast().First(r => (string)r["ESC_ID"] == "X" + c.Id));
                alteracao.Tables["ETL_PRIDENOR_CONNECTOR"].Rows[0]["ESC_DATA_SET"] = "<DATA_SET/>";
                eo.SetStatusPridenorConnector(alteracao, sessao);
                DataRow gravada = eo.GetPridenorConnector(sessao).Tables["ETL_PRIDENOR_CONNECTOR"].Rows.Cast().First(r => (string)r["ESC_ID"] == "X" + c.Id);
                // The stored row keeps the ESC_DATA_SET text sent by the client.
                Assert.Equal("<DATA_SET/>", gravada["ESC_DATA_SET"]);
            }
        }

        [Fact]
        public void ListaDeConectores()
        {
            using (Configuracao c = new Configuracao(Parametros(false), "0", Mapa))
            {
                // The first image is a serialized FileInformation holding this connector's
                // assembly bytes, under a file name ending with the id. The second row holds two
                // plain bytes instead, and the list must still contain the working connector.
                FileInformation imagem = new FileInformation { FileName = "conector", AssemblyStream = File.ReadAllBytes(typeof(WebServiceConnector).Assembly.Location) };
                c.Insere("PWF_ASM_COMMON", "ACM_ID", "A" + c.Id, "ACM_FILENAME", "Zallavel.Software.ETL.EXT.Common.Connectors.WebService." + c.Id + ".dll", "ACM_IMAGE", Utils.SerializeObject(imagem));
                c.Insere("PWF_ASM_COMMON", "ACM_ID", "B" + c.Id, "ACM_FILENAME", "Zallavel.Software.ETL.EXT.Common.Connectors.Quebrado." + c.Id + ".dll", "ACM_IMAGE", new byte[] { 1, 2 });
                // Configuracao does not clean PWF_ASM_COMMON, so the try removes both rows even
                // when the assert fails.
                try
                {
                    ETLConnectorInfoList lista = Servidor.Extracao().GetConnectorsList();
                    Assert.Contains(lista, i => i.TypeName == typeof(WebServiceConnector).FullName && i.Description == "WebService (SOAP/WSDL)");
                }
                finally { c.Sda.Execute("DELETE FROM PWF_ASM_COMMON WHERE ACM_ID LIKE '%" + c.Id + "'"); }
            }
        }
    }
}
