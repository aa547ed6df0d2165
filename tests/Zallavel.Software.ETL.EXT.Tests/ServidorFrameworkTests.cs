/*
 * Starts the framework server as a mono process shared by the whole test class. Extraction jobs
 * are driven through the scheduler and their results checked with SQL against the framework
 * database. Executa creates a job, optionally with its panel row, and polls until the job leaves
 * the submitted and running states. Valor runs one statement on its own connection. The
 * job-running helpers clear ETL_MATERIAL and ETL_CENTRO first, because every extraction test
 * writes into those same tables.
 */
using System;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.ServiceModel;
using System.Threading;
using Xunit;
using Zallavel.Software.ETL.EXT.Common.SistemaRemotoParams;
using Zallavel.Software.ETL.EXT.Servers.Extracao;
using Zallavel.Software.Framework.BaseClasses;
using Zallavel.Software.Framework.Server.BaseClasses;

namespace Zallavel.Software.ETL.EXT.Tests
{
    /// <summary>
    /// O servidor do framework iniciado como o README manda (programa Zallavel.Software.Framework.Server), em portas livres.
    /// </summary>
    public class ServidorEmExecucao : IDisposable
    {
        internal readonly Process Processo;
        /// <summary>
        /// Two free ports taken when the fixture is built: one for remoting, one for the WCF
        /// address passed on the command line.
        /// </summary>
        internal readonly int PortaRemoting = Servidor.Porta();
        internal readonly int PortaWcf = Servidor.Porta();

