/*
 * Reads SAP tables through an RFC function for each source in a mapping and writes the mapped
 * fields into destination tables, counting failed rows against an error limit. The constructor
 * loads the mapping XML into an ExtracaoDataSet. VerificaTotalRegistrosOrigem reads each source to
 * count its records and keeps those reads in a static table keyed by the JobParams object, so the
 * first processing of a source by any ETLExtraction that shares those parameters reuses them.
 * ProcessExtraction and ProcessExtractionParallel both go through Processar, which calls
 * ProcessarFonte for each FonteDeDados row, either sequentially on one destination connection or
 * through Parallel.ForEach with a connection per source. ProcessarFonte reads with LerSAP, writes
 * with Gravar and updates the shared counters under _lock; a second static table of claimed
 * sources keeps parallel instances from taking the same source.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Text;
using System.Threading.Tasks;
using Zallavel.Software.ETL.EXT.Common.SAPClasses;
using Zallavel.Software.ETL.EXT.Common.SAPConnector30;
using Zallavel.Software.Framework.BaseClasses;
using Zallavel.Software.Framework.BaseInterfaces;

namespace Zallavel.Software.ETL.EXT.Common.Extracao
{
    public delegate void LogEventHandler(string message);

    public delegate void LogDetailEventHandler(string message);

    /// <summary>
    /// Erro always passes empty strings for pkPrincipal and registroPrincipal.
    /// </summary>
    public delegate void LogSchedulerErrosHandler(string origem, string possicao, string erro, string dadoOrigem, SchedulerErroStatusEnum status, string pkPrincipal, string registroPrincipal);

    /// <summary>
    /// Queried by Suspensa before each source is read; with no subscriber the extraction is never
    /// treated as suspended.
    /// </summary>
    public delegate SchedulerJob.ScheduleStatus TaskStatusEventHandler();

    /// <summary>
    /// Tipo de um erro ou observação da extração (ESE_STATUS: Error "0", Alert "1", Exception "3").
    /// </summary>
    public enum SchedulerErroStatusEnum
    {
        Error = 0,
        Alert = 1,
        Exception = 3
    }

    /// <summary>
    /// Erro ou observação de uma tarefa de extração (ETL_SCHEDULER_ERROS_LOG).
    /// </summary>
    [Serializable]
    public class ETLSchedulerErrosLog
    {
        public string TaskId { get; set; }
        public string ScdId { get; set; }
        public string Origem { get; set; }
        public string Possicao { get; set; }
        public string Erro { get; set; }
        public string DadoOrigem { get; set; }
        public string Status { get; set; }

        /// <summary>
        /// Stores the enum's number as text, so Exception becomes "3" and Alert becomes "1".
        /// </summary>
        public void PreencheStatus(SchedulerErroStatusEnum status)
        {
            Status = ((int)status).ToString();
        }
    }

    /// <summary>
    /// A extração passou do limite de erros (parâmetro ErrorCountLimit).
    /// </summary>
    [Serializable]
    public class ETLErrorLimit : Exception
    {
        /// <summary>
        /// Thrown by ContaErro once the running error count passes ErrorCountLimit;
        /// ProcessExtractionParallel turns it into an error message instead of letting it
        /// propagate.
        /// </summary>
        public ETLErrorLimit(string message)
            : base(message)
        {
        }
    }

    /// <summary>
    /// XML do mapeamento (ETL_MAPPING.ETM_XML): FonteDeDados (função RFC, tabela de entrada do SAP e tabela de
    /// saída), Mapeamento (campo de entrada para campo de saída) e Filtragem (filtros padrão de cada fonte).
    /// </summary>
    [Serializable]
    public class ExtracaoDataSet : DataSet
    {
        /// <summary>
        /// Defines the schema that the mapping XML is read into; ETLExtraction looks up these three
        /// tables and their columns by name.
        /// </summary>
        public ExtracaoDataSet()
        {
            DataSetName = "ExtracaoDataSet";
            DataTable fonte = Tables.Add("FonteDeDados");
            fonte.Columns.Add("Id", typeof(int));
            fonte.Columns.Add("Funcao", typeof(string));
            fonte.Columns.Add("TabelaEntrada", typeof(string));
            fonte.Columns.Add("TabelaSaida", typeof(string));
            DataTable mapa = Tables.Add("Mapeamento");
            mapa.Columns.Add("TabelaEntrada", typeof(string));
            mapa.Columns.Add("CampoEntrada", typeof(string));
            mapa.Columns.Add("TabelaSaida", typeof(string));
            mapa.Columns.Add("CampoSaida", typeof(string));
            DataTable filtro = Tables.Add("Filtragem");
            filtro.Columns.Add("Id", typeof(int));
            filtro.Columns.Add("tabelaFiltragemIdFK", typeof(int));
            filtro.Columns.Add("SourceFilter", typeof(bool));
            filtro.Columns.Add("TabelaEntrada", typeof(string));
            filtro.Columns.Add("CampoEntrada", typeof(string));
            filtro.Columns.Add("DefaultOperator", typeof(string));
            filtro.Columns.Add("DefaultValue", typeof(string));
            filtro.Columns.Add("DefaultCondition", typeof(string));
        }

        /// <summary>
        /// Serialization constructor needed so the [Serializable] DataSet can be rebuilt from
        /// SerializationInfo.
        /// </summary>
        protected ExtracaoDataSet(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context)
            : base(info, context)
        {
        }
    }

    /// <summary>
    /// Motor da extração: lê no SAP (librfc32 pela R3Connection, ou SAPConnector30) a tabela de cada fonte do
    /// mapeamento, com os filtros da origem, e grava os campos mapeados nas tabelas de destino (ConnectionDest).
    /// </summary>
    public class ETLExtraction
    {
        /// <summary>Fontes já pegas pelas threads de uma execução (as threads compartilham os parâmetros da tarefa).</summary>
        private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<JobParams, HashSet<string>> _fontesDaExecucao =
            new System.Runtime.CompilerServices.ConditionalWeakTable<JobParams, HashSet<string>>();
        /// <summary>Leituras feitas pela contagem dos registros da origem, usadas pelo primeiro processamento de cada fonte.</summary>
        private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<JobParams, Dictionary<string, Leitura>> _leiturasDaContagem =
            new System.Runtime.CompilerServices.ConditionalWeakTable<JobParams, Dictionary<string, Leitura>>();
        /// <summary>
        /// Used both as the Exception entry sent to the scheduler log and inside the ETLErrorLimit
        /// message.
        /// </summary>
        private const string MensagemLimite = "O processo de extração ultrapassou o limite de erros e o processo será abortado";

        /// <summary>
        /// Filled once by the constructor; the row order of FonteDeDados sets the processing order,
        /// and row 0 is the capa that RecordsProcessCapa counts.
        /// </summary>
        private readonly ExtracaoDataSet _mapa = new ExtracaoDataSet();
        private readonly JobParams _jobParams;
        /// <summary>
        /// null means there is no SAP origin (LerSAP throws, counting returns null); true reads
        /// through SapConnection, false through R3Connection.
        /// </summary>
        private readonly bool? _rfcConectorSAP;
        /// <summary>
        /// Passed only to R3Connection; the SapConnection path does not use it.
        /// </summary>
        private readonly int _timeOutSap;
        private readonly bool _escreveLogParam;
        /// <summary>
        /// Per-instance lock over the counters, TablesProcessed and the pending sum; other
        /// instances are coordinated only through the two static tables.
        /// </summary>
        private readonly object _lock = new object();

        /// <summary>
        /// xmlMapping must be mapping XML that fits ExtracaoDataSet. If jobParams has no TaskId, a
        /// valueless one is added to that shared list so TaskIdParam is never null.
        /// </summary>
        public ETLExtraction(byte[] xmlMapping, JobParams jobParams, bool? rfcConectorSAP, bool escreveLogParam, int timeOutSap)
        {
            _mapa.ReadXml(new MemoryStream(xmlMapping));
            _jobParams = jobParams;
            _rfcConectorSAP = rfcConectorSAP;
            _timeOutSap = timeOutSap;
            _escreveLogParam = escreveLogParam;
            TaskIdParam = jobParams.FindParam("TaskId");
            if (TaskIdParam == null)
            {
                TaskIdParam = new JobParam { Name = "TaskId", PromptText = "Tarefa" };
                jobParams.AddJobParam(TaskIdParam);
            }
            // Starts empty for each instance, so skipping completed sources only covers sources
            // finished by this same instance.
            TablesProcessed = new List<string>();
            ConnectorCache = new Dictionary<string, IETLConnector>();
        }

        #region Eventos e Propriedades
        public event LogEventHandler LogMethod;
        public event LogDetailEventHandler LogDetailMethod;
        public event LogSchedulerErrosHandler LogSchedulerErrosMethod;
        public event TaskStatusEventHandler NeedTaskStatus;

        public int IdLoop { get; set; }
        /// <summary>
        /// Set only by VerificaTotalRegistrosOrigem; stays null until it runs.
        /// </summary>
        public long? TotalRegistrosOrigem { get; private set; }
        /// <summary>
        /// Reset to 0 by both Process methods, then grows by the rows read from the first
        /// FonteDeDados row.
        /// </summary>
        public long? RecordsProcessCapa { get; private set; }
        public long ImportedRecords { get; set; }
        public long ProcessedRecords { get; set; }
        public bool ExistLogProcess { get { return false; } }
        public string SessionId { get; set; }
        public Dictionary<string, long> TablesKeys { get; set; }
        public JobParam TaskIdParam { get; private set; }
        public string TaskId { get; set; }
        public List<string> TablesProcessed { get; set; }
        /// <summary>
        /// Incremented under _lock by ContaErro and never reset here, so the limit check counts
        /// errors from every source and every call on this instance.
        /// </summary>
        public int Errors { get; set; }
        public IFrameworkServer FrameServer { get; set; }
        public IETLServerDataAccess DataAccess { get; set; }
        public Dictionary<string, IETLConnector> ConnectorCache { get; private set; }

        /// <summary>Conta só a tabela principal (capa) da extração (parâmetro "ContApenasCapa").</summary>
        public bool ContApenasCapa { get { return Convert.ToBoolean(Param("ContApenasCapa") ?? false); } }

        /// <summary>Tamanho do lote do SAP (parâmetro "RecordsFilterLoteSAP"), para dividir as threads.</summary>
        public long? RecordsFilterLoteSAP
        {
            // Param already turns an empty value into null, giving null here; any other
            // non-numeric value makes Convert.ToInt64 throw.
            get { object lote = Param("RecordsFilterLoteSAP"); return lote == null ? (long?)null : Convert.ToInt64(lote); }
        }

        /// <summary>
        /// Replaces the current value rather than adding to it: null counts as 0, so (null, 5)
        /// gives 5 and (10, null) gives 10.
        /// </summary>
        public void AddRecordsProcessCapa(long? current, long? add)
        {
            RecordsProcessCapa = (current ?? 0) + (add ?? 0);
        }
        #endregion

        /// <summary>
        /// Missing parameters, null values and values whose text is empty all come back as null, so
        /// callers can fall back with ??; for example an empty "ContinueOnError" becomes true in
        /// Gravar.
        /// </summary>
        private object Param(string name)
        {
            JobParam p = _jobParams.FindParam(name);
            return p == null || p.Value == null || p.Value.ToString().Length == 0 ? null : p.Value;
        }

        private void Log(string message)
        {
            if (LogMethod != null) LogMethod(message);
        }

        private void LogDetail(string message)
        {
            if (LogDetailMethod != null) LogDetailMethod(message);
        }

        /// <summary>
        /// The origin is "Extração: " plus the XMLFileName parameter, or just the prefix when that
        /// parameter is missing.
        /// </summary>
        private void Erro(string possicao, string erro, string dado, SchedulerErroStatusEnum status)
        {
            if (LogSchedulerErrosMethod != null)
                LogSchedulerErrosMethod(string.Format("Extração: {0}", Param("XMLFileName")), possicao, erro, dado, status, string.Empty, string.Empty);
        }

        /// <summary>
        /// Only Suspended and AvaibleRestartWhenSuspend count as suspension; every other status
        /// lets the source be processed.
        /// </summary>
        private bool Suspensa()
        {
            if (NeedTaskStatus == null)
                return false;
            SchedulerJob.ScheduleStatus status = NeedTaskStatus();
            return status == SchedulerJob.ScheduleStatus.Suspended || status == SchedulerJob.ScheduleStatus.AvaibleRestartWhenSuspend;
        }

        #region Origem SAP
        /// <summary>
        /// Rows of one source's input table, plus the PENDENTES count that the R3Connection path
        /// reads; the SapConnection path leaves Pendentes at 0.
        /// </summary>
        private class Leitura
        {
            internal DataTable Linhas;
            internal long Pendentes;
        }

        /// <summary>
        /// Executa a função da fonte no SAP com os filtros da origem e devolve as linhas da tabela de entrada.
        /// </summary>
        private Leitura LerSAP(DataRow fonte)
        {
            if (_rfcConectorSAP == null)
                throw new ETLException("A extração só lê origens SAP (RFC).");
            string funcao = (string)fonte["Funcao"];
            string tabela = (string)fonte["TabelaEntrada"];
            // Filters are looked up by the source's Id column, which is the key used in the
            // ETLFilters dictionary.
            Dictionary<string, object> filtros = Filtros(Convert.ToInt32(fonte["Id"]));
            Leitura leitura = new Leitura();
            // Convert.ToString turns a missing RFCConnectionString into an empty string rather
            // than null.
            string logon = Convert.ToString(Param("RFCConnectionString"));
            if (_rfcConectorSAP == true)
            {
                using (SapConnection conexao = new SapConnection(logon))
                {
                    conexao.Open(TaskId);
                    SapCommand comando = new SapCommand(funcao, conexao);
                    foreach (KeyValuePair<string, object> f in filtros)
                        comando.Parameters.Add(f.Key, f.Value);
                    // The result table is picked from the returned DataSet by the TabelaEntrada
                    // name.
                    leitura.Linhas = comando.ExecuteDataSet().Tables[tabela];
                }
                return leitura;
            }
            using (R3Connection conexao = new R3Connection(logon, _timeOutSap, TaskId))
            {
                conexao.Open();
                try
                {
                    using (RFCFunction f = conexao.CreateFunction(funcao))
                    {
                        // Only export parameters whose names match a filter key get a value;
                        // filters with no matching parameter are ignored, and the other parameters
                        // keep their defaults.
                        foreach (RFCParameter p in f.Exports)
                            if (filtros.ContainsKey(p.Name))
                                p.ParamValue = filtros[p.Name];
                        f.Execute();
                        leitura.Linhas = f.Tables[tabela].ToADOTable();
                        // Leaves Pendentes at 0 when the function has no PENDENTES import.
                        foreach (RFCParameter p in f.Imports)
                            if (p.Name == "PENDENTES")
                                leitura.Pendentes = Convert.ToInt64(p.ParamValue);
                    }
                }
                finally
                {
                    // Closes the connection even when Execute or the table conversion throws,
                    // before the using block disposes it.
                    conexao.Close();
                }
            }
            return leitura;
        }

        /// <summary>
        /// Filtros da origem (DatabaseFiltersSource) de uma fonte: parâmetro de entrada da função = valor.
        /// </summary>
        private Dictionary<string, object> Filtros(int fonte)
        {
            Dictionary<string, object> filtros = new Dictionary<string, object>();
            // The parameter value must itself be an ETLFilters; any other type, or no entry for
            // this source, gives an empty dictionary.
            ETLFilters todos = Param("DatabaseFiltersSource") as ETLFilters;
            ParameterList lista;
            if (todos != null && todos.TryGetValue(fonte, out lista))
                foreach (ParameterInfo p in lista)
                    if (p.Name != null && p.Value != null)
                        filtros[p.Name.Substring(p.Name.IndexOf('.') + 1).ToUpper()] = p.Value;
            return filtros;
        }

        /// <summary>
        /// Registros na origem: soma das linhas lidas de cada fonte (só a primeira com ContApenasCapa).
        /// </summary>
        public long? VerificaTotalRegistrosOrigem()
        {
            // Without a SAP origin nothing is read and TotalRegistrosOrigem stays null.
            if (_rfcConectorSAP == null)
                return null;
            long total = 0;
            // Each read is cached by source key for these JobParams, so ProcessarFonte takes it
            // instead of calling SAP a second time.
            Dictionary<string, Leitura> leituras = _leiturasDaContagem.GetOrCreateValue(_jobParams);
            foreach (DataRow fonte in _mapa.Tables["FonteDeDados"].Rows)
            {
                Leitura leitura = LerSAP(fonte);
                lock (leituras)
                    leituras[Chave(fonte)] = leitura;
                // Counts both the rows returned and those still pending in SAP, so 500 rows with
                // PENDENTES 1200 add 1700.
                total += leitura.Linhas.Rows.Count + leitura.Pendentes;
                // With ContApenasCapa only the first source is read, counted and cached.
                if (ContApenasCapa)
                    break;
            }
            TotalRegistrosOrigem = total;
            return total;
        }
        #endregion

        #region Processamento
        /// <summary>
        /// Processa todas as fontes ainda não processadas; devolve os registros que ficaram pendentes no SAP.
        /// </summary>
        public long ProcessExtraction()
        {
            RecordsProcessCapa = 0;
            return Processar(false);
        }

        /// <summary>
        /// Parte de uma execução em paralelo: processa as fontes que nenhuma outra thread da execução pegou.
        /// </summary>
        public long ProcessExtractionParallel(bool contApenasCapa, out string execErrorMessage)
        {
            // Every exception, including ETLErrorLimit, becomes the out message with a return of
            // 0; the first source's rows already count in RecordsProcessCapa.
            execErrorMessage = string.Empty;
            RecordsProcessCapa = 0;
            try
            {
                return Processar(true);
            }
            catch (Exception ex)
            {
                execErrorMessage = ex.Message;
                return 0;
            }
        }

        private long Processar(bool paralelo)
        {
            // When parameter logging is enabled, byte[] values are skipped, so only the other
            // parameters are written to the detail log.
            if (_escreveLogParam)
                foreach (JobParam p in _jobParams)
                    if (!(p.Value is byte[]))
                        LogDetail(string.Format("Parâmetro '{0}' = '{1}'", p.Name, p.Value));
            long pendentes = 0;
            // Falls back to the connection name "zallavel" when ConnectionDest is missing or
            // empty.
            string conexaoDestino = Convert.ToString(Param("ConnectionDest") ?? "zallavel");
            // A parallel call always runs one source at a time, because its concurrency comes from
            // other instances. Otherwise MultipleThreads true with MaxSimultaneousThreads 4 gives
            // 4, and a missing MaxSimultaneousThreads gives 1.
            int simultaneas = paralelo || !Convert.ToBoolean(Param("MultipleThreads") ?? false) ? 1 : Convert.ToInt32(Param("MaxSimultaneousThreads") ?? 1);
            if (simultaneas > 1)
            {
                Log(string.Format("Processando as fontes em até '{0}' threads simultâneas.", simultaneas));
                try
                {
                    // Each source gets a null destination, so ProcessarFonte opens and closes its
                    // own connection. paralelo is false, so the claimed-source set is not
                    // consulted.
                    Parallel.ForEach(_mapa.Tables["FonteDeDados"].Rows.Cast<DataRow>(), new ParallelOptions { MaxDegreeOfParallelism = simultaneas }, (fonte, estado) =>
                    {
                        long? pendentesFonte = ProcessarFonte(fonte, false, null, conexaoDestino);
                        // On suspension, Stop keeps new sources from starting, while sources
                        // already running still finish and add their pending counts.
                        if (pendentesFonte == null)
                            estado.Stop();
                        else
                            lock (_lock)
                                pendentes += (long)pendentesFonte;
                    });
                }
                catch (AggregateException ex)
                {
                    // Rethrows the first inner exception with its original stack trace, so callers
                    // see, for example, ETLErrorLimit itself rather than an AggregateException.
                    ExceptionDispatchInfo.Capture(ex.InnerException).Throw();
                }
                return pendentes;
            }
            // The sequential path writes every source on this one connection and closes it in
            // finally, even when a source throws.
            IETLServerDataAccess destino = DataAccess.CreateNewDataAccess(conexaoDestino);
            try
            {
                foreach (DataRow fonte in _mapa.Tables["FonteDeDados"].Rows)
                {
                    long? pendentesFonte = ProcessarFonte(fonte, paralelo, destino, conexaoDestino);
                    // Suspension ends the loop and returns the pending count gathered so far.
                    if (pendentesFonte == null)
                        break;
                    pendentes += (long)pendentesFonte;
                }
            }
            finally
            {
                destino.CloseConnection();
            }
            return pendentes;
        }

        /// <summary>
        /// The key "Funcao.TabelaEntrada" (function Z_F with table T gives "Z_F.T") identifies a
        /// source in TablesProcessed, in the claims and in the cached reads, so two rows with the
        /// same function and table share one key.
        /// </summary>
        private static string Chave(DataRow fonte)
        {
            return string.Format("{0}.{1}", fonte["Funcao"], fonte["TabelaEntrada"]);
        }

        /// <summary>
        /// Lê uma fonte e grava suas linhas (com a conexão de destino dada, ou numa própria); devolve os registros que
        /// ficaram pendentes no SAP, ou null quando a tarefa foi suspensa. A fonte só conta como processada quando não
        /// ficou nada pendente: senão é lida de novo na próxima passagem.
        /// </summary>
        private long? ProcessarFonte(DataRow fonte, bool paralelo, IETLServerDataAccess destino, string conexaoDestino)
        {
            // A source already completed by this instance is skipped with 0 pending and is not
            // read.
            string chave = Chave(fonte);
            lock (_lock)
                if (TablesProcessed.Contains(chave))
                    return 0;
            // The claim set is shared by all instances that use the same JobParams; in parallel
            // mode a source another instance has claimed is skipped with 0 pending.
            HashSet<string> pegas = _fontesDaExecucao.GetOrCreateValue(_jobParams);
            if (paralelo)
                lock (pegas)
                    if (!pegas.Add(chave))
                        return 0;
            if (Suspensa())
            {
                Log("Tarefa suspensa: a extração para e continua desta tabela na próxima execução.");
                return null;
            }
            Log(string.Format("Lendo '{0}' da função '{1}'...", fonte["TabelaEntrada"], fonte["Funcao"]));
            Leitura leitura;
            // A cached read from the count is taken out and removed, so only the first processing
            // uses it; later passes call SAP again.
            Dictionary<string, Leitura> leituras = _leiturasDaContagem.GetOrCreateValue(_jobParams);
            lock (leituras)
                if (leituras.TryGetValue(chave, out leitura))
                    leituras.Remove(chave);
            if (leitura == null)
                leitura = LerSAP(fonte);
            // Uses the caller's connection when given; otherwise it opens one that is closed in
            // finally, even if Gravar throws.
            IETLServerDataAccess conexao = destino ?? DataAccess.CreateNewDataAccess(conexaoDestino);
            long gravados;
            try
            {
                gravados = Gravar(fonte, leitura.Linhas, conexao);
            }
            finally
            {
                if (destino == null)
                    conexao.CloseConnection();
            }
            lock (_lock)
            {
                // ProcessedRecords counts rows read and ImportedRecords counts rows accepted by
                // the destination, so their difference reflects failed rows.
                ProcessedRecords += leitura.Linhas.Rows.Count;
                ImportedRecords += gravados;
                // Only the first FonteDeDados row, the capa, adds to RecordsProcessCapa.
                if (fonte.Table.Rows.IndexOf(fonte) == 0)
                    RecordsProcessCapa = (RecordsProcessCapa ?? 0) + leitura.Linhas.Rows.Count;
                // A source with rows still pending is not marked processed, so the next pass reads
                // it again.
                if (leitura.Pendentes == 0)
                    TablesProcessed.Add(chave);
            }
            // Releases the claim so a later parallel pass can read the remaining records.
            if (paralelo && leitura.Pendentes > 0)
                lock (pegas)
                    pegas.Remove(chave);
            Log(string.Format("'{0}': {1} registro(s) lido(s), {2} gravado(s) em '{3}'.", fonte["TabelaEntrada"], leitura.Linhas.Rows.Count, gravados, fonte["TabelaSaida"]));
            return leitura.Pendentes;
        }

        /// <summary>
        /// Grava as linhas lidas na tabela de saída com os campos mapeados; cada registro que falha conta um erro.
        /// </summary>
        private long Gravar(DataRow fonte, DataTable linhas, IETLServerDataAccess destino)
        {
            string entrada = (string)fonte["TabelaEntrada"];
            string saida = (string)fonte["TabelaSaida"];
            // Single quotes are doubled for the DataTable.Select literal, so a table named O'X is
            // matched as 'O''X'.
            DataRow[] campos = _mapa.Tables["Mapeamento"].Select(string.Format("TabelaEntrada = '{0}' AND TabelaSaida = '{1}'", entrada.Replace("'", "''"), saida.Replace("'", "''")));
            // WHERE 1=0 returns no rows, only the destination table's columns, which the new rows
            // are built on.
            DataTable tabela = destino.Select(saida, string.Format("SELECT * FROM {0} WHERE 1=0", saida));
            List<DataRow> origem = new List<DataRow>();
            // A conversion failure in any field counts one error and leaves the whole row out of
            // both tabela and origem.
            for (int i = 0; i < linhas.Rows.Count; i++)
            {
                DataRow linha = linhas.Rows[i];
                DataRow nova = tabela.NewRow();
                try
                {
                    foreach (DataRow campo in campos)
                    {
                        DataColumn coluna = tabela.Columns[(string)campo["CampoSaida"]];
                        nova[coluna] = Converter(linha[(string)campo["CampoEntrada"]], coluna.DataType);
                    }
                    tabela.Rows.Add(nova);
                    // origem stays index-aligned with tabela's rows, which lets the LineRegister
                    // values from BatchInsert be mapped back to the source row for the log.
                    origem.Add(linha);
                    LogDetail(string.Format("{0} linha {1}: {2}", entrada, i + 1, Texto(linha)));
                }
                catch (Exception ex)
                {
                    ContaErro(string.Format("{0} linha {1}", entrada, i + 1), ex.Message, Texto(linha));
                }
            }
            // ContinueOnError defaults to true when the parameter is missing or empty.
            bool continuar = Convert.ToBoolean(Param("ContinueOnError") ?? true);
            DataTable erros = destino.BatchInsert(tabela, continuar);
            foreach (DataRow erro in erros.Rows)
            {
                // LineRegister is treated as a zero-based index into the rows sent, so it is shown
                // plus one and used directly on origem.
                int linha = Convert.ToInt32(erro["LineRegister"]);
                ContaErro(string.Format("{0} gravação {1}", saida, linha + 1), (string)erro["Message"], linha < origem.Count ? Texto(origem[linha]) : string.Empty);
            }
            // sem ContinueOnError a gravação para na linha que falhou: as seguintes não chegam ao destino
            int tentadas = continuar || erros.Rows.Count == 0 ? tabela.Rows.Count : Convert.ToInt32(erros.Rows[erros.Rows.Count - 1]["LineRegister"]) + 1;
            // With 10 rows, ContinueOnError and 2 failures this returns 8; without ContinueOnError
            // and a failure at LineRegister 3, rows 0 to 3 were tried, so it returns 3.
            return tentadas - erros.Rows.Count;
        }

        private void ContaErro(string possicao, string erro, string dado)
        {
            // The limit is read on every error and defaults to 1000 when the parameter is missing
            // or empty.
            int limite = Convert.ToInt32(Param("ErrorCountLimit") ?? 1000);
            int erros;
            lock (_lock)
                erros = ++Errors;
            Erro(possicao, erro, dado, SchedulerErroStatusEnum.Error);
            // With a limit of 1000, the 1001st error is logged, then an Exception entry is logged
            // and ETLErrorLimit stops the extraction.
            if (erros > limite)
            {
                Erro(possicao, MensagemLimite, string.Empty, SchedulerErroStatusEnum.Exception);
                throw new ETLErrorLimit(string.Format("{0} ({1} erros, limite {2}).", MensagemLimite, erros, limite));
            }
        }

        private static object Converter(object valor, Type tipo)
        {
            // Null and DBNull source values are stored as DBNull whatever the column type.
            if (valor == null || valor is DBNull)
                return DBNull.Value;
            if (tipo == typeof(DateTime))
                return DateTime.ParseExact(valor.ToString().Trim(), "yyyyMMdd", CultureInfo.InvariantCulture);
            // Strings are trimmed, which removes SAP padding from fixed-length fields.
            if (tipo == typeof(string))
                return valor.ToString().Trim();
            // Invariant culture means decimal text must use '.'; values that cannot be converted
            // throw and become row errors.
            return Convert.ChangeType(valor, tipo, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Builds "NAME=value; NAME2=value2" from every column, for the detail log and the error
        /// entries.
        /// </summary>
        private static string Texto(DataRow linha)
        {
            StringBuilder texto = new StringBuilder();
            foreach (DataColumn c in linha.Table.Columns)
                texto.Append(texto.Length > 0 ? "; " : "").Append(c.ColumnName).Append('=').Append(linha[c]);
            return texto.ToString();
        }
        #endregion
    }
}