        public ServidorEmExecucao()
        {
            // The relative path climbs from the test output folder to the built framework server,
            // so it depends on the folder layout.
            string pasta = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(typeof(ServidorEmExecucao).Assembly.Location),
                "../../../../../001_Framework/servidor/bin/Debug/net48"));
            Processo = Process.Start(new ProcessStartInfo("mono", string.Format("Zallavel.Software.Framework.Server.exe 127.0.0.1:{0} http://127.0.0.1:{1}/SistemaRemotoParams", PortaRemoting, PortaWcf))
            { WorkingDirectory = pasta, UseShellExecute = false, RedirectStandardOutput = true });
            string linha;
            // Reads output until the scheduler reports it has started. If the process exits first,
            // ReadLine returns null and the loop ends too.
            while ((linha = Processo.StandardOutput.ReadLine()) != null && !linha.StartsWith("Agendador iniciado"))
            {
            }
            // a tarefa agendada da configuração de exemplo roda assim que o servidor sobe: espera que termine
            for (int i = 0; i < 120; i++)
            {
                // Checks up to 120 times, 500 ms apart, so about one minute. Stops once the
                // example task is missing or its status value is above 2.
                SchedulerJob exemplo = Scheduler.Current.GetTaskById("E0000000-0000-0000-0000-000000000011");
                if (exemplo == null || (int)exemplo.Scd_TaskStatus > 2)
                    break;
                Thread.Sleep(500);
            }
        }

        /// <summary>
        /// xUnit calls this after the last test of the class, which ends the server process.
        /// </summary>
        public void Dispose()
        {
            Processo.Kill();
        }
    }

    /// <summary>
    /// IClassFixture makes xUnit build one ServidorEmExecucao for all tests in this class and pass
    /// it to the constructor.
    /// </summary>
    public class ServidorFrameworkTests : IClassFixture<ServidorEmExecucao>
    {
        /// <summary>
        /// Job type passed as Scd_SystemName. An unknown name makes the job finish with an error,
        /// as the test with the nonexistent type shows.
        /// </summary>
        internal const string Extracao = "Zallavel.Software.ETL.EXT.Servers.Extracao.ExtracaoServerJob";
        internal const string ParametrosExemplo = "E0000000-0000-0000-0000-000000000003";
        private readonly ServidorEmExecucao _servidor;

        public ServidorFrameworkTests(ServidorEmExecucao servidor)
        {
            _servidor = servidor;
        }

        /// <summary>
        /// Cria a tarefa como a tela do painel (linha em ETL_PAINEL_PROCESSO) e espera o agendador terminá-la.
        /// </summary>
        internal static SchedulerJob Executa(string tipo, JobParams parametros, bool painel)
        {
            SchedulerJob tarefa = new SchedulerJob
            {
                Scd_TaskName = "Extração de teste", Scd_TaskOwner = "ADMIN", Scd_SystemName = tipo, Usr_Id = "00000000-0000-0000-0000-000000000001",
                Tra_Id = "{554d222c-7484-4a40-b2f4-d329a4780795}", Scd_Schedule = SchedulerJob.Schedule.Today
            };
            // The id must be set before the panel row is written, because that row refers to it
            // through TASK_ID.
            tarefa.Scd_TaskId = Utils.NewGuid();
            // The panel row starts with EPP_STATUS "0"; the tests read back the value the job
            // leaves there.
            if (painel)
                using (Configuracao c = new Configuracao(new Common.Extracao.ETLParams(), "0", "<ExtracaoDataSet/>"))
                    c.Insere("ETL_PAINEL_PROCESSO", "EPP_ID", Utils.NewGuid(), "ESP_ID", ParametrosExemplo, "TASK_ID", tarefa.Scd_TaskId, "TASK_OWNER", "ADMIN", "EPP_STATUS", "0");
            Scheduler.Current.CreateBasicJob(tarefa, parametros, true, null);
            // Polls every 500 ms, up to 240 times (about two minutes). Returns the first state
            // that is neither submitted nor running; otherwise throws TimeoutException.
            for (int i = 0; i < 240; i++)
            {
                SchedulerJob atual = Scheduler.Current.GetTaskById(tarefa.Scd_TaskId);
                if (atual.Scd_TaskStatus != SchedulerJob.ScheduleStatus.CreatedAndSubmited && atual.Scd_TaskStatus != SchedulerJob.ScheduleStatus.InExecution)
                    return atual;
                Thread.Sleep(500);
            }
            throw new TimeoutException("A tarefa não terminou.");
        }

        /// <summary>
        /// Opens a fresh connection from the named database configuration for each statement and
        /// closes it in finally. An error stored in DataBaseException is rethrown, so a failed
        /// statement is never mistaken for a null result.
        /// </summary>
        internal static object Valor(string sql)
        {
            ServerDataAccess sda = new ServerDataAccess();
            DataUtils.OpenDatabaseConnection(DataUtils.LoadDatabaseConfiguration("zallavel"), sda);
            try
            {
                object valor = sda.ExecuteScalar(sql);
                if (sda.DataBaseException != null)
                    throw sda.DataBaseException;
                return valor;
            }
            finally { sda.CloseConnection(); }
        }

        [Fact]
        public void PublicaExtracaoObjectEISistemaRemotoParams()
        {
            Servidor.Url(string.Empty); // registra no processo de teste o canal HTTP binário do cliente
            ExtracaoObject eo = (ExtracaoObject)System.Activator.GetObject(typeof(ExtracaoObject),
                string.Format("http://127.0.0.1:{0}/{1}.soap", _servidor.PortaRemoting, typeof(ExtracaoObject).FullName));
            // The remoting object reports the same database configuration name that Valor opens.
            Assert.Equal("zallavel", eo.GetFrameworkConnection());

            // WCF client over BasicHttpBinding to the second fixture port; the factory is closed
            // at the end of the test.
            var fabrica = new ChannelFactory<ISistemaRemotoParams>(new BasicHttpBinding(),
                new EndpointAddress(string.Format("http://127.0.0.1:{0}/SistemaRemotoParams", _servidor.PortaWcf)));
            ISistemaRemotoParams wcf = fabrica.CreateChannel();
            DataSet parametros = wcf.GetSysParams();
            // The example mapping must be among the parameters the server returns.
            Assert.Contains(parametros.Tables["ETL_MAPPING"].Rows.Cast(), r => (string)r["ETM_CODIGO"] == "Materiais e Centros");
            Assert.True(wcf.ExisteParaetrizacao("E0000000-0000-0000-0000-000000000001"));
            Assert.False(wcf.ExisteParaetrizacao("NAO-EXISTE"));
            fabrica.Close();
        }

        [Fact]
        public void TarefaDeTipoInexistenteTerminaComErro()
        {
            // No panel row here; the error text stored in SCD_INFORMATION must name the unknown
            // type.
            SchedulerJob tarefa = Executa("Zallavel.Tipo.Inexistente", new JobParams(), false);
            Assert.Equal(SchedulerJob.ScheduleStatus.FinishedWithError, tarefa.Scd_TaskStatus);
            Assert.Contains("Zallavel.Tipo.Inexistente", (string)Valor(string.Format("SELECT SCD_INFORMATION FROM PWF_SCHEDULER WHERE SCD_TASKID = '{0}'", tarefa.Scd_TaskId)));
        }

        /// <summary>
        /// Deletes every row of both target tables so later counts reflect only this run. Then adds
        /// ESP_ID for the example configuration, followed by pairs given as name, value, name,
        /// value. An odd number of arguments makes nomesValores[i + 1] throw
        /// IndexOutOfRangeException.
        /// </summary>
        private static JobParams Parametros(params object[] nomesValores)
        {
            Valor("DELETE FROM ETL_MATERIAL");
            Valor("DELETE FROM ETL_CENTRO");
            JobParams p = new JobParams();
            p.AddJobParam(new JobParam { Name = "ESP_ID", Value = ParametrosExemplo });
            for (int i = 0; i < nomesValores.Length; i += 2)
                p.AddJobParam(new JobParam { Name = (string)nomesValores[i], Value = nomesValores[i + 1] });
            return p;
        }

        /// <summary>
        /// Reads one column of the task's panel row as a string.
        /// </summary>
        private static string Painel(SchedulerJob tarefa, string coluna)
        {
            return Convert.ToString(Valor(string.Format("SELECT {0} FROM ETL_PAINEL_PROCESSO WHERE TASK_ID = '{1}'", coluna, tarefa.Scd_TaskId)));
        }

        [Fact]
        public void ExtracaoCarregaAsTabelasComResumoLogEErros()
        {
            SchedulerJob tarefa = Executa(Extracao, Parametros(), true);
            Assert.Equal(SchedulerJob.ScheduleStatus.SuccessfullyExecuted, tarefa.Scd_TaskStatus);
            Assert.Equal(5L, Convert.ToInt64(Valor("SELECT COUNT(*) FROM ETL_MATERIAL")));
            Assert.Equal(1500.25m, Valor("SELECT LABST FROM ETL_MATERIAL WHERE MATNR = 'MAT-0001'"));
            Assert.Equal("Porto Alegre", Valor("SELECT CIDADE FROM ETL_CENTRO WHERE WERKS = '2000'"));
            Assert.Equal("3", Painel(tarefa, "EPP_STATUS"));
            // 8 records found = 5 materials + 2 plants imported + 1 failed material.
            Assert.Equal("8", Painel(tarefa, "EPP_REGISTROS_ENCONTRADOS"));
            // The failed key may appear in the position text or in the deserialized original data,
            // so both are concatenated before searching.
            Assert.Contains("MAT-0006", Convert.ToString(Valor(string.Format("SELECT ESE_POSSICAO FROM ETL_SCHEDULER_ERROS_LOG WHERE SCD_TASKID = '{0}'", tarefa.Scd_TaskId)))
                + Utils.DeSerializeObject((byte[])Valor(string.Format("SELECT ESE_DADO_ORIG FROM ETL_SCHEDULER_ERROS_LOG WHERE SCD_TASKID = '{0}'", tarefa.Scd_TaskId))));
            // The job log is stored as a serialized string array.
            string[] log = (string[])Utils.DeSerializeObject((byte[])Valor(string.Format("SELECT ESJ_LOGINFO FROM ETL_SCHEDULER_JOBLOG WHERE SCD_TASKID = '{0}'", tarefa.Scd_TaskId)));
            Assert.Contains(log, l => l.Contains("MAT-0005"));
            JobParams salvos = Scheduler.Current.LoadJobParams(tarefa.Scd_TaskId);
            // After the run, the stored job parameters include XMLFileName set to the mapping
            // name.
            Assert.Equal("Materiais e Centros", salvos.FindParam("XMLFileName").Value);
        }

        [Fact]
        public void ExtracaoEmParalelo()
        {
            // Two threads give the same totals as the sequential run and still exactly one
            // failure.
            SchedulerJob tarefa = Executa(Extracao, Parametros("RfcParalelNumThreads", 2), true);
            Assert.Equal(SchedulerJob.ScheduleStatus.SuccessfullyExecuted, tarefa.Scd_TaskStatus);
            Assert.Contains("Falhas: '1'", Painel(tarefa, "EPP_LOG_RESUMO"));
            Assert.Equal(5L, Convert.ToInt64(Valor("SELECT COUNT(*) FROM ETL_MATERIAL")));
            Assert.Equal(2L, Convert.ToInt64(Valor("SELECT COUNT(*) FROM ETL_CENTRO")));
        }

        [Fact]
        public void LimiteDeErrosAbortaAExtracao()
        {
            // With ErrorCountLimit "0" the run stops before any plant is written, and the summary
            // mentions the limit.
            SchedulerJob tarefa = Executa(Extracao, Parametros("ErrorCountLimit", "0"), true);
            Assert.Equal("4", Painel(tarefa, "EPP_STATUS"));
            Assert.Contains("Limite de Erros", Painel(tarefa, "EPP_LOG_RESUMO"));
            Assert.Equal(0L, Convert.ToInt64(Valor("SELECT COUNT(*) FROM ETL_CENTRO")));
        }

        [Fact]
        public void TodosOsErrosGravadosEPainelFinalizado()
        {
            // Three runs in a row, each with all five materials and both plants inserted
            // beforehand. The 8 error rows expected per task match those 7 keys plus the one
            // material that fails in the other tests. The panel must still end at "3" every time.
            for (int execucao = 0; execucao < 3; execucao++)
            {
                JobParams parametros = Parametros();
                Valor("INSERT INTO ETL_MATERIAL (MATNR) VALUES ('MAT-0001'), ('MAT-0002'), ('MAT-0003'), ('MAT-0004'), ('MAT-0005')");
                Valor("INSERT INTO ETL_CENTRO (WERKS) VALUES ('1000'), ('2000')");
                SchedulerJob tarefa = Executa(Extracao, parametros, true);
                Assert.Equal("3", Painel(tarefa, "EPP_STATUS"));
                Assert.Equal(8L, Convert.ToInt64(Valor(string.Format("SELECT COUNT(*) FROM ETL_SCHEDULER_ERROS_LOG WHERE SCD_TASKID = '{0}' AND ESE_STATUS = '0'", tarefa.Scd_TaskId))));
            }
        }

        /// <summary>
        /// Executa uma configuração própria (mapeamento e ETLParams em ETL_REM_SYS_PARAM) com a conexão SAP dada.
        /// </summary>
        private static SchedulerJob Executa(Common.Extracao.ETLParams p, string xml, string logon)
        {
            // Clears the target tables and adds the SAP logon as RFCConnectionString. The
            // configuration is then stored, and its Id prefixed with "P" becomes ESP_ID. Executa
            // waits for the job, so the configuration is disposed only after the job has finished.
            Valor("DELETE FROM ETL_MATERIAL");
            Valor("DELETE FROM ETL_CENTRO");
            JobParams conexao = new JobParams();
            conexao.AddJobParam(new JobParam { Name = "RFCConnectionString", Value = logon });
            p.JobParameters.Add(conexao);
            using (Configuracao c = new Configuracao(p, "0", xml))
            {
                JobParams parametros = new JobParams();
                parametros.AddJobParam(new JobParam { Name = "ESP_ID", Value = "P" + c.Id });
                return Executa(Extracao, parametros, true);
            }
        }

        private static string MapaExemplo()
        {
            return Convert.ToString(Valor("SELECT ETM_XML FROM ETL_MAPPING WHERE ETM_ID = 'E0000000-0000-0000-0000-000000000002'"));
        }

        private static string Log(SchedulerJob tarefa)
        {
            return Convert.ToString(Valor(string.Format("SELECT SCD_LOG FROM PWF_SCHEDULER WHERE SCD_TASKID = '{0}'", tarefa.Scd_TaskId)));
        }

        [Fact]
        public void SenhaSAPErradaTerminaComOErroDoSAPGravado()
        {
            // A wrong SAP password aborts the job, and the SAP error text is recorded in ESE_ERRO.
            SchedulerJob tarefa = Executa(new Common.Extracao.ETLParams(), MapaExemplo(), R3ConnectionTests.Logon.Replace("segredo", "x"));
            Assert.Equal("4", Painel(tarefa, "EPP_STATUS"));
            Assert.Contains("password is incorrect", Convert.ToString(Valor(string.Format("SELECT ESE_ERRO FROM ETL_SCHEDULER_ERROS_LOG WHERE SCD_TASKID = '{0}'", tarefa.Scd_TaskId))));
        }

        [Fact]
        public void FontesEmMultiplasThreads()
        {
            // 7 imported = 5 materials + 2 plants, plus one failure, the same totals as the
            // sequential run.
            SchedulerJob tarefa = Executa(new Common.Extracao.ETLParams { MultipleThreads = true, NumThreads = 2 }, MapaExemplo(), R3ConnectionTests.Logon);
            Assert.Equal(SchedulerJob.ScheduleStatus.SuccessfullyExecuted, tarefa.Scd_TaskStatus);
            Assert.Contains("em até '2' threads simultâneas", Log(tarefa));
            Assert.Equal(5L, Convert.ToInt64(Valor("SELECT COUNT(*) FROM ETL_MATERIAL")));
            Assert.Equal(2L, Convert.ToInt64(Valor("SELECT COUNT(*) FROM ETL_CENTRO")));
            Assert.Contains("Importados: '7'", Painel(tarefa, "EPP_LOG_RESUMO"));
            Assert.Contains("Falhas: '1'", Painel(tarefa, "EPP_LOG_RESUMO"));
        }

        [Fact]
        public void LotesDoSAPLidosEmLoopAteNaoHaverPendentes()
        {
            // Hand-written mapping: one source calling Z_ETL_MATERIAIS_LOTE, a single MATNR
            // mapping, and a source filter LOTE = 3 on MATERIAIS.
            const string lotes = "<ExtracaoDataSet><FonteDeDados><Id>1</Id><Funcao>Z_ETL_MATERIAIS_LOTE</Funcao><TabelaEntrada>MATERIAIS</TabelaEntrada><TabelaSaida>ETL_MATERIAL</TabelaSaida></FonteDeDados>" +
                "<Mapeamento><TabelaEntrada>MATERIAIS</TabelaEntrada><CampoEntrada>MATNR</CampoEntrada><TabelaSaida>ETL_MATERIAL</TabelaSaida><CampoSaida>MATNR</CampoSaida></Mapeamento>" +
                "<Filtragem><Id>1</Id><tabelaFiltragemIdFK>1</tabelaFiltragemIdFK><SourceFilter>true</SourceFilter><TabelaEntrada>MATERIAIS</TabelaEntrada>" +
                "<CampoEntrada>LOTE</CampoEntrada><DefaultOperator>=</DefaultOperator><DefaultValue>3</DefaultValue></Filtragem></ExtracaoDataSet>";
            SchedulerJob tarefa = Executa(new Common.Extracao.ETLParams(), lotes, R3ConnectionTests.Logon);
            Assert.Equal(SchedulerJob.ScheduleStatus.SuccessfullyExecuted, tarefa.Scd_TaskStatus);
            // All seven MAT-10 keys must arrive, and the log line shows the job read the source in
            // a loop rather than once.
            Assert.Equal(7L, Convert.ToInt64(Valor("SELECT COUNT(*) FROM ETL_MATERIAL WHERE MATNR LIKE 'MAT-10%'")));
            Assert.Contains("Executando Loop '1'", Log(tarefa));
            Assert.Contains("Importados: '7'", Painel(tarefa, "EPP_LOG_RESUMO"));
        }

        [Fact]
        public void SemContinuarAposErroContaSoOQueFoiGravado()
        {
            JobParams parametros = Parametros("ContinueOnError", false);
            // MAT-0002 is inserted after Parametros has cleared the table, so the job meets it as
            // an existing key while ContinueOnError is false.
            Valor("INSERT INTO ETL_MATERIAL (MATNR) VALUES ('MAT-0002')");
            SchedulerJob tarefa = Executa(Extracao, parametros, true);
            Assert.Equal(2L, Convert.ToInt64(Valor("SELECT COUNT(*) FROM ETL_MATERIAL")));
            Assert.Contains("Importados: '3'", Painel(tarefa, "EPP_LOG_RESUMO"));
        }

        [Fact]
        public void TarefaDeAgrupamentoSuspensoNaoFicaAguardando()
        {
            // The grouping task is created for tomorrow, then marked Suspended with a date one
            // minute in the past. It is linked to a new group id, which the extraction job names.
            // The job must end at status "4" without loading any material, instead of waiting for
            // the group.
            SchedulerJob grupo = new SchedulerJob
            {
                Scd_TaskName = "Agrupamento de teste", Scd_TaskOwner = "ADMIN", Scd_SystemName = "Agrupamento",
                Usr_Id = "00000000-0000-0000-0000-000000000001", Scd_ScheduleDate = DateTime.Now.AddDays(1)
            };
            Scheduler.Current.CreateBasicJob(grupo, new JobParams(), false, null);
            Scheduler.Current.UpdateTask(grupo.Scd_TaskId, "SCD_TASKSTATUS", ((int)SchedulerJob.ScheduleStatus.Suspended).ToString(), "SCD_SCHEDULEDATE", DateTime.Now.AddMinutes(-1));
            string grjId = Utils.NewGuid();
            Valor(string.Format("INSERT INTO ITG_PAINEL_GROUP_JOB (GPP_ID, GPP_TASKID, GRJ_ID) VALUES ('{0}', '{1}', '{2}')", Utils.NewGuid(), grupo.Scd_TaskId, grjId));

            SchedulerJob tarefa = Executa(Extracao, Parametros("GRJ_NOME", "Agrupamento de teste", "GRJ_ID", grjId), true);
            Assert.Equal("4", Painel(tarefa, "EPP_STATUS"));
            Assert.Equal(0L, Convert.ToInt64(Valor("SELECT COUNT(*) FROM ETL_MATERIAL")));
        }

        [Fact]
        public void ExtracaoSemParametrosTerminaComErro()
        {
            // Empty JobParams, so no ESP_ID. The job must fail, and its panel row must be set to
            // "4".
            SchedulerJob tarefa = Executa(Extracao, new JobParams(), true);
            Assert.Equal(SchedulerJob.ScheduleStatus.FinishedWithError, tarefa.Scd_TaskStatus);
            Assert.Equal("4", Painel(tarefa, "EPP_STATUS"));
        }
    }
}
