/*
 * Runs one scheduled extraction task on the server. DoInternalExecute checks the thread culture
 * and validates the task, waiting on its group when it belongs to one. It then loads the
 * extraction configuration into the job parameters, builds an ETLExtraction and runs passes while
 * they keep reporting records. FinalizeExtraction then writes logs, summaries and cleanup. Detail
 * lines and error records from the extraction arrive through AddLogDetail and AddSchedulerErro,
 * which queue the work on pool threads and count it in _mensagensPendentes, so
 * AguardaMensagensDeLog can wait before the buffers are saved. Panel updates go through
 * UpdateLogResumo and its siblings, which act only when JobETL matches the task's Tra_Id. When
 * requested and the run was clean, a follow-up interface job is created and submitted to the
 * scheduler.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Diagnostics;
using System.Drawing;
using System.Xml;

using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;
using Zallavel.Software.ETL.EXT.Common.Extracao;
using Zallavel.Software.ETL.EXT.Common.SAPClasses;
using Zallavel.Software.Framework.BaseClasses;
using Zallavel.Software.Framework.Server.BaseClasses;
using Zallavel.Software.ETL.EXT.Common.Connectors.WebService;

namespace Zallavel.Software.ETL.EXT.Servers.Extracao
{
    /// <summary>
    /// Scheduler job for extraction tasks. Members such as CurrentSchedulerJob, CurrentJobParams,
    /// ServerDataAccess, Trace, SaveJobParams, GetTaskStatus and CurrentTaskStatus are inherited
    /// from ServerJob. The instance fields below hold the state of the task being run: buffered
    /// detail lines, queued error records, the pending-delivery counter, the cached timeout and the
    /// accumulated capa count.
    /// </summary>
    class ExtracaoServerJob : ServerJob
    {
        /// <summary>
        /// Win32 LCTYPE value that asks GetLocaleInfo for the English name of the locale's country;
        /// GetWinCountryRegionName passes it in both of its calls.
        /// </summary>
        const int LOCALE_SENGCOUNTRY = 0x1002;
        /// <summary>
        /// Running total of RecordsProcessCapa across extraction passes, null until a pass reports
        /// a value. FinalizeExtraction compares it with the computed total to choose between the
        /// plain summary and the one that also shows the main-table count.
        /// </summary>
        private long? _registrosCapa = null;
        /// <summary>
        /// Win32 GetLocaleInfo with a Unicode buffer. With a null buffer and size 0 it returns the
        /// buffer size needed in characters, terminator included; with a buffer it returns the
        /// characters written, or 0 on failure.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
        public static extern int GetLocaleInfo(int Locale, int LCType,
           [Out] StringBuilder lpLCData, int cchData);

        /// <summary>
        /// Mapping id copied from the ETM_ID column of the parameter row read in
        /// BuscarParametrosExtracao; here it is only written to the trace.
        /// </summary>
        private string _idMapping;
        /// <summary>
        /// Timeout cache used by TimeOutSap. Null means not loaded yet, so the first read triggers
        /// GetSAPTimeOutParam and its database lookup, and later reads reuse the stored value.
        /// </summary>
        private int? _timeOutSap = null;
        /// <summary>
        /// Detail logging level. It holds the enum's default value until BuscarParametrosExtracao
        /// sets it; InternalAddLogDetail and SaveLogDetail do nothing unless it equals FullLog.
        /// </summary>
        private ETLLogLevel _logLevel;

        /// <summary>
        /// Task id for event log entries. It falls back to an empty string when there is no current
        /// job or its task id is empty, so ETLWriteEventLogTask never receives null from here.
        /// </summary>
        private string TaskId
        {
            get
            {
                if (CurrentSchedulerJob != null && !string.IsNullOrEmpty(CurrentSchedulerJob.Scd_TaskId))
                    return CurrentSchedulerJob.Scd_TaskId;

                return string.Empty;
            }
        }

        /// <summary>
        /// Detail lines buffered per task id until SaveLogDetail writes them. Writers lock on the
        /// dictionary itself; FinalizeExtraction empties the task's list after saving it.
        /// </summary>
        private Dictionary<string, List<string>> _msgDetail = new Dictionary<string, List<string>>();
        /// <summary>
        /// Error records waiting to be written. SaveSchedulerErroLog replaces this list with a new
        /// one under _lockErros rather than copying it, so a reference taken earlier points to a
        /// list that no longer receives records.
        /// </summary>
        private List<ETLSchedulerErrosLog> _schedulerErros = new List<ETLSchedulerErrosLog>();
        /// <summary>
        /// Lock object held for every append to _schedulerErros and for every swap of the list.
        /// </summary>
        private readonly object _lockErros = new object();
        /// <summary>
        /// Number of AddLogDetail and AddSchedulerErro deliveries queued but not yet finished.
        /// Interlocked increments and decrements keep it consistent across pool threads, and
        /// AguardaMensagensDeLog waits for it to reach zero.
        /// </summary>
        private int _mensagensPendentes;

        /// <summary>
        /// Delegate type used to run InternalAddLogDetail asynchronously through BeginInvoke.
        /// </summary>
        private delegate void AddLogDetailDelegate(string message);
        /// <summary>
        /// Passes the server, the application parameters and the scheduler job straight to
        /// ServerJob; no state of this class is set here.
        /// </summary>
        public ExtracaoServerJob(BusinessServer currServer, ApplicationParams logInfo, SchedulerJob jobObject) : base(currServer, logInfo, jobObject) { }

        /// <summary>
        /// Only calls the base initialization; everything specific to the run is set up in
        /// DoInternalExecute.
        /// </summary>
        public override void InitEnvironment()
        {
            base.InitEnvironment();
        }

        #region .: Private Methods :.
        /// <summary>
        /// Hands one detail line to the log without blocking the caller: the line is stored by
        /// InternalAddLogDetail on a thread-pool thread through the delegate's BeginInvoke.
        /// CreateObjectExtraction wires it to ETLExtraction.LogDetailMethod, and FinalizeExtraction
        /// also calls it directly for the suspension message.
        /// </summary>
        public void AddLogDetail(string message)
        {
            AddLogDetailDelegate add = new AddLogDetailDelegate(InternalAddLogDetail);
            // The counter is raised before the work is queued, so AguardaMensagensDeLog cannot see
            // zero in the gap between this call and the start of the delivery.
            Interlocked.Increment(ref _mensagensPendentes);
            // MensagemEntregue runs as the completion callback and lowers the counter again once
            // the delivery has finished.
            add.BeginInvoke(message, MensagemEntregue, null);
        }

        /// <summary>
        /// Stores one detail line under the current task id. Below FullLog the line is discarded,
        /// so at lower levels nothing ever reaches SaveLogDetail.
        /// </summary>
        public void InternalAddLogDetail(string message)
        {
            if (_logLevel == ETLLogLevel.FullLog)
            {
                // Several pool threads can deliver lines at the same time; the lock keeps the key
                // check, the creation of the list and the append together.
                lock (_msgDetail)
                {
                    if (!_msgDetail.ContainsKey(CurrentSchedulerJob.Scd_TaskId))
                    {
                        _msgDetail.Add(CurrentSchedulerJob.Scd_TaskId, new List<string>());
                    }

                    // Each stored line is the current time, formatted with the culture of the
                    // thread running the delivery, followed by ' - ###' and the message text.
                    _msgDetail[CurrentSchedulerJob.Scd_TaskId].Add(string.Format("{0} - ###{1}", DateTime.Now, message));
                }
            }
        }

        /// <summary>
        /// Writes the buffered detail lines of the current task to ETL_SCHEDULER_JOBLOG, packing up
        /// to 1000 lines into each row. The out flag becomes true when at least one row was built
        /// or when anything failed; FinalizeExtraction uses it to point the user at the
        /// observations.
        /// </summary>
        private void SaveLogDetail(out bool possuiJobLog)
        {
            possuiJobLog = false;

            // At lower levels InternalAddLogDetail stores nothing, so there is nothing to save and
            // the flag stays false.
            if (_logLevel == ETLLogLevel.FullLog)
            {
                try
                {
                    // Grava atividades realizadas de forma auxiliar
                    ETLLogDetailDataSet.ETL_SCHEDULER_JOBLOGDataTable table = new ETLLogDetailDataSet.ETL_SCHEDULER_JOBLOGDataTable();

                    // One end time is taken before the loop and shared by every row written in
                    // this save.
                    Int32 i = 0;
                    DateTime dtEnd = DateTime.Now;

                    while (i < _msgDetail[CurrentSchedulerJob.Scd_TaskId].Count)
                    {
                        List<string> sendInfo = new List<string>();

                        // rangeCount is how many lines remain after index i; the cap keeps
                        // GetRange within the list on the last chunk.
                        int rangeCount = _msgDetail[CurrentSchedulerJob.Scd_TaskId].Count - i;
                        sendInfo.AddRange(_msgDetail[CurrentSchedulerJob.Scd_TaskId].GetRange(i, rangeCount >= 1000 ? 1000 : rangeCount));


                        ETLLogDetailDataSet.ETL_SCHEDULER_JOBLOGRow row = table.NewETL_SCHEDULER_JOBLOGRow();

                        row.ESJ_ID = Utils.NewGuid();
                        // The two casts expect the job's start and request dates to be set; a
                        // failure here is caught below like any other save error.
                        row.ESJ_STARTDATE = (DateTime)CurrentSchedulerJob.Scd_StartDate;
                        row.ESJ_REQUESTDATE = (DateTime)CurrentSchedulerJob.Scd_RequestDate;
                        row.ESJ_ENDDATE = dtEnd;
                        // Each row stores its whole chunk as one serialized string array rather
                        // than one row per line.
                        row.ESJ_LOGINFO = Utils.SerializeObject(sendInfo.ToArray());
                        row.SCD_TASKID = CurrentSchedulerJob.Scd_TaskId;

                        table.Rows.Add(row);

                        i = i + 1000;
                    }

                    if (table != null && table.Rows != null && table.Rows.Count > 0)
                    {
                        possuiJobLog = true;

                        AddLog(string.Format("Enviando '{0}' informação(es) de Detalhamento(s) do(s) Log(s) -  para ser(em) gravada(s) no Banco.", table.Rows.Count));

                        // Uses the job's shared connection, opening it if closed; the connection
                        // is left open here.
                        if (!ServerDataAccess.Connected)
                            ServerDataAccess.OpenConnection();

                        // BatchInsert returns a table of the rows that failed, each with a Message
                        // column; a connection-level failure is reported separately through
                        // DataBaseException.
                        DataTable errorTable = ServerDataAccess.BatchInsert(table);

                        if (ServerDataAccess.DataBaseException != null)
                        {
                            AddLog(string.Format("Falha ao gravar o Detalhamento do Log no Banco. DataBaseException - Erro: '{0}' , StackTrace: '{1}'.", ServerDataAccess.DataBaseException.Message, ServerDataAccess.DataBaseException.StackTrace));
                            throw ServerDataAccess.DataBaseException;
                        }

                        // Per-row failures are joined into one exception message, one line each,
                        // so the catch logs them together.
                        if (errorTable.Rows.Count > 0)
                        {
                            string msg = string.Empty;

                            foreach (DataRow row in errorTable.Rows)
                                msg += Environment.NewLine + row["Message"];

                            throw new Exception(msg);
                        }
                    }
                }
                catch (Exception exc)
                {
                    // Errors are logged and not rethrown, so a failed detail save does not stop
                    // FinalizeExtraction; the flag is still set so the caller warns about the
                    // observations.
                    possuiJobLog = true;
                    AddLog(string.Format("Falha ao gravar os Detalhamentos dos Logs - Erro: '{0}' , StackTrace: '{1}'.", exc.Message, exc.StackTrace));
                }
            }
        }

        /// <summary>
        /// Queues an error record from the extraction, wired to LogSchedulerErrosMethod, and
        /// returns at once. InternalAddSchedulerErro builds and stores the record on a pool thread,
        /// counted in _mensagensPendentes exactly like AddLogDetail.
        /// </summary>
        public void AddSchedulerErro(string origem, string possicao, string erro, string dadoOrigem, SchedulerErroStatusEnum status, string pkPrincipal, string registroPrincipal)
        {
            AddSchedulerErroDelegate add = new AddSchedulerErroDelegate(InternalAddSchedulerErro);
            Interlocked.Increment(ref _mensagensPendentes);
            // The delivery carries origin, position, error text, source data and status;
            // MensagemEntregue is again the completion callback.
            add.BeginInvoke(origem, possicao, erro, dadoOrigem, status, MensagemEntregue, null);

        }

        /// <summary>
        /// Builds one ETLSchedulerErrosLog for the current task and appends it under _lockErros.
        /// Task id and Scd_Id are read when the delivery runs, not when AddSchedulerErro was
        /// called. PreencheStatus fills the Status string that later code compares with '0', '2'
        /// and '3'.
        /// </summary>
        public void InternalAddSchedulerErro(string origem, string possicao, string erro, string dadoOrigem, SchedulerErroStatusEnum status)
        {
            ETLSchedulerErrosLog sc = new ETLSchedulerErrosLog();

            sc.TaskId = CurrentSchedulerJob.Scd_TaskId;
            sc.ScdId = CurrentSchedulerJob.Scd_Id;
            sc.Origem = origem;
            sc.Possicao = possicao;
            sc.Erro = erro;
            sc.DadoOrigem = dadoOrigem;
            sc.PreencheStatus(status);

            lock (_lockErros)
                _schedulerErros.Add(sc);
        }

        /// <summary>
        /// Completion callback shared by both asynchronous deliveries; it runs once per queued call
        /// and balances the increment made before BeginInvoke.
        /// </summary>
        private void MensagemEntregue(IAsyncResult resultado)
        {
            Interlocked.Decrement(ref _mensagensPendentes);
        }

        /// <summary>
        /// Aguarda a entrega das mensagens de Log e de Erro enviadas por AddLogDetail e AddSchedulerErro.
        /// </summary>
        private void AguardaMensagensDeLog()
        {
            // Polls every 10 ms with a volatile read so updates made on pool threads are seen.
            // There is no timeout: the method returns once every queued delivery has run its
            // callback.
            while (Volatile.Read(ref _mensagensPendentes) > 0)
                Thread.Sleep(10);
        }
        /// <summary>
        /// Writes the pending error records and returns true when any written record had Status '0'
        /// or '2'. Records that arrive while the first batch is written get one more pass, unless
        /// the error limit was hit, in which case they are only mentioned in the trace.
        /// </summary>
        private bool SaveSchedulerErroLog(bool execaoETLErrorLimit)
        {
            bool erroGravacao = false;

            if (_schedulerErros != null && _schedulerErros.Count > 0)
            {
                List<ETLSchedulerErrosLog> schedulerErrosAux;
                // Swapping in a fresh list lets deliveries keep appending while the taken records
                // are written outside the lock.
                lock (_lockErros)
                {
                    schedulerErrosAux = _schedulerErros;
                    _schedulerErros = new List<ETLSchedulerErrosLog>();
                }

                // Records added during this write land in the new list and are checked just below.
                erroGravacao = InternalSaveSchedulerErroLog(schedulerErrosAux);

                if (_schedulerErros.Count > 0)
                {
                    // At the error limit the late records are not written; the clear at the end of
                    // this block discards them.
                    if (execaoETLErrorLimit)
                        AddLog("Exitem outros Erros que não seram gravados no Banco, pois ultrapassaram o Limite configurado.");
                    else
                    {
                        lock (_lockErros)
                        {
                            schedulerErrosAux = _schedulerErros;
                            _schedulerErros = new List<ETLSchedulerErrosLog>();
                        }

                        // The second pass is combined with the first, so a status '0' or '2' in
                        // either batch makes the method return true.
                        if (InternalSaveSchedulerErroLog(schedulerErrosAux))
                            erroGravacao = true;
                    }
                }

                schedulerErrosAux.Clear();
                // Drops anything that arrived after the last swap, so the list is empty when the
                // method returns.
                lock (_lockErros)
                    _schedulerErros.Clear();
            }
            else
                AddLog("Nenhuma informação de Erro foi enviada para ser gravada no Banco.");

            return erroGravacao;
        }

        /// <summary>
        /// Writes a batch of error records to ETL_SCHEDULER_ERROS_LOG through its own connection
        /// built from the framework connection settings, flushing every 1000 rows and then the
        /// remainder. With 2300 records the flushes hold 1000, 1000 and 300 rows. The return value
        /// comes from record statuses, not from whether the inserts succeeded.
        /// </summary>
        private bool InternalSaveSchedulerErroLog(List<ETLSchedulerErrosLog> schedulerErrosAux)
        {
            bool erroGravacao = false;

            AddLog(string.Format("Enviando '{0}' informação(es) de Erro(s) para ser(em) gravada(s) no Banco.", schedulerErrosAux.Count));

            // Grava atividades realizadas de forma auxiliar
            ETLLogErrosDataSet.ETL_SCHEDULER_ERROS_LOGDataTable table = new ETLLogErrosDataSet.ETL_SCHEDULER_ERROS_LOGDataTable();

            // A separate ServerDataAccess is used, so the opens and closes in this method leave
            // the job's shared connection alone.
            ServerDataAccess serverDataAccess = new ServerDataAccess();
            ConnectionInfo info = DataUtils.LoadDatabaseConfiguration(EnvironmentInformation.FrameworkConnection);
            DataUtils.OpenDatabaseConnection(info, serverDataAccess);
            try
            {
                foreach (ETLSchedulerErrosLog schedulerAux in schedulerErrosAux)
                {
                    // Status '0' or '2' marks a warning for the caller; the flag is set before the
                    // row is inserted, so it holds even when the insert fails.
                    if (schedulerAux.Status == "0" || schedulerAux.Status == "2")
                        erroGravacao = true;

                    ETLLogErrosDataSet.ETL_SCHEDULER_ERROS_LOGRow row = table.NewETL_SCHEDULER_ERROS_LOGRow();

                    row.ESE_ID = Utils.NewGuid();
                    row.SCD_TASKID = schedulerAux.TaskId;
                    row.SCD_ID = schedulerAux.ScdId;
                    row.ESE_ORIGEM = schedulerAux.Origem;
                    row.ESE_POSSICAO = schedulerAux.Possicao;
                    // Empty error text leaves ESE_ERRO unset. Text longer than 255 characters is
                    // cut to its first 250: 300 characters become 250, while exactly 255 are
                    // stored whole.
                    if (!string.IsNullOrEmpty(schedulerAux.Erro))
                    {
                        if (schedulerAux.Erro.Length > 255)
                            row.ESE_ERRO = schedulerAux.Erro.Substring(0, 250);
                        else
                            row.ESE_ERRO = schedulerAux.Erro;
                    }
                    // Source data is stored serialized, and only when it is non-empty.
                    if (!string.IsNullOrEmpty(schedulerAux.DadoOrigem))
                        row.ESE_DADO_ORIG = Utils.SerializeObject(schedulerAux.DadoOrigem);
                    row.ESE_STATUS = schedulerAux.Status;

                    table.Rows.Add(row);

                    // Flush point: once 1000 rows are collected they are sent before further rows
                    // are added.
                    if (table.Rows.Count >= 1000)
                    {
                        try
                        {
                            // The finally below closes the connection after every flush, so each
                            // batch has to reopen it.
                            if (!serverDataAccess.Connected)
                                serverDataAccess.OpenConnection();

                            DataTable errorTable = serverDataAccess.BatchInsert(table);

                            // A connection-level failure is logged with its stack trace and
                            // rethrown into the catch that follows.
                            if (serverDataAccess.DataBaseException != null)
                            {
                                AddLog(string.Format("Falha ao gravar os erros no Banco. DataBaseException - Erro: '{0}' , StackTrace: '{1}'.", serverDataAccess.DataBaseException.Message, serverDataAccess.DataBaseException.StackTrace));
                                throw serverDataAccess.DataBaseException;
                            }

                            // Failed rows are reported against the total handed in, then their
                            // messages are joined into one exception.
                            if (errorTable.Rows.Count > 0)
                            {
                                string msg = string.Format("Foram Enviados Registros de Erro para Banco: '{0}'.", schedulerErrosAux.Count);
                                msg = string.Format("{0} Ocorreram erros de Gravação em '{1}' Registros.", msg, errorTable.Rows.Count);
                                AddLog(msg);
                                msg = string.Empty;
                                foreach (DataRow row2 in errorTable.Rows)
                                    msg += Environment.NewLine + row2["Message"];

                                throw new Exception(msg);
                            }
                        }
                        catch (Exception exc)
                        {
                            // A failed batch is logged and dropped; the loop goes on with the next
                            // records instead of aborting the save.
                            AddLog(string.Format("Ocorreu o seguinte problema ao gravar as mensagens de erro do processo: '{0}'", exc.Message));
                        }
                        finally
                        {
                            // Clearing here means a failed batch is not retried, and the next
                            // batch starts empty.
                            table.Rows.Clear();
                            serverDataAccess.CloseConnection();
                        }
                    }
                }
                // Sends the remainder below 1000 rows, with the same handling as the in-loop
                // flush; with 2300 records this sends the last 300.
                if (table.Rows.Count > 0)
                {
                    try
                    {
                        if (!serverDataAccess.Connected)
                            serverDataAccess.OpenConnection();

                        DataTable errorTable = serverDataAccess.BatchInsert(table);

                        if (serverDataAccess.DataBaseException != null)
                        {
                            AddLog(string.Format("Falha ao gravar os erros no Banco. DataBaseException - Erro: '{0}' , StackTrace: '{1}'.", serverDataAccess.DataBaseException.Message, serverDataAccess.DataBaseException.StackTrace));
                            throw serverDataAccess.DataBaseException;
                        }

                        if (errorTable.Rows.Count > 0)
                        {
                            string msg = string.Format("Foram Enviados Registros de Erro para Banco: '{0}'.", schedulerErrosAux.Count);
                            msg = string.Format("{0} Ocorreram erros de Gravação em '{1}' Registros.", msg, errorTable.Rows.Count);
                            AddLog(msg);
                            msg = string.Empty;
                            foreach (DataRow row2 in errorTable.Rows)
                                msg += Environment.NewLine + row2["Message"];

                            throw new Exception(msg);
                        }
                    }
                    catch (Exception exc)
                    {
                        AddLog(string.Format("Ocorreu o seguinte problema ao gravar as mensagens de erro do processo: Erro: '{0}' - StackTrace: '{1}'", exc.Message, exc.StackTrace));
                    }
                    finally
                    {
                        table.Rows.Clear();
                        serverDataAccess.CloseConnection();
                    }
                }
            }
            catch (Exception exc)
            {
                // Catches failures outside the batch sends, such as building a row. The details go
                // to the Windows event log under the PW.ETL source with this task's id.
                AddLog(string.Format("Ocorreu o seguinte problema ao recuperar os erros dos registros no processo: '{0}'", exc.Message));
                string exMessage = (exc.InnerException == null) ? exc.Message : string.Format("'{0}'.{1}InnerException.Message:'{2}'.", exc.Message, Environment.NewLine, exc.InnerException.Message);

                string msgBatch = (exc.InnerException == null) ? String.Format("Erro ao recuperar os erros dos registros no processo.{2} - Detalhes: {0}{2}Trace: {1}", exMessage, exc.StackTrace, Environment.NewLine) :
                    String.Format("Erro ao recuperar os erros dos registros no processo.{3} - Detalhes: {0}{3}Trace: '{1}' - InnerException.Trace: '{2}'", exMessage, exc.StackTrace, exc.InnerException.StackTrace, Environment.NewLine);

                ETLUtils.ETLWriteEventLogTask("PW.ETL", msgBatch, EventLogEntryType.Error, TaskId);
            }
            finally
            {
                // Closes the separate connection if a flush left it open.
                if (serverDataAccess.Connected)
                    serverDataAccess.CloseConnection();
            }

            return erroGravacao;
        }

        /// <summary>
        /// Removes earlier logs of this task. The shared connection is opened before the base
        /// removal runs, then DeleteLogJob clears the extraction's own detail and error tables
        /// through a separate connection.
        /// </summary>
        protected override void DoInternalRemove()
        {
            AddLog("Deletando Logs anteriores da Tarefa...");

            if (!ServerDataAccess.Connected)
                ServerDataAccess.OpenConnection();

            base.DoInternalRemove();

            DeleteLogJob();
        }

        /// <summary>
        /// Deletes the ETL_SCHEDULER_JOBLOG rows of this task id, and the ETL_SCHEDULER_ERROS_LOG
        /// rows that belong to this Scd_Id or carry no Scd_Id but this task id. Failures are only
        /// traced.
        /// </summary>
        private void DeleteLogJob()
        {
            ServerDataAccess serverDataAccess = new ServerDataAccess();
            ConnectionInfo info = DataUtils.LoadDatabaseConfiguration(EnvironmentInformation.FrameworkConnection);
            DataUtils.OpenDatabaseConnection(info, serverDataAccess);

            // Values are formatted into the SQL text; EscapeSqlValue doubles single quotes so a
            // quote inside an id cannot end the literal early.
            string commandText = "DELETE FROM ETL_SCHEDULER_JOBLOG WHERE SCD_TASKID = '{0}'";
            string commandText1 = "DELETE FROM ETL_SCHEDULER_ERROS_LOG WHERE SCD_ID = '{0}' OR (SCD_ID IS NULL AND SCD_TASKID = '{1}')";

            try
            {
                // Remove logs anteriores da tarefa
                serverDataAccess.Execute(string.Format(commandText, EscapeSqlValue(CurrentSchedulerJob.Scd_TaskId)));
                serverDataAccess.Execute(string.Format(commandText1, EscapeSqlValue(CurrentSchedulerJob.Scd_Id), EscapeSqlValue(CurrentSchedulerJob.Scd_TaskId)));
            }
            catch (Exception ex)
            {
                // A failed delete is traced and swallowed, so the saves that follow still run.
                Trace("Falha ao Deletar Logs anteriores da Tarefa. - Erro: " + ex.Message);
            }
            finally
            {
                if (serverDataAccess.Connected)
                    serverDataAccess.CloseConnection();
            }
        }

        /// <summary>
        /// Turns the value into text and doubles every single quote, so ab'c becomes ab''c; a null
        /// value becomes an empty string through Convert.ToString.
        /// </summary>
        private static string EscapeSqlValue(object value)
        {
            return Convert.ToString(value).Replace("'", "''");
        }

        /// <summary>
        /// Routes job messages to the base Trace with a '### ' prefix; it is also the handler wired
        /// to the extraction's LogMethod.
        /// </summary>
        private void AddLog(string message)
        {
            Trace("### " + message);
        }

        /// <summary>
        /// Decides whether panel updates apply: true only when Tra_Id equals the fixed identifier
        /// below, compared as an exact string including braces and letter case. A null or blank
        /// Tra_Id is replaced by an empty string before returning false.
        /// </summary>
        private bool JobETL()
        {
            if (string.IsNullOrWhiteSpace(CurrentSchedulerJob.Tra_Id))
            {
                CurrentSchedulerJob.Tra_Id = string.Empty;
                return false;
            }
            if (CurrentSchedulerJob.Tra_Id != "{554d222c-7484-4a40-b2f4-d329a4780795}")
                return false;
            return true;
        }

        /// <summary>
        /// Returns true when at least one ETL_MAPPING row is linked through ETL_REM_SYS_PARAM to
        /// the given ESP_ID; the id is escaped and formatted into the query.
        /// </summary>
        private bool IsContabConc(string p)
        {
            DataTable table = base.ServerDataAccess.Select("ETL_MAPPING", string.Format(@"select m.etm_id, m.ETM_CODIGO
                                            from ETL_MAPPING m, ETL_REM_SYS_PARAM s
                                            where m.etm_id = s.etm_id and
                                            s.ESP_ID =  '{0}'", EscapeSqlValue(p)));

            if (table.Rows.Count > 0)
                return true;
            else
                return false;
        }

        /// <summary>
        /// Writes a report of the regional settings to the trace: culture names, date patterns and
        /// number formats, each with sample values. It reads settings and changes nothing.
        /// </summary>
        private void ValidaCultureInfo()
        {
            AddLog("Dados da Configuração Regional ----------------");

            CultureInfo ci = CultureInfo.CurrentCulture;

            long numInt = 12345;
            // Sample value 12345 + 6789/10000 = 12345.6789, computed in decimal so no binary
            // rounding enters. Under pt-BR the 'N' format prints numInt as 12.345,00, this value
            // as 12.345,68, and their negatives as -12.345,00 and -12.345,68.
            decimal numDecJust = numInt + (decimal)6789 / 10000;


            StringBuilder sb = new StringBuilder();
            sb.AppendLine("----------------CurrentCulture ----------------");
            sb.AppendLine(String.Format("The .NET Region name: {0}", GetNetCountryRegionName(ci)));
            sb.AppendLine(String.Format("The Win32 Region name: {0}", GetWinCountryRegionName(ci)));

            sb.AppendLine(String.Format("Name: '{0}'", ci.Name));
            sb.AppendLine(String.Format("NativeName: '{0}'", ci.NativeName));
            sb.AppendLine(String.Format("DisplayName: '{0}'", ci.DisplayName));
            sb.AppendLine(String.Format("EnglishName: '{0}'", ci.EnglishName));

            sb.AppendLine("CurrentCulture.DateTimeFormat  ----------------");
            sb.AppendLine(String.Format("DateSeparator: '{0}'", ci.DateTimeFormat.DateSeparator));
            sb.AppendLine(String.Format("ShortDate: '{0}'", ci.DateTimeFormat.ShortDatePattern));
            sb.AppendLine(String.Format("LongDate: '{0}'", ci.DateTimeFormat.LongDatePattern));
            sb.AppendLine(String.Format("ShortTime: '{0}'", ci.DateTimeFormat.ShortTimePattern));
            sb.AppendLine(String.Format("LongTime: '{0}'", ci.DateTimeFormat.LongTimePattern));

            sb.AppendLine("CurrentCulture.NumberFormat  ----------------");
            sb.AppendLine(String.Format("DecimalSeparator: '{0}'", ci.NumberFormat.NumberDecimalSeparator));
            sb.AppendLine(String.Format("DecimalDigits: '{0}'", ci.NumberFormat.NumberDecimalDigits));
            sb.AppendLine(String.Format("GroupSeparator: '{0}'", ci.NumberFormat.NumberGroupSeparator));
            // The label says GroupSizes; the value printed is numInt formatted with 'N', which
            // shows the grouping in practice.
            sb.AppendLine(String.Format("GroupSizes: '{0}'", numInt.ToString("N", ci.NumberFormat)));
            sb.AppendLine(String.Format("NegativeSign: '{0}'", ci.NumberFormat.NegativeSign));
            sb.AppendLine(String.Format("Ex.NegativeSign: '{0}'", (-numInt).ToString("N", ci)));
            sb.AppendLine(String.Format("Zeros a Esquerda: '{0}'", numDecJust.ToString("N", ci)));
            sb.AppendLine(String.Format("CurrencySymbol: '{0}'", ci.NumberFormat.CurrencySymbol));
            sb.AppendLine(String.Format("Ex.Positivo: '{0}'", numDecJust.ToString("N", ci)));
            sb.AppendLine(String.Format("Ex.Negativo: '{0}'", (-numDecJust).ToString("N", ci)));

            // CultureInfo.CurrentCulture reads the current thread's culture, so this second block
            // reports the same culture again and adds the managed thread id.
            ci = Thread.CurrentThread.CurrentCulture;
            sb.AppendLine("----------------Thread.CurrentThread ----------------");
            sb.AppendLine(String.Format("ManagedThreadId: '{0}'", Thread.CurrentThread.ManagedThreadId));
            sb.AppendLine(String.Format("The .NET Region name: {0}", GetNetCountryRegionName(ci)));
            sb.AppendLine(String.Format("The Win32 Region name: {0}", GetWinCountryRegionName(ci)));

            sb.AppendLine(String.Format("Name: '{0}'", ci.Name));
            sb.AppendLine(String.Format("NativeName: '{0}'", ci.NativeName));
            sb.AppendLine(String.Format("DisplayName: '{0}'", ci.DisplayName));
            sb.AppendLine(String.Format("EnglishName: '{0}'", ci.EnglishName));

            sb.AppendLine("Thread.CurrentCulture.DateTimeFormat  ----------------");
            sb.AppendLine(String.Format("DateSeparator: '{0}'", ci.DateTimeFormat.DateSeparator));
            sb.AppendLine(String.Format("ShortDate: '{0}'", ci.DateTimeFormat.ShortDatePattern));
            sb.AppendLine(String.Format("LongDate: '{0}'", ci.DateTimeFormat.LongDatePattern));
            sb.AppendLine(String.Format("ShortTime: '{0}'", ci.DateTimeFormat.ShortTimePattern));
            sb.AppendLine(String.Format("LongTime: '{0}'", ci.DateTimeFormat.LongTimePattern));

            sb.AppendLine("Thread.CurrentCulture.NumberFormat  ----------------");
            sb.AppendLine(String.Format("DecimalSeparator: '{0}'", ci.NumberFormat.NumberDecimalSeparator));
            sb.AppendLine(String.Format("DecimalDigits: '{0}'", ci.NumberFormat.NumberDecimalDigits));
            sb.AppendLine(String.Format("GroupSeparator: '{0}'", ci.NumberFormat.NumberGroupSeparator));
            sb.AppendLine(String.Format("GroupSizes: '{0}'", numInt.ToString("N", ci.NumberFormat)));
            sb.AppendLine(String.Format("NegativeSign: '{0}'", ci.NumberFormat.NegativeSign));
            sb.AppendLine(String.Format("Ex.NegativeSign: '{0}'", (-numInt).ToString("N", ci)));
            sb.AppendLine(String.Format("Zeros a Esquerda: '{0}'", numDecJust.ToString("N", ci)));
            sb.AppendLine(String.Format("CurrencySymbol: '{0}'", ci.NumberFormat.CurrencySymbol));
            sb.AppendLine(String.Format("Ex.Positivo: '{0}'", numDecJust.ToString("N", ci)));
            sb.AppendLine(String.Format("Ex.Negativo: '{0}'", (-numDecJust).ToString("N", ci)));

            AddLog(sb.ToString());
        }

        /// <summary>
        /// English region name through .NET. RegionInfo rejects cultures without a region, such as
        /// neutral ones, and that exception becomes an empty string.
        /// </summary>
        private static string GetNetCountryRegionName(CultureInfo ci)
        {
            try
            {
                var regInfo = new RegionInfo(ci.LCID);
                return regInfo.EnglishName;
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// English country name straight from Windows. The first call, with a null buffer, asks for
        /// the size needed; the second fills a builder of that size. A result of 0 from the second
        /// call gives an empty string.
        /// </summary>
        private static string GetWinCountryRegionName(CultureInfo ci)
        {
            int size = GetLocaleInfo(ci.LCID, LOCALE_SENGCOUNTRY, null, 0);
            var regionName = new StringBuilder(size);
            int result = GetLocaleInfo(ci.LCID, LOCALE_SENGCOUNTRY, regionName, size);
            if (result != 0) return regionName.ToString();
            else return string.Empty;
        }
        #endregion .: Private Methods :.

        protected override void DoInternalExecute()
        {
            // Eight checks across the thread culture and CultureInfo.CurrentCulture; any
            // difference from pt-BR, dd/MM/yyyy, ',' or '.' triggers the warning and the reset.
            // Dates later turned into text with ToString and parsed back with TryParse in
            // UpdateLogResumo depend on these settings.
            if (System.Threading.Thread.CurrentThread.CurrentCulture.Name != "pt-BR"
              || System.Threading.Thread.CurrentThread.CurrentCulture.DateTimeFormat.ShortDatePattern != "dd/MM/yyyy"
              || System.Threading.Thread.CurrentThread.CurrentCulture.NumberFormat.NumberDecimalSeparator != ","
              || System.Threading.Thread.CurrentThread.CurrentCulture.NumberFormat.NumberGroupSeparator != "."
              || System.Globalization.CultureInfo.CurrentCulture.Name != "pt-BR"
              || System.Globalization.CultureInfo.CurrentCulture.DateTimeFormat.ShortDatePattern != "dd/MM/yyyy"
              || System.Globalization.CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator != ","
              || System.Globalization.CultureInfo.CurrentCulture.NumberFormat.NumberGroupSeparator != ".")
            {
                StringBuilder sb = new StringBuilder();
                sb.AppendLine("----------------ATENÇÃO: Dados da Configuração Regional estão diferente do esperado!");
                sb.AppendLine("Podem ocorrer 'Comportamentos Anômalos' no processo");
                sb.AppendLine("Thread.CurrentCulture");
                sb.AppendLine(String.Format("Name  = '{0}'", System.Threading.Thread.CurrentThread.CurrentCulture.Name));
                sb.AppendLine(String.Format("DateTimeFormat = '{0}'", System.Threading.Thread.CurrentThread.CurrentCulture.DateTimeFormat.ShortDatePattern));
                sb.AppendLine(String.Format("NumberDecimalSeparator = '{0}'", System.Threading.Thread.CurrentThread.CurrentCulture.NumberFormat.NumberDecimalSeparator));
                sb.AppendLine(String.Format("NumberGroupSeparator = '{0}'", System.Threading.Thread.CurrentThread.CurrentCulture.NumberFormat.NumberGroupSeparator));

                sb.AppendLine("CurrentCulture");
                sb.AppendLine(String.Format("Name = '{0}'", System.Globalization.CultureInfo.CurrentCulture.Name));
                sb.AppendLine(String.Format("DateTimeFormat = '{0}'", System.Globalization.CultureInfo.CurrentCulture.DateTimeFormat.ShortDatePattern));
                sb.AppendLine(String.Format("NumberDecimalSeparator = '{0}'", System.Globalization.CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator));
                sb.AppendLine(String.Format("NumberGroupSeparator = '{0}'", System.Globalization.CultureInfo.CurrentCulture.NumberFormat.NumberGroupSeparator));
                sb.AppendLine("Será ajustado para 'pt-BR' para minimizar possiveis impactos");

                // A culture created by name can pick up user overrides from the machine, so the
                // short date pattern is forced again on the new, writable instance. The report
                // logged right after holds the values captured before this reset.
                System.Threading.Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("pt-BR");
                System.Threading.Thread.CurrentThread.CurrentCulture.DateTimeFormat.ShortDatePattern = "dd/MM/yyyy";

                AddLog(sb.ToString());
            }

            // The base execution runs before any extraction state is set up.
            base.DoInternalExecute();
            // ltaskParamOk tracks the group validation and ltaskTPOk whether the panel row exists.
            // They are combined below with the non-short-circuit &, which gives the same result as
            // && for two bools.
            bool ltaskParamOk = true, ltaskTPOk = true;
            bool execaoETLErrorLimit = false;
            bool possuiExecao = false;

            ETLExtraction Extracao = null;
            string taskId = string.Empty;
            string status = string.Empty;
            // Start time in ticks, handed to FinalizeExtraction to report the total duration of
            // the process.
            long startTimeTicks = DateTime.Now.Ticks;

            try
            {
                taskId = CurrentSchedulerJob.Scd_TaskId;

                AddLog("Iniciando a Extração...");

                AddLog(String.Format("Servidor da Execução: '{0}'", CurrentSchedulerJob.Scd_TaskOwner));

                if (ETLUtils.ClearPoolParam)
                    AddLog("Este Processo executa a limpeza do Pool de Conexões!");
                else
                    AddLog("Este Processo não executa a limpeza do Pool de Conexões!");

                // Writing the start entry to the event log is best effort; a failure is ignored
                // and the run goes on.
                try
                {
                    ETLUtils.ETLWriteEventLogTask("PW.ETL", String.Format("Tarefa :'{0}' - TaskId: '{1}' - Executada no Servidor: '{2}'", CurrentSchedulerJob.Scd_TaskDesc, CurrentSchedulerJob.Scd_TaskId, CurrentSchedulerJob.Scd_TaskOwner), EventLogEntryType.Information, taskId);
                }
                catch (Exception)
                {
                    //Ignore eventoog
                }


                ETLUtils.PreparaEventLogWindows();

                // Status as a numeric string through ScheduleStatus; '2' means InExecution and is
                // the status required for passes to run.
                status = ScheduleStatus(CurrentSchedulerJob.Scd_TaskStatus);

                // When the job has no parameters yet, the thread waits 60 seconds once before
                // reading CurrentJobParams again; a second empty read aborts the task.
                if (CurrentJobParams == null || CurrentJobParams.Count == 0)
                {
                    Trace("Verificando parâmetros para a Tarefa...");
                    System.Threading.Thread.Sleep(60000);
                }

                if (CurrentJobParams == null || CurrentJobParams.Count == 0)
                    throw new Exception("Nenhum parâmetro foi encontrado para esta Tarefa Ela não pode ser processada.");

                // Validações para Tarefa do Agrupamento
                if (CurrentJobParams.FindParam("GRJ_NOME") != null)
                {
                    // Group task: ControlaTarefaAgrupamento can block, polling every 10 seconds,
                    // until the group starts and earlier tasks of the group finish; it returns
                    // false on any failure.
                    AddLog(string.Format("Tarefa Criada no Agrupamento '{0}'.", CurrentJobParams.FindParam("GRJ_NOME").Value.ToString()));
                    ltaskParamOk = ControlaTarefaAgrupamento(taskId);

                    if (ltaskParamOk)
                    {
                        // The status is read again because the wait may have lasted long enough
                        // for it to change.
                        status = ScheduleStatus(CurrentSchedulerJob.Scd_TaskStatus);
                        if (JobETL())
                            ltaskTPOk = ValidaTarefaPainel();
                        // A suspended task writes '9' to the group row and '6' to its own panel
                        // row and does not run.
                        if (CurrentSchedulerJob.Scd_TaskStatus == SchedulerJob.ScheduleStatus.Suspended || CurrentSchedulerJob.Scd_TaskStatus == SchedulerJob.ScheduleStatus.AvaibleRestartWhenSuspend)
                        {
                            Trace("Tarefa suspensa pelo usuário");
                            UpdateLogResumoAgrup(taskId, "9", "Tarefa Suspensa.", DateTime.Now, DateTime.Now);
                            UpdateLogResumo(taskId, "6", "Tarefa Suspensa.", DateTime.Now.ToString(), DateTime.Now.ToString());
                            ltaskParamOk = false;
                        }
                        else if (ltaskParamOk & ltaskTPOk)
                        {
                            // Found and processed counters start at '0' for this run.
                            UpdateLogResumoTotalRegistros(taskId, "0", "0");
                            UpdateLogResumoAgrup(taskId, "2", "Tarefa em Execução", DateTime.Now, null);
                            // Suspended states were ruled out just above, so in effect this test
                            // only excludes FinalizeTaskWithPartialExecution.
                            if (CurrentSchedulerJob.Scd_TaskStatus != SchedulerJob.ScheduleStatus.Suspended
                               && CurrentSchedulerJob.Scd_TaskStatus != SchedulerJob.ScheduleStatus.AvaibleRestartWhenSuspend
                               && CurrentSchedulerJob.Scd_TaskStatus != SchedulerJob.ScheduleStatus.FinalizeTaskWithPartialExecution)
                            {
                                UpdateLogResumo(taskId, status, "Tarefa em Execução.", CurrentSchedulerJob.Scd_StartDate.ToString(), CurrentSchedulerJob.Scd_EndDate.ToString());
                            }
                        }
                    }

                }
                else
                {
                    // Validação para Tarefa Criada na Tela do Painel
                    if (JobETL())
                        ltaskTPOk = ValidaTarefaPainel();

                    // Task created from the panel: the panel check runs only when JobETL matches.
                    // Status '2' writes the running text; other statuses write the text chosen by
                    // GetMessageResult.
                    if (ltaskParamOk & ltaskTPOk)
                    {
                        status = ScheduleStatus(CurrentSchedulerJob.Scd_TaskStatus);
                        UpdateLogResumoTotalRegistros(taskId, "0", "0");
                        if (status == "2")
                            UpdateLogResumo(taskId, status, "Tarefa em Execução.", CurrentSchedulerJob.Scd_StartDate.ToString(), CurrentSchedulerJob.Scd_EndDate.ToString());
                        else
                            UpdateLogResumo(taskId, status, GetMessageResult(status), CurrentSchedulerJob.Scd_StartDate.ToString(), CurrentSchedulerJob.Scd_EndDate.ToString());
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure in the preparation marks the panel '4' with the current time as end,
                // and the exception is rethrown to the caller.
                AddLog("Falha ao iniciar a  Extração Erro: " + ex.Message);
                UpdateLogResumo(taskId, "4",
                    "Tarefa Finalizada com Erro - Verifique o Log.", CurrentSchedulerJob.Scd_StartDate.ToString(), DateTime.Now.ToString());
                throw;
            }

            // Suspension is checked again after preparation, for both kinds of task, before
            // anything is loaded; this path writes '6' to both rows.
            if (CurrentSchedulerJob.Scd_TaskStatus == SchedulerJob.ScheduleStatus.Suspended || CurrentSchedulerJob.Scd_TaskStatus == SchedulerJob.ScheduleStatus.AvaibleRestartWhenSuspend)
            {
                Trace("Tarefa suspensa pelo usuário");
                UpdateLogResumoAgrup(taskId, "6", "Tarefa Suspensa.", DateTime.Now, DateTime.Now);
                UpdateLogResumo(taskId, "6", "Tarefa Suspensa.", DateTime.Now.ToString(), DateTime.Now.ToString());
                ltaskParamOk = false;
            }
            else if (ltaskParamOk & ltaskTPOk)
            {
                // The culture report is written before parameters are loaded, so the log shows the
                // settings in force for the run.
                ValidaCultureInfo();

                // Order matters: BuscarParametrosExtracao fills XMLFile, LogLevel, connection and
                // threading parameters; ProcessJobParameters adds defaults and saves everything;
                // CreateObjectExtraction then reads XMLFile and throws when it is missing.
                try
                {
                    // Recupera dados do XML e monta dados necessários ao processo
                    BuscarParametrosExtracao();

                    // Valida e Cria parametros que serão utilizados no processo!
                    ProcessJobParameters();

                    //Prepara Objeto que realizara o Processo
                    Extracao = CreateObjectExtraction(true);

                    // Passes run only while the task is InExecution; any other status goes
                    // straight to the finally, which finalizes without running a pass.
                    if (status == "2")
                    {
                        #region Executa Processo de Extração!

                        int idLoop = 1;
                        long lastCount = 0;

                        Extracao.IdLoop = idLoop;

                        // SondaConnector flag from the parameters; a missing parameter counts as
                        // false.
                        bool lSondaConnector = CurrentJobParams.FindParam("SondaConnector") != null ? Convert.ToBoolean(CurrentJobParams.FindParam("SondaConnector").Value) : false;

                        bool lValidDadosOrigem = true;
                        string lTipoXMLMap = string.Empty;
                        if (CurrentJobParams.FindParam("TipoXMLMap") != null && !string.IsNullOrEmpty(CurrentJobParams.FindParam("TipoXMLMap").Value.ToString()))
                            lTipoXMLMap = CurrentJobParams.FindParam("TipoXMLMap").Value.ToString();

                        // Connectors matched here cannot report the source count, so the panel
                        // shows 'Não Identificado' and registrosSAP stays null. For example
                        // TipoXMLMap 'RFC' with SondaConnector true is traced as 'RFC
                        // (SondaConnector)'.
                        if (lSondaConnector || lTipoXMLMap.Contains("SondaConnector") || lTipoXMLMap.Contains("Assembly") || lTipoXMLMap.Contains("WebService") || lTipoXMLMap.Contains("XML"))
                        {
                            if (lSondaConnector && !lTipoXMLMap.Contains("SondaConnector"))
                                lTipoXMLMap = string.Format("{0} (SondaConnector)", lTipoXMLMap);

                            Trace(string.Format("ATENÇÃO!!! Não será validando o Número de Registros na Origem do Dados, pois o Conector '{0}' não suporta esta funcionalidade: '{0}'", lTipoXMLMap), TraceMessageLevel.Alert);
                            lValidDadosOrigem = false;

                            UpdateLogResumoTotalRegistros(taskId, "Não Identificado", null);
                        }

                        // Null means the source count is unknown; ExtracaoProcessExtraction then
                        // starts its parallel workers without sizing them from a count.
                        long? registrosSAP = null;

                        if (lValidDadosOrigem)
                        {
                            try
                            {
                                //Atualiza a Barra de progresso
                                registrosSAP = Extracao.VerificaTotalRegistrosOrigem();

                                // A known count goes to the panel as the found total; an unknown
                                // count, or a failure while counting, is shown as 'Não
                                // Identificado' and the run continues.
                                if (registrosSAP != null)
                                {
                                    Trace(String.Format("Preenchendo Número de Registros Encontrados: '{0}' !", registrosSAP.ToString()), TraceMessageLevel.Alert);
                                    UpdateLogResumoTotalRegistros(taskId, registrosSAP.ToString(), null);
                                }
                                else
                                {
                                    Trace("Não foi possível ao identificar o número de registros na Origem dos dados.", TraceMessageLevel.Alert);
                                    Trace("O contador de registros para barra de progresso não irá apresentar o percentual processado.", TraceMessageLevel.Alert);
                                    UpdateLogResumoTotalRegistros(taskId, "Não Identificado", null);
                                }
                            }
                            catch (Exception exc)
                            {
                                AddLog("Falha ao atualizar o contador de registros para barra de progresso. Erro: " + exc.Message);
                                UpdateLogResumoTotalRegistros(taskId, "Não Identificado", null);
                            }
                        }

                        // The first pass receives the source count; each later pass receives the
                        // previous pass's result in its place.
                        long registrosImportados = 0;

                        // Executa o processo de extração
                        registrosImportados = ExtracaoProcessExtraction(Extracao, registrosSAP); // Tanto  para parelelo quanto não paralelo    

                        // The capa total starts with the first pass's value and grows in the loop
                        // below.
                        _registrosCapa = Extracao.RecordsProcessCapa;

                        // Repeats passes while the last one reported records. The loop ends when a
                        // pass returns 0, when two loop passes in a row return the same nonzero
                        // count, or when the status leaves '2'.
                        while (registrosImportados > 0)
                        {
                            AddLog("Verificando se ainda Existem registros no SAP a serem processados.");
                            Extracao.IdLoop = idLoop;

                            // Before a repeated parallel pass, AddRecordsProcessCapa is called
                            // with (null, 0); it is the same method the parallel merge uses to add
                            // each worker's value.
                            if (CurrentJobParams.FindParam("RfcParalelNumThreads") != null)
                                Extracao.AddRecordsProcessCapa(null, 0);

                            registrosImportados = ExtracaoProcessExtraction(Extracao, registrosImportados); // Tanto  para parelelo quanto não paralelo

                            long? reg = Extracao.RecordsProcessCapa;

                            // Accumulates capa per pass: a first pass of 100 followed by a pass of
                            // 40 gives 140; a null value leaves the total unchanged.
                            if (reg != null)
                            {
                                if (_registrosCapa == null)
                                    _registrosCapa = reg;
                                else
                                    _registrosCapa = _registrosCapa + reg;
                            }

                            // Stall check. lastCount holds the previous loop pass only, so the
                            // first pass is not compared: first pass 800, then 500, then 500 again
                            // stops on the second 500. The repeated count is recorded as an error
                            // record and the loop is ended by zeroing the count.
                            if (lastCount == registrosImportados && registrosImportados > 0)
                            {
                                string fileName = string.Empty;
                                if (CurrentJobParams.FindParam("XMLFileName") != null)
                                    fileName = CurrentJobParams.FindParam("XMLFileName").Value.ToString();

                                AddSchedulerErro(String.Format("Extração: {0}", fileName), string.Empty,
                                    String.Format("Existem '{0}' registros no SAP. O Loop no processo de Extração não será executado novamente, pois a quantidade de registros no SAP não foi alterada no último processamento", registrosImportados),
                                    string.Empty, SchedulerErroStatusEnum.Error, string.Empty, string.Empty);
                                AddLog("O Loop no processo de Extração não será executado novamente.");
                                AddLog("A quantidade de registros no SAP não foi alterada no último processamento.");

                                if (_schedulerErros != null && _schedulerErros.Count > 0)
                                    AddLog(string.Format("Existem '{0}' registros no SAP. Verifique os Erros/Observações e processe uma nova Extração.", registrosImportados));
                                else
                                    AddLog(string.Format("Existem '{0}' registros no SAP. Verifique-os.", registrosImportados));

                                registrosImportados = 0;
                            }
                            else
                            {
                                if (registrosImportados > 0)
                                    AddLog(string.Format("Executando Loop '{0}' do processo de Extração. O processo será executado até não existir mais registros no SAP.", idLoop));
                                else
                                {
                                    AddLog("Não foi possível encontrar novos registros no SAP.");
                                    AddLog("Finalizando do Loop do processo de Extração.");
                                }
                            }

                            // lastCount and idLoop advance after each loop pass; the next pass
                            // receives the new idLoop through Extracao.IdLoop.
                            lastCount = registrosImportados;
                            idLoop++;

                            // Controle para validar se finalizaram a tarefa manualmente
                            status = ScheduleStatus(CurrentSchedulerJob.Scd_TaskStatus);
                            // A status other than '2', for example after a manual finish or a
                            // suspension, breaks out of the loop.
                            if (status != "2")
                            {
                                break;
                            }
                        }

                        #endregion Executa Processo de Extração!
                    }
                }
                catch (ETLErrorLimit exc)
                {
                    // The error limit is handled apart from other exceptions: records processed so
                    // far are kept and finalized, and the limit flag shapes the summaries written
                    // later.
                    AddLog(exc.Message);
                    execaoETLErrorLimit = true;

                    string fileName = string.Empty;
                    if (CurrentJobParams.FindParam("XMLFileName") != null)
                        fileName = CurrentJobParams.FindParam("XMLFileName").Value.ToString();

                    // Quando a mensagem é a genérica, o erro já foi registrado
                    if (!exc.Message.Equals("Ocorreram erros ao processar uma ou mais etapas. Favor analisar o Log e/ou Observações."))
                    {
                        // The generic limit message means the error was already recorded, so only
                        // other messages become a new error record.
                        AddSchedulerErro(String.Format("Extração: {0}", fileName), string.Empty,
                            exc.Message,
                            string.Empty, SchedulerErroStatusEnum.Error, string.Empty, string.Empty);
                    }

                    status = ScheduleStatus(CurrentSchedulerJob.Scd_TaskStatus);
                    // If the scheduler already shows '4', the error text is written as it is;
                    // otherwise the panel and the scheduler list show the abort with the
                    // configured ErrorCountLimit, in red.
                    if (status == "4")
                        UpdateLogResumo(taskId, status, "Tarefa Finalizada com Erro - Verifique o Log.", CurrentSchedulerJob.Scd_StartDate.ToString(), CurrentSchedulerJob.Scd_EndDate.ToString());
                    else
                    {
                        string errorLimit = string.Empty;
                        JobParam jobParamAux = null;
                        if (CurrentJobParams.FindParam("ErrorCountLimit") != null)
                            jobParamAux = CurrentJobParams.FindParam("ErrorCountLimit");

                        if (jobParamAux != null && jobParamAux.Value != null && !String.IsNullOrEmpty(jobParamAux.Value.ToString()))
                            errorLimit = jobParamAux.Value.ToString();

                        UpdateLogResumo(taskId, "4", String.Format("Tarefa Abortada Limite de Erros '{0}' Ultrapassado - Verifique o Log.", errorLimit), CurrentSchedulerJob.Scd_StartDate.ToString(), DateTime.Now.ToString());
                        Scheduler.SetJobValue("InformationStatus", taskId, String.Format("Tarefa Abortada Limite de Erros '{0}' Ultrapassado - Verifique o Log.", errorLimit));
                        Scheduler.SetJobValue("Color", taskId, Color.Red);

                        status = ScheduleStatus(CurrentSchedulerJob.Scd_TaskStatus);
                    }
                }
                catch (Exception exc)
                {
                    // Any other failure sets possuiExecao, logs the message and trace, queues an
                    // error record and marks the panel '4'; finalization still runs in the
                    // finally.
                    possuiExecao = true;
                    string exMessage = (exc.InnerException == null) ? exc.Message : string.Format("{0}.{1}{2}.", exc.Message, Environment.NewLine, exc.InnerException.Message);

                    string msgBatch = string.Format("Falha ao Executar o Processo de Extração.{2} - Detalhes: {0}{2}Trace: {1}",
                       exMessage, exc.StackTrace, Environment.NewLine);

                    AddLog(msgBatch);

                    string fileName = string.Empty;
                    if (CurrentJobParams.FindParam("XMLFileName") != null)
                        fileName = CurrentJobParams.FindParam("XMLFileName").Value.ToString();

                    AddSchedulerErro(String.Format("Extração: {0}", fileName), string.Empty,
                        exc.Message,
                        string.Empty, SchedulerErroStatusEnum.Error, string.Empty, string.Empty);

                    status = ScheduleStatus(CurrentSchedulerJob.Scd_TaskStatus);
                    if (status == "4")
                        UpdateLogResumo(taskId, status, "Tarefa Finalizada com Erro - Verifique o Log.", CurrentSchedulerJob.Scd_StartDate.ToString(), CurrentSchedulerJob.Scd_EndDate.ToString());
                    else
                        UpdateLogResumo(taskId, "4",
                        "Tarefa Finalizada com Erro - Verifique o Log.", CurrentSchedulerJob.Scd_StartDate.ToString(), DateTime.Now.ToString());
                }
                finally
                {
                    // When an RFC function name is set in RfcParalelAux, FinalizeRFC runs whether
                    // the passes succeeded or failed.
                    if (CurrentJobParams.FindParam("RfcParalelAux") != null
                        && CurrentJobParams.FindParam("RfcParalelAux").Value != null)
                    {
                        AddLog(String.Format("Enviando Parâmetro de finalização do processo da RFC: '{0}'", CurrentJobParams.FindParam("RfcParalelAux").Value.ToString()));

                        FinalizeRFC(CurrentJobParams.FindParam("RFCConnectionString"), CurrentJobParams.FindParam("RfcParalelAux"));
                    }

                    // All queued detail lines and error records are delivered before the saves
                    // below read the buffers.
                    AguardaMensagensDeLog();

                    // With an extraction object, the job waits in 30-second steps while it still
                    // has log processing pending, unless the task was suspended, and then
                    // finalizes.
                    if (Extracao != null)
                    {
                        // Verifica se ainda existe logs com estatisticas e log detalhado para ser criado
                        // Antes de criar o resumo final 
                        while (Extracao.ExistLogProcess && CurrentTaskStatus != SchedulerJob.ScheduleStatus.Suspended)
                        {
                            // The panel shows the waiting message except when the run ended in
                            // error or at the error limit.
                            if (status != "4" && !execaoETLErrorLimit)
                                UpdateLogResumo(taskId, status, "Aguardando o processamento das mensagens de Log.", CurrentSchedulerJob.Scd_StartDate.ToString(), DateTime.Now.ToString());

                            AddLog("Aguardando o processamento das mensagens de Log.");
                            System.Threading.Thread.Sleep(new TimeSpan(0, 0, 30));
                        }

                        if (execaoETLErrorLimit)
                            Trace("Os Registros processados até o momento serão salvos!");

                        FinalizeExtraction(Extracao, startTimeTicks, execaoETLErrorLimit, possuiExecao);
                    }
                    else
                    {
                        // No extraction object means preparation failed before
                        // CreateObjectExtraction: earlier logs are removed and only the error
                        // records are saved.
                        DoInternalRemove();
                        AddLog("Preparando para Salvar os Logs do Processo de Extração...");

                        if (_schedulerErros.Count > 0)
                            SaveSchedulerErroLog(execaoETLErrorLimit);
                        else
                            AddLog("Não existem informações de Erros a serem gravadas no Banco.");
                    }
                }
            }
            else
            {
                // Preparation failed. When both the group check and the panel check failed, only a
                // trace is written; otherwise the panel is set to '4'. If the panel row is
                // missing, UpdateLogResumo finds no row to change.
                Trace("Ocorreu Falha na Preparação da Extração!");

                if (!ltaskParamOk && !ltaskTPOk)
                {
                    Trace("Está tarefa não pode ser executada pois ela foi excluída do Painel de Controle de Extrações!");
                }
                else
                {
                    AddLog("Está tarefa não pode ser executada.");

                    UpdateLogResumo(taskId, "4",
                        "Tarefa Finalizada com Erro - Verifique o Log.", CurrentSchedulerJob.Scd_StartDate.ToString(), DateTime.Now.ToString());
                }
            }

            return;
        }

        #region CriaTarefaInterface
        /// <summary>
        /// Metodo criado para Processamento de interface
        /// </summary>
        /// <param name="interfaceId"></param>
        /// <param name="taskIdExtracao"></param>
        /// <param name="SessionId"></param>
        /// <returns></returns>
        private List<string> CriaTarefaInterface(string interfaceId, string taskIdExtracao, string SessionId)
        {
            // Creates and submits the interface job that follows an extraction and returns the
            // messages to trace. It looks up the interface name and segment, removes older
            // finished panel rows of the interface, inserts a new ITG_PAINEL_PROCESSO row in
            // status '0', then submits a scheduler job. A failed submit or an exception deletes
            // the new panel row again.
            ServerDataAccess serverDataAccess = new ServerDataAccess();
            ConnectionInfo info = DataUtils.LoadDatabaseConfiguration(EnvironmentInformation.FrameworkConnection);
            DataUtils.OpenDatabaseConnection(info, serverDataAccess);

            // The same new Guid is the panel row id, its TASK_ID and the scheduler task id, which
            // lets RemoveLogInterface find the row when something fails.
            string taskId = System.Guid.NewGuid().ToString();
            List<String> result = new List<string>();

            try
            {
                string nomeInterface = string.Empty;
                string segmento = string.Empty;

                ParameterList parameters = new ParameterList();
                parameters.AddParameter("INT_ID", Operator.Equal, interfaceId, Condition.None);
                DataTable tableInt = serverDataAccess.Select("ITG_INTERFACE", "SELECT INT_NOME, INT_SEGMENTO FROM ITG_INTERFACE ", parameters);

                // Exactly one interface row is required; zero or several end with a message
                // instead of a task.
                if (tableInt != null && tableInt.Rows != null && tableInt.Rows.Count == 1)
                {
                    nomeInterface = tableInt.Rows[0]["INT_NOME"].ToString();
                    segmento = tableInt.Rows[0]["INT_SEGMENTO"].ToString();
                }
                else
                {
                    result.Add("Não foi possível criar a tarefa de Interface, pois não foi localizada na Tabela de Interfaces");

                    return result;
                }

                if (!serverDataAccess.Connected)
                    serverDataAccess.OpenConnection();

                // Older panel rows whose scheduler task is neither queued nor running are removed
                // before the new row is added.
                ExcluiTarefasAnteriores(interfaceId, serverDataAccess);

                // 'WHERE 1=0' returns the table's columns with no rows, giving a schema to fill
                // for BatchInsert.
                tableInt = serverDataAccess.Select("ITG_PAINEL_PROCESSO", "SELECT * FROM ITG_PAINEL_PROCESSO WHERE 1=0");

                DataRow row = tableInt.NewRow();

                row["IPP_ID"] = taskId;
                row["INT_ID"] = interfaceId;
                row["USR_ID"] = CurrentSchedulerJob.Usr_Id;
                row["IPP_DATA_ULT_ALTERACAO"] = DateTime.Now;
                row["IPP_STATUS"] = "0";
                row["IPP_LOG_RESUMO"] = "Tarefa Agendada";
                row["IPP_FREQUENCIA"] = 0;
                row["IPP_VIEW"] = 0;
                row["TASK_ID"] = taskId;
                row["IPP_TASKOWNER"] = CurrentSchedulerJob.Scd_TaskOwner;
                row["PWFCCID"] = Utils.NewGuid();

                tableInt.Rows.Add(row);

                // BatchInsert returns the rows that failed; the commit runs before that result is
                // checked.
                DataTable table = serverDataAccess.BatchInsert(tableInt);

                serverDataAccess.Commit();

                // A failed insert returns a message with the database details, also written to the
                // event log under PW.Interface.
                if (table.Rows.Count > 0)
                {
                    string msg = "Não foi possível criar a tarefa de Interface, pois não foi possível criar a tarefa na tabela de Processos de Iterface.";

                    if (serverDataAccess.DataBaseException != null)
                    {
                        Exception exception = serverDataAccess.DataBaseException;
                        msg = msg + " Mensagem: " + exception.Message;
                        if (!string.IsNullOrEmpty(exception.StackTrace)) msg = msg + " - StackTrace: " + exception.StackTrace;
                        if (exception.InnerException != null)
                        {
                            msg = msg + " - InnerException: " + exception.InnerException.Message;
                            if (!string.IsNullOrEmpty(exception.InnerException.StackTrace)) msg = msg + " - InnerException-StackTrace: " + exception.InnerException.StackTrace;
                        }

                        ETLUtils.ETLWriteEventLogTask("PW.Interface", msg, EventLogEntryType.Error, TaskId);
                    }

                    result.Add(msg);

                    return result;
                }

                Trace("Tarefa criada através da Tarefa de Execução da Extração");

                result.Add(string.Format("Tarefa Interface: '{0}' Criada com sucesso.", nomeInterface));
                result.Add(string.Format("Identificador da Tarefa: '{0}'", taskId));

                // Subimete a nova execução (Tarefa despendurada)
                SchedulerJob schedulerJob = SchedulerJobToInterface(CurrentSchedulerJob, taskId, interfaceId);
                // An empty return means the scheduler accepted the job; otherwise the panel row
                // just inserted is removed and the error joins the messages.
                string retExecucaoScheduler = SubmeterExecucaoScheduler(interfaceId, nomeInterface, segmento, schedulerJob, taskIdExtracao);
                if (!string.IsNullOrEmpty(retExecucaoScheduler))
                {
                    RemoveLogInterface(taskId);
                    result.Add("Não foi possível criar a tarefa de Interface na Lista de Tarefas da Framework. Pois ocorreu o seguinte erro: " + retExecucaoScheduler);
                }

                return result;
            }
            catch (Exception exception)
            {
                // An exception removes the new panel row, writes the details to the event log and
                // returns them as a message.
                RemoveLogInterface(taskId);

                string msg = "Não foi possível criar a tarefa de Interface. Mensagem: " + exception.Message;

                if (!string.IsNullOrEmpty(exception.StackTrace)) msg = msg + " - StackTrace: " + exception.StackTrace;
                if (exception.InnerException != null)
                {
                    msg = msg + " - InnerException: " + exception.InnerException.Message;
                    if (!string.IsNullOrEmpty(exception.InnerException.StackTrace)) msg = msg + " - InnerException-StackTrace: " + exception.InnerException.StackTrace;
                }

                ETLUtils.ETLWriteEventLogTask("PW.Interface", msg, EventLogEntryType.Error, TaskId);

                result.Add(msg);

                return result;
            }
            finally
            {
                // Closes the connection on every path, the early returns inside the try included.
                serverDataAccess.CloseConnection();
            }
        }

        /// <summary>
        /// Submits the job built by SchedulerJobToInterface with the parameters from GetParams and
        /// this server's session id. Returns an empty string on success or the error text, which
        /// the caller treats as failure.
        /// </summary>
        private string SubmeterExecucaoScheduler(string interfaceId, string nomeInterface, string segmento, SchedulerJob SchedulerJob, string taskIdExtracao)
        {
            try
            {
                SchedulerJob.Scd_TaskDesc = string.Format("Execução da Interface: {0}", nomeInterface);

                bool lSaveDefaultLogInfo = true;
                // Only recurrent schedules turn the default log off; SchedulerJobToInterface sets
                // Today, so here it stays on.
                if (SchedulerJob.Scd_Schedule == SchedulerJob.Schedule.Recurrent)
                    lSaveDefaultLogInfo = false;
                SchedulerJob.SaveDefaultLogInfo = lSaveDefaultLogInfo;


                SchedulerJob.ContinueOnServerRestart = false;

                JobParams parameters = new JobParams();

                parameters.AddRange(GetParams(segmento, interfaceId, nomeInterface, taskIdExtracao));

                Scheduler.CreateBasicJob(SchedulerJob, parameters, false, CurrentBusinessServer.SessionID);
            }
            catch (Exception exception)
            {
                string msg = "Não foi possível submeter a tarefa de Interface. Mensagem: " + exception.Message;
                if (!string.IsNullOrEmpty(exception.StackTrace)) msg = msg + " - StackTrace: " + exception.StackTrace;
                if (exception.InnerException != null)
                {
                    msg = msg + " - InnerException: " + exception.InnerException.Message;
                    if (!string.IsNullOrEmpty(exception.InnerException.StackTrace)) msg = msg + " - InnerException-StackTrace: " + exception.InnerException.StackTrace;
                }

                ETLUtils.ETLWriteEventLogTask("PW.Interface", msg, EventLogEntryType.Error, TaskId);

                return msg;
            }

            return string.Empty;
        }

        /// <summary>
        /// Replaces the stored parameters of a scheduler job: finds or creates its
        /// PWF_SCHEDULER_JOB row, deletes its old PWF_SCHEDULER_JOB_PARAM rows, and inserts one row
        /// per parameter with the value serialized. Insert failures are written to the event log
        /// without stopping; exceptions are rethrown with a combined message.
        /// </summary>
        private void SaveJobParams(string jobId, JobParams jobParams)
        {
            ServerDataAccess serverDataAccess = new ServerDataAccess();
            ConnectionInfo info = DataUtils.LoadDatabaseConfiguration(EnvironmentInformation.FrameworkConnection);
            DataUtils.OpenDatabaseConnection(info, serverDataAccess);

            string scjId;
            ParameterList mainfilter = new ParameterList();
            mainfilter.AddParameter("SCD_TASKID", Operator.Equal, jobId, Condition.None);

            DataTable errorTable = null;

            try
            {
                // Looks up the SCJ_ID for this task id; null means no job row exists yet and one
                // is created below.
                object idJob = serverDataAccess.ExecuteScalar("SELECT SCJ_ID FROM PWF_SCHEDULER_JOB", mainfilter);

                if (idJob != null)
                {
                    scjId = Convert.ToString(idJob);

                    mainfilter.Clear();
                    mainfilter.AddParameter("SCJ_ID", Operator.Equal, scjId, Condition.None);

                    // Old parameter rows are deleted and committed at once, before the new rows
                    // are inserted.
                    serverDataAccess.Execute("DELETE FROM PWF_SCHEDULER_JOB_PARAM", mainfilter);

                    serverDataAccess.Commit();
                }
                else
                {
                    // Builds the job table by hand with SCJ_ID as primary key and as the
                    // PWFIncField extended property, then inserts one row with new ids.
                    DataTable table = new DataTable("PWF_SCHEDULER_JOB");

                    table.Columns.Add("SCJ_ID", typeof(string));
                    table.Columns.Add("SCD_TASKID", typeof(string));
                    table.Columns.Add("PWFCCID", typeof(string));

                    table.PrimaryKey = new DataColumn[] { table.Columns[0] };

                    table.ExtendedProperties.Add("PWFIncField", "SCJ_ID");

                    DataRow row = table.NewRow();

                    row["SCJ_ID"] = Utils.NewGuid();
                    row["SCD_TASKID"] = jobId;
                    row["PWFCCID"] = Utils.NewGuid();

                    table.Rows.Add(row);

                    errorTable = serverDataAccess.BatchInsert(table);

                    // A failed insert is only logged; scjId is still taken from the new row, so
                    // parameters are attached to that id either way.
                    if (errorTable != null && errorTable.Rows != null && errorTable.Rows.Count > 0)
                        ETLUtils.ETLWriteEventLogTask("PW.Interface", "Não foi possivel criar o registro na PWF_SCHEDULER_JOB da Tarefa: " + jobId, EventLogEntryType.Error, TaskId);
                    else if (serverDataAccess.DataBaseException != null)
                        ETLUtils.ETLWriteEventLogTask("PW.Interface", "Não foi possivel criar o registro na PWF_SCHEDULER_JOB da Tarefa: " + jobId + "Erro: " + serverDataAccess.DataBaseException, EventLogEntryType.Error, TaskId);
                    else
                        serverDataAccess.Commit();

                    scjId = Convert.ToString(row["SCJ_ID"]);
                }

                DataTable parametro = new DataTable("PWF_SCHEDULER_JOB_PARAM");

                parametro.Columns.Add("SJP_ID", typeof(string));
                parametro.Columns.Add("SCJ_ID", typeof(string));
                parametro.Columns.Add("SJP_INDEX", typeof(int));
                parametro.Columns.Add("SJP_PARAMPROMPT", typeof(string));
                parametro.Columns.Add("SJP_PARAMNAME", typeof(string));
                // Parameter values are stored as serialized bytes.
                parametro.Columns.Add("SJP_PARAMVALUE", typeof(byte[]));
                parametro.Columns.Add("SJP_PARAMTYPE", typeof(int));
                parametro.Columns.Add("PWFCCID", typeof(string));

                parametro.PrimaryKey = new DataColumn[] { parametro.Columns[0] };

                parametro.ExtendedProperties.Add("PWFIncField", "SJP_ID");


                // One row per parameter with a new id; index, prompt, name and type are copied as
                // they are.
                foreach (JobParam param in jobParams)
                {
                    DataRow row = parametro.NewRow();

                    row["SJP_ID"] = Utils.NewGuid();
                    row["SCJ_ID"] = scjId;
                    row["SJP_INDEX"] = param.Index;
                    row["SJP_PARAMPROMPT"] = param.PromptText;
                    row["SJP_PARAMNAME"] = param.Name;
                    row["SJP_PARAMVALUE"] = Utils.SerializeObject(param.Value);
                    row["SJP_PARAMTYPE"] = param.ParameterType;
                    row["PWFCCID"] = param.ParameterType;

                    parametro.Rows.Add(row);
                }

                if (parametro.Rows.Count > 0)
                {
                    errorTable = serverDataAccess.BatchInsert(parametro);

                    if (errorTable != null && errorTable.Rows != null && errorTable.Rows.Count > 0)
                        ETLUtils.ETLWriteEventLogTask("PW.Interface", "Não foi possivel criar os Parâmetros na PWF_SCHEDULER_JOB_PARAM da Tarefa: " + jobId, EventLogEntryType.Error, TaskId);
                    else if (serverDataAccess.DataBaseException != null)
                        ETLUtils.ETLWriteEventLogTask("PW.Interface", "Não foi possivel criar os Parâmetros na PWF_SCHEDULER_JOB_PARAM da Tarefa: " + jobId + "Erro: " + serverDataAccess.DataBaseException, EventLogEntryType.Error, TaskId);
                    else
                        serverDataAccess.Commit();
                }
            }
            catch (Exception exception)
            {
                // Any exception is logged and rethrown as a plain Exception carrying the combined
                // text; the original exception object is not attached.
                string msg = "Não foi possível Salvar os parametros da tarefa de Interface. Mensagem: " + exception.Message;
                if (!string.IsNullOrEmpty(exception.StackTrace)) msg = msg + " - StackTrace: " + exception.StackTrace;
                if (exception.InnerException != null)
                {
                    msg = msg + " - InnerException: " + exception.InnerException.Message;
                    if (!string.IsNullOrEmpty(exception.InnerException.StackTrace)) msg = msg + " - InnerException-StackTrace: " + exception.InnerException.StackTrace;
                }

                ETLUtils.ETLWriteEventLogTask("PW.Interface", msg, EventLogEntryType.Error, TaskId);


                throw new Exception(msg);
            }
            finally
            {
                serverDataAccess.CloseConnection();
            }
        }

        /// <summary>
        /// Builds the parameter list for the interface job. Indexes follow the order of the
        /// SetParamValue calls: with taskIdExtracao set it gets index 0 and IdInterface 1, without
        /// it IdInterface gets 0.
        /// </summary>
        public virtual JobParams GetParams(string segmento, string idInterface, string nomeInterface, string taskIdExtracao)
        {
            JobParams parameters = new JobParams();

            if (!string.IsNullOrEmpty(taskIdExtracao))
            {
                SetParamValue(parameters, "taskIdExtracao", "Identificador da Tarefa de Extração de Origem", taskIdExtracao);
            }

            SetParamValue(parameters, "IdInterface", "Indicador da interface a ser executada", idInterface);
            SetParamValue(parameters, "Interface", "Descrição da interface a ser executada", nomeInterface);
            SetParamValue(parameters, "SaveFullLog", "Salvar log completo das validações dos registros", false);
            SetParamValue(parameters, "ContinueOnError", "Continuar processamento após erro", true);
            SetParamValue(parameters, "MapDetail", "Detalhamento do Mapeamento da interface", false);

            // Segment letter 'F' gives 2, 'O' gives 1 and any other non-empty value 0; an empty
            // segment adds no Segmento parameter at all.
            if (!string.IsNullOrEmpty(segmento))
            {
                int InterfaceSegment;
                string InterfaceSegmentDesc;
                if (segmento == "F")
                {
                    InterfaceSegment = 2;
                    InterfaceSegmentDesc = "Segmento - Farmácia";
                }
                else
                if (segmento == "O")
                {
                    InterfaceSegment = 1;
                    InterfaceSegmentDesc = "Segmento - Oil";
                }
                else
                {
                    InterfaceSegment = 0;
                    InterfaceSegmentDesc = "Segmento - Standart";
                }

                SetParamValue(parameters, "Segmento", InterfaceSegmentDesc, InterfaceSegment);
            }

            return parameters;
        }

        /// <summary>
        /// Appends a parameter whose Index is the current count, so indexes run 0, 1, 2 in call
        /// order.
        /// </summary>
        private void SetParamValue(JobParams parameters, string stName, string stPrompt, object value)
        {
            JobParam param = new JobParam();

            param.Name = stName;
            param.Index = parameters.Count;
            param.PromptText = stPrompt;
            param.Value = value;

            parameters.AddJobParam(param);
        }


        /// <summary>
        /// Finds panel rows of the interface whose status is neither '0' nor '2' and passes each
        /// TASK_ID to RemoveLogInterface, which decides from the scheduler whether the row goes.
        /// </summary>
        private void ExcluiTarefasAnteriores(string interfaceId, ServerDataAccess serverDataAccess)
        {
            ParameterList parameters = new ParameterList();

            parameters.AddParameter("INT_ID", Operator.Equal, interfaceId, Condition.And);
            parameters.AddParameter("IPP_STATUS", Operator.Different, "0", Condition.And);
            parameters.AddParameter("IPP_STATUS", Operator.Different, "2", Condition.None);

            if (!serverDataAccess.Connected)
                serverDataAccess.OpenConnection();

            DataTable table = serverDataAccess.Select("ITG_PAINEL_PROCESSO", "SELECT TASK_ID FROM ITG_PAINEL_PROCESSO ", parameters);

            if (table != null && table.Rows != null && table.Rows.Count > 0)
            {
                foreach (DataRow row in table.Rows)
                {
                    RemoveLogInterface(row["TASK_ID"].ToString());
                }
            }
        }

        /// <summary>
        /// Deletes the ITG_PAINEL_PROCESSO row of a task unless its scheduler entry is still in
        /// status '0' or '2'. A task with no scheduler entry at all is also deleted. It uses its
        /// own connection and lets exceptions reach the caller after closing it.
        /// </summary>
        public void RemoveLogInterface(string taskId)
        {
            ServerDataAccess serverDataAccess = new ServerDataAccess();
            ConnectionInfo info = DataUtils.LoadDatabaseConfiguration(EnvironmentInformation.FrameworkConnection);
            DataUtils.OpenDatabaseConnection(info, serverDataAccess);
            try
            {
                ParameterList parameters = new ParameterList();

                // Remove logs anteriores da tarefa
                parameters.AddParameter("SCD_TASKID", Operator.Equal, taskId, Condition.And);
                parameters.AddParameter("SCD_TASKSTATUS", Operator.Different, "0", Condition.And);
                parameters.AddParameter("SCD_TASKSTATUS", Operator.Different, "2", Condition.None);

                DataTable schedulerTable = serverDataAccess.Select("PWF_SCHEDULER", "SELECT SCD_TASKID FROM PWF_SCHEDULER ", parameters);
                // Delete when the scheduler row exists with another status, or when no scheduler
                // row has this task id; a task that is queued or running keeps its panel row.
                if ((schedulerTable != null && schedulerTable.Rows != null && schedulerTable.Rows.Count > 0)
                    || !serverDataAccess.Exists("PWF_SCHEDULER", new[] { "SCD_TASKID" }, new object[] { taskId }))
                {
                    parameters = new ParameterList();
                    parameters.AddParameter("ITG_PAINEL_PROCESSO.TASK_ID", Operator.Equal, taskId, Condition.None);

                    serverDataAccess.Execute("DELETE FROM ITG_PAINEL_PROCESSO", parameters);
                }
            }
            finally
            {
                if (serverDataAccess != null)
                    serverDataAccess.CloseConnection();
            }
        }

        /// <summary>
        /// Returns the fixed business object name for the extraction service.
        /// </summary>
        private string GetBusinessObjectExtracao()
        {
            return "Zallavel.Software.ETL.EXT.Servers.Extracao.ExtracaoObject.soap";
        }

        /// <summary>
        /// Builds a one-time job for the interface scheduled for the current moment, copying user,
        /// owner and user info from the extraction's job. Transaction id, business object, job
        /// interface and system name are fixed values.
        /// </summary>
        private SchedulerJob SchedulerJobToInterface(SchedulerJob currentSchedulerJob, string TaskId, string int_id)
        {
            DateTime currentTime = DateTime.Now;
            SchedulerJob schedulerJob = new SchedulerJob();

            schedulerJob.Usr_Id = currentSchedulerJob.Usr_Id;
            schedulerJob.Scd_TaskOwner = currentSchedulerJob.Scd_TaskOwner;
            schedulerJob.Scd_TaskId = TaskId;
            schedulerJob.Scd_TaskName = "Execução de Interface";
            // The description holds the interface id here; SubmeterExecucaoScheduler replaces it
            // with the interface name.
            schedulerJob.Scd_TaskDesc = string.Format("Execução da Interface: {0}", int_id);
            schedulerJob.Scd_UserInfo = currentSchedulerJob.Scd_UserInfo;
            schedulerJob.Tra_Id = "{9f9f2a78-2ad0-4ba2-b659-9dc7df653265}";
            schedulerJob.Scd_BusinessObject = "Zallavel.Software.Basic.ITG.Servers.Interface.InterfaceService.soap";
            schedulerJob.Usr_Id = currentSchedulerJob.Usr_Id;
            schedulerJob.JobInterface = "Zallavel.Software.Basic.ITG.Windows.InterfaceJob.ItgScheduler";
            schedulerJob.Scd_ScheduleType = SchedulerJob.ScheduleType.SingleTime;
            schedulerJob.Scd_ScheduleDate = currentTime;
            schedulerJob.Scd_ScheduleTime = currentTime;
            schedulerJob.Scd_Schedule = SchedulerJob.Schedule.Today;
            schedulerJob.Scd_SystemName = "Zallavel.Software.Basic.ITG.Servers.Interface.InterfaceServerJob";
            schedulerJob.Scd_ScheduleRetryCount = 1;
            schedulerJob.Scd_ScheduleRetryInterval = 30;

            bool lSaveDefaultLogInfo = true;

            // Scd_Schedule was set to Today just above, so the default log stays on.
            if (schedulerJob.Scd_Schedule == SchedulerJob.Schedule.Recurrent)
                lSaveDefaultLogInfo = false;

            schedulerJob.SaveDefaultLogInfo = lSaveDefaultLogInfo;
            schedulerJob.ContinueOnServerRestart = false;

            return schedulerJob;
        }
        #endregion CriaTarefaInterface

        #region .: Controlar Status da Tarefa no Painel :.
        /// <summary>
        /// Two-argument form: writes the log text and the current scheduler status, as the enum's
        /// integer value, to ETL_PAINEL_PROCESSO, with TASK_ID passed as a filter parameter. Runs
        /// only when JobETL is true; failures are logged.
        /// </summary>
        private void UpdateLogResumo(string taskId, string log)
        {
            if (JobETL())
            {
                try
                {
                    if (!ServerDataAccess.Connected)
                        ServerDataAccess.OpenConnection();

                    ParameterList parameters = new ParameterList();

                    parameters.AddParameter("TASK_ID", Operator.Equal, taskId, Condition.None);

                    // The log text is escaped and formatted into the statement; PWFCCID gets a new
                    // Guid on each update.
                    string commandText = string.Format("UPDATE ETL_PAINEL_PROCESSO SET EPP_LOG_RESUMO = '{0}', EPP_STATUS = '{1}', PWFCCID = '{2}';", EscapeSqlValue(log), ((int)CurrentSchedulerJob.Scd_TaskStatus), Guid.NewGuid());
                    DbCommand command = ServerDataAccess.CreateCommand(commandText);
                    ServerDataAccess.AddParameter(command, parameters);
                    command.CommandTimeout = 0;
                    command.CommandType = CommandType.Text;

                    // A result of -1 from ExecuteNonQuery counts as failure and is logged together
                    // with the statement text.
                    if (ServerDataAccess.ExecuteNonQuery(commandText, parameters) == -1)
                    {
                        AddLog("Falha ao atualizar o Resumo do Log. " +
                                                string.Format(@"UPDATE ETL_PAINEL_PROCESSO SET EPP_LOG_RESUMO = '{0}', EPP_STATUS = '{1}' 
                              WHERE TASK_ID = '{2}'", log, ((int)CurrentSchedulerJob.Scd_TaskStatus), taskId));
                    }
                }
                catch (Exception exc)
                {
                    AddLog("Falha ao atualizar o Resumo do Log. " + exc.Message);
                }
                finally
                {
                    if (ServerDataAccess.Connected)
                        ServerDataAccess.CloseConnection();
                }
            }
        }

        /// <summary>
        /// Updates the group row in ITG_PAINEL_GROUP_JOB for a task: dates, status and log text,
        /// written back with BatchUpdate. Log text over 100 characters is cut to 99, so 120
        /// characters become 99 while exactly 100 stay. It runs only for JobETL tasks, and failures
        /// are only traced.
        /// </summary>
        private void UpdateLogResumoAgrup(string taskId, string status, string log, DateTime? startDate, DateTime? endDate)
        {
            if (log.Length > 100)
                log = log.Substring(0, 99);

            if (JobETL())
            {
                try
                {
                    if (!ServerDataAccess.Connected)
                        ServerDataAccess.OpenConnection();

                    ParameterList mainFilter = new ParameterList();
                    mainFilter.AddParameter("GPP_TASKID", Operator.Equal, taskId, Condition.None);

                    DataTable dtGpi = ServerDataAccess.Select("ITG_PAINEL_GROUP_JOB", "SELECT * FROM ITG_PAINEL_GROUP_JOB", mainFilter);

                    if (dtGpi.Rows.Count > 0)
                    {
                        // A finished message does not overwrite a row that already says 'Tarefa
                        // Finalizada'. With 'Tarefa Finalizada.' stored, a new 'Tarefa Finalizada
                        // com Erro.' is skipped, while 'Tarefa Suspensa.' is still written.
                        if (!log.Contains("Finalizada") || (dtGpi.Rows[0].IsNull("GPP_LOG_RESUMO") || !dtGpi.Rows[0]["GPP_LOG_RESUMO"].ToString().Contains("Tarefa Finalizada")))
                        {
                            if (startDate != null)
                                dtGpi.Rows[0]["GPP_DATA_INICIO"] = startDate;

                            // A null end date clears GPP_DATA_TERMINO, so a waiting or running
                            // state shows no end.
                            if (endDate != null)
                                dtGpi.Rows[0]["GPP_DATA_TERMINO"] = endDate;
                            else
                                dtGpi.Rows[0]["GPP_DATA_TERMINO"] = DBNull.Value;

                            if (status != null)
                                dtGpi.Rows[0]["GPP_STATUS"] = status;

                            if (log != null)
                                dtGpi.Rows[0]["GPP_LOG_RESUMO"] = log;

                            ServerDataAccess.BatchUpdate(dtGpi);
                        }
                    }
                }
                catch (Exception exc)
                {
                    Trace("Falha ao atualizar o Resumo do Agrupamento. " + exc.Message, TraceMessageLevel.Alert);
                }
                finally
                {
                    if (ServerDataAccess.Connected)
                        ServerDataAccess.CloseConnection();
                }
            }
        }

        /// <summary>
        /// Main panel update of ETL_PAINEL_PROCESSO by TASK_ID: last change time, start and end
        /// dates, status and log text, then the group row when the task belongs to a group. Log
        /// text over 100 characters is cut to 99. Failures inside the update are traced, not
        /// thrown.
        /// </summary>
        private void UpdateLogResumo(string taskId, string status, string log, string scd_StartDate, string scd_EndDate)
        {
            if (log.Length > 100)
                log = log.Substring(0, 99);

            if (JobETL())
            {
                try
                {
                    if (!ServerDataAccess.Connected)
                        ServerDataAccess.OpenConnection();

                    ParameterList estatisticaMainFilter = new ParameterList();
                    estatisticaMainFilter.AddParameter("TASK_ID", Operator.Equal, taskId, Condition.None);

                    DataTable dtEpp = ServerDataAccess.Select("ETL_PAINEL_PROCESSO", "SELECT * FROM ETL_PAINEL_PROCESSO", estatisticaMainFilter);

                    // Only the first row found is changed.
                    if (dtEpp.Rows.Count > 0)
                    {
                        dtEpp.Rows[0]["PWFCCID"] = Guid.NewGuid();
                        dtEpp.Rows[0]["EPP_DATA_ULT_ALTERACAO"] = DateTime.Now;
                        DateTime dtAux;
                        if (!string.IsNullOrEmpty(scd_StartDate))
                        {
                            // Dates arrive as text made by ToString and are parsed with the thread
                            // culture, which DoInternalExecute sets to pt-BR when it differs;
                            // empty or unreadable text stores null.
                            if (DateTime.TryParse(scd_StartDate, out dtAux))
                                dtEpp.Rows[0]["EPP_DATA_PROCESSAMENTO"] = dtAux;
                            else
                                dtEpp.Rows[0]["EPP_DATA_PROCESSAMENTO"] = DBNull.Value;
                        }
                        else
                            dtEpp.Rows[0]["EPP_DATA_PROCESSAMENTO"] = DBNull.Value;
                        if (!string.IsNullOrEmpty(scd_EndDate))
                        {
                            if (DateTime.TryParse(scd_EndDate, out dtAux))
                                dtEpp.Rows[0]["EPP_DATA_TERMINO_PROCESSAMENTO"] = dtAux;
                            else
                                dtEpp.Rows[0]["EPP_DATA_TERMINO_PROCESSAMENTO"] = DBNull.Value;
                        }
                        else
                            dtEpp.Rows[0]["EPP_DATA_TERMINO_PROCESSAMENTO"] = DBNull.Value;
                        if (status != null)
                            dtEpp.Rows[0]["EPP_STATUS"] = status;
                        else
                            dtEpp.Rows[0]["EPP_STATUS"] = DBNull.Value;
                        if (log != null)
                        {
                            // A failure message does not replace a stored summary that contains
                            // 'Total', so a run with counted records keeps its totals on the
                            // panel.
                            if (log.Contains("Falha ao tentar executar a Extração - Verificar Log."))
                            {
                                if (dtEpp.Rows[0]["EPP_LOG_RESUMO"] == DBNull.Value || (dtEpp.Rows[0]["EPP_LOG_RESUMO"] != DBNull.Value && !dtEpp.Rows[0]["EPP_LOG_RESUMO"].ToString().Contains("Total")))
                                    dtEpp.Rows[0]["EPP_LOG_RESUMO"] = log;
                            }
                            else
                                dtEpp.Rows[0]["EPP_LOG_RESUMO"] = log;
                        }
                        else
                            dtEpp.Rows[0]["EPP_LOG_RESUMO"] = DBNull.Value;

                        ServerDataAccess.BatchUpdate(dtEpp);
                    }

                    // Group tasks mirror the status to their group row: '3' writes finished, '6',
                    // '8' or '9' write '9' suspended, and '4' writes finished with error.
                    if (CurrentJobParams.FindParam("GRJ_NOME") != null)
                    {
                        DateTime inicio = DateTime.Now;
                        if (!string.IsNullOrEmpty(scd_StartDate))
                        {
                            // Convert.ToDateTime throws on text it cannot read, which lands in the
                            // catch; a start later than now is clamped to now.
                            inicio = Convert.ToDateTime(scd_StartDate);

                            if (inicio > DateTime.Now)
                                inicio = DateTime.Now;
                        }

                        // This check stands alone while the next two form an if/else pair; '3'
                        // matches none of the later values, so each call makes at most one group
                        // update.
                        if (status == "3")
                            UpdateLogResumoAgrup(taskId, "3", "Tarefa Finalizada.", inicio, DateTime.Now);
                        if ((status == "6") || (status == "8") || status == "9")
                            UpdateLogResumoAgrup(taskId, "9", "Tarefa Suspensa.", inicio, DateTime.Now);
                        else if (status == "4")
                            UpdateLogResumoAgrup(taskId, "4", "Tarefa Finalizada com Erro.", inicio, DateTime.Now);
                    }

                    // A database error recorded during the updates is rethrown so the catch traces
                    // it.
                    if (ServerDataAccess.DataBaseException != null)
                        throw ServerDataAccess.DataBaseException;
                }
                catch (Exception exc)
                {
                    Trace("Falha ao atualizar o Resumo do Log. " + exc.Message, TraceMessageLevel.Alert);
                }
                finally
                {
                    if (ServerDataAccess.Connected)
                        ServerDataAccess.CloseConnection();
                }
            }
        }

        /// <summary>
        /// Updates the found and processed counters through InternalUpdateLogResumoTotalRegistros,
        /// retrying once after the first failure is written to the event log. A second failure is
        /// thrown, except when the found value is 'Não Identificado'.
        /// </summary>
        private void UpdateLogResumoTotalRegistros(string taskId, string registrosEncontrados, string registrosProcessados)
        {
            Trace(string.Format("Atualizando Total de Registros - Encontrados:'{0}' - Processados: '{1}'.", registrosEncontrados, registrosProcessados), TraceMessageLevel.Alert);
            try
            {
                InternalUpdateLogResumoTotalRegistros(taskId, registrosEncontrados, registrosProcessados);
            }
            catch (Exception exc)
            {
                // Each later assignment replaces the previous text, so the message names the last
                // non-empty argument: with both counters given it shows only registrosProcessados.
                string parametros = string.Format("TaskId = '{0}'", taskId);
                if (!string.IsNullOrEmpty(registrosEncontrados))
                    parametros = string.Format("registrosEncontrados = '{0}'", registrosEncontrados);

                if (registrosProcessados != null)
                    parametros = string.Format("registrosProcessados = '{0}'", registrosProcessados);

                string msg = string.Format("Falha ao atualizar os dados Resumo Total Registros Dados: {0}! ", parametros);

                ETLUtils.ETLWriteEventLogTask("PW.ETL", string.Format(" {0}- Erro: '{1}' - StackTrace: '{2}' ", msg, exc.Message, exc.StackTrace), EventLogEntryType.Error, TaskId);

                try
                {
                    InternalUpdateLogResumoTotalRegistros(taskId, registrosEncontrados, registrosProcessados);
                }
                catch (Exception exception)
                {
                    // The second failure's details are added to the first message before logging.
                    msg = string.Format(" {0}- Erro: '{1}' - StackTrace: '{2}' ", msg, exception.Message, exception.StackTrace);
                    ETLUtils.ETLWriteEventLogTask("PW.ETL", msg, EventLogEntryType.Error, TaskId);

                    if (registrosEncontrados != "Não Identificado")
                        throw new Exception(msg);
                }
            }
        }

        /// <summary>
        /// Reads the panel row with its own connection and writes only the counters that are
        /// non-empty, plus a new PWFCCID. Exceptions are wrapped with their message and stack trace
        /// for the caller's retry.
        /// </summary>
        private void InternalUpdateLogResumoTotalRegistros(string taskId, string registrosEncontrados, string registrosProcessados)
        {
            if (JobETL())
            {
                ServerDataAccess ServerDataAccessAux = new ServerDataAccess();
                ConnectionInfo info = DataUtils.LoadDatabaseConfiguration(EnvironmentInformation.FrameworkConnection);
                DataUtils.OpenDatabaseConnection(info, ServerDataAccessAux);
                try
                {
                    if (!ServerDataAccessAux.Connected)
                        ServerDataAccessAux.OpenConnection();

                    ParameterList estatisticaMainFilter = new ParameterList();

                    estatisticaMainFilter.AddParameter("TASK_ID", Operator.Equal, taskId, Condition.None);

                    DataTable dtEpp = ServerDataAccessAux.Select("ETL_PAINEL_PROCESSO", "SELECT * FROM ETL_PAINEL_PROCESSO", estatisticaMainFilter);


                    if (dtEpp.Rows.Count > 0)
                    {
                        if (!string.IsNullOrEmpty(registrosEncontrados))
                            dtEpp.Rows[0]["EPP_REGISTROS_ENCONTRADOS"] = registrosEncontrados;
                        if (!string.IsNullOrEmpty(registrosProcessados))
                            dtEpp.Rows[0]["EPP_REGISTROS_PROCESSADOS"] = registrosProcessados;

                        dtEpp.Rows[0]["PWFCCID"] = Guid.NewGuid();
                        ServerDataAccessAux.BatchUpdate(dtEpp);
                    }
                }
                catch (Exception e)
                {
                    throw new Exception(string.Format("Falha ao atualizar o Resumo do Log - Erro: '{0}' - StackTrace: '{1}' ", e.Message, e.StackTrace));
                }
                finally
                {
                    if (ServerDataAccessAux.Connected)
                        ServerDataAccessAux.CloseConnection();
                }
            }
        }

        /// <summary>
        /// Maps the scheduler status enum to the numeric strings stored in the panel, 0 through 10
        /// in the order listed; a value not listed gives '0'.
        /// </summary>
        public string ScheduleStatus(SchedulerJob.ScheduleStatus statusEnum)
        {
            int status = 0;  //CreatedAndSubmited 

            switch (statusEnum)
            {
                case SchedulerJob.ScheduleStatus.CreatedAndSubmited: status = 0;
                    break;
                case SchedulerJob.ScheduleStatus.WaitingForExecution: status = 1;
                    break;
                case SchedulerJob.ScheduleStatus.InExecution: status = 2;
                    break;
                case SchedulerJob.ScheduleStatus.SuccessfullyExecuted: status = 3;
                    break;
                case SchedulerJob.ScheduleStatus.FinishedWithError: status = 4;
                    break;
                case SchedulerJob.ScheduleStatus.DeletedTask: status = 5;
                    break;
                case SchedulerJob.ScheduleStatus.Suspended: status = 6;
                    break;
                case SchedulerJob.ScheduleStatus.WaitingSuspended: status = 7;
                    break;
                case SchedulerJob.ScheduleStatus.AvaibleRestartWhenSuspend: status = 8;
                    break;
                case SchedulerJob.ScheduleStatus.FinalizeTaskWithPartialExecution: status = 9;
                    break;
                case SchedulerJob.ScheduleStatus.WaitingProcessing: status = 10;
                    break;
            }

            return status.ToString();
        }

        /// <summary>
        /// Panel text for a numeric status string; an unknown status gets the scheduled text.
        /// </summary>
        private string GetMessageResult(string status)
        {
            switch (status)
            {
                case "0": return "Tarefa Agendada.";
                case "1": return "Tarefa Pendente.";
                case "2": return "Tarefa em Execução.";
                case "3": return "Finalizada com Sucesso - Verifique o Log.";
                case "4": return "Finalizada Com Erro - Verifique o Log.";
                case "5": return "Tarefa Removida.";
                case "6": return "Tarefa sendo suspensa.";
                case "7": return "Aguardando Suspensão.";
                case "8": return "Aguardando Execução.";
                case "9": return "Suspensa.";
                case "10": return "Aguardando Processamento.";
                default: return "Tarefa Agendada.";
            }
        }
        #endregion .: Controlar Status da Tarefa no Painel :.

        #region ParamExtracao
        /// <summary>
        /// Makes sure the task has the parameter named by constante: a missing one is added with
        /// the default value and prompt, and an existing one whose value is empty text gets the
        /// default. A parameter that already has a value is returned unchanged; for example a task
        /// without ErrorCountLimit gets '1000'.
        /// </summary>
        private JobParam AddNewParam(string constante, string paramName, string paramDescription, string paramValue)
        {
            JobParam param = CurrentJobParams.FindParam(constante);

            if (param == null || param.Value.ToString() == string.Empty)
            {
                // Salva o parâmetro na tarefa
                if (param == null)
                {
                    param = new JobParam();

                    param.Name = constante;
                    param.Value = paramValue;
                    param.PromptText = paramDescription;

                    CurrentJobParams.AddJobParam(param);
                }
                else
                    param.Value = paramValue;
            }

            return param;
        }

        #endregion .: ParamExtracao :.

        #region LogLevel
        /// <summary>
        /// Exposes the detail level checked by InternalAddLogDetail and SaveLogDetail.
        /// </summary>
        public ETLLogLevel LogLevel
        {
            get { return _logLevel; }
            set { _logLevel = value; }
        }
        #endregion LogLevel
        #region .: Methods :.
        /// <summary>
        /// Reads ETL_SAP_TIMEOUT from ETL_SCHEDULER_LOG_PARAM into the cache. A missing row gives
        /// 5; text that does not convert, or any query error, also gives 5 after an event log
        /// entry.
        /// </summary>
        private int GetSAPTimeOutParam()
        {
            ServerDataAccess sda = new ServerDataAccess();
            ConnectionInfo info = DataUtils.LoadDatabaseConfiguration(EnvironmentInformation.FrameworkConnection);
            DataUtils.OpenDatabaseConnection(info, sda);
            try
            {
                ParameterList mainFilter = new ParameterList();
                mainFilter.AddParameter("ESP_PARAMNAME", Operator.Equal, "ETL_SAP_TIMEOUT", Condition.None);

                DataTable dtParams = sda.Select("ETL_SCHEDULER_LOG_PARAM", "SELECT ESP_VALUE FROM ETL_SCHEDULER_LOG_PARAM", mainFilter);

                // Only the first matching row is read.
                if (dtParams != null && dtParams.Rows != null && dtParams.Rows.Count > 0)
                    _timeOutSap = Convert.ToInt32(dtParams.Rows[0]["ESP_VALUE"].ToString());

                // A stored '0' is kept as 0; only a null or negative value becomes 5.
                if (_timeOutSap == null || _timeOutSap < 0)
                    _timeOutSap = 5;
            }
            catch (Exception e)
            {
                string exMessage = (e.InnerException == null) ? e.Message : string.Format("{0}.{1}{2}.", e.Message, Environment.NewLine, e.InnerException.Message);

                string msgBatch = string.Format("Falha ao Buscar os Parametros de TimeOut para o SAP.{2} - Detalhes: {0}{2}Trace: {1}",
                        exMessage, e.StackTrace, Environment.NewLine);

                ETLUtils.ETLWriteEventLogTask("PW.ETL", msgBatch, EventLogEntryType.Error, TaskId);
                _timeOutSap = 5;
            }
            finally
            {
                sda.CloseConnection();
            }

            return (int)_timeOutSap;
        }

        /// <summary>
        /// The first read loads the value from the database; the setter replaces the cache, and
        /// later reads skip the query.
        /// </summary>
        public int TimeOutSap
        {
            get { if (_timeOutSap == null) return GetSAPTimeOutParam(); else return (int)_timeOutSap; }
            set { _timeOutSap = value; }
        }

        /// <summary>
        /// Scans the machine's uninstall registry entries for a display name that, upper-cased,
        /// contains both tokens tested below, and puts the first match in nomeProgramaSapCon. It
        /// returns true whenever the scan finishes, match or not, and false when an exception
        /// occurs, after an event log entry.
        /// </summary>
        public bool VerificaInstalacaoSAPDlls(out string nomeProgramaSapCon, out string nomeProgramaLibRFC)
        {
            nomeProgramaSapCon = string.Empty;
            nomeProgramaLibRFC = string.Empty;

            try
            {
                string uninstallRegistryKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";

                using (RegistryKey rk = Registry.LocalMachine.OpenSubKey(uninstallRegistryKey))
                {
                    // If the uninstall key cannot be opened, rk is null and the exception that
                    // follows makes the method return false.
                    foreach (string subKeyName in rk.GetSubKeyNames())
                    {
                        using (RegistryKey key = rk.OpenSubKey(subKeyName))
                        {
                            // An entry without DisplayName becomes an empty string through
                            // Convert.ToString and cannot match.
                            string displayName = Convert.ToString(key.GetValue("DisplayName")).ToUpper();

                            if (displayName.Contains("SAP") && displayName.Contains("CONNECTOR"
                                ))
                            {
                                nomeProgramaSapCon = displayName;
                                break;
                            }
                        }
                    }
                }

                return true;
            }
            catch (Exception e)
            {
                string msg = "Não foi possível validar a existencia do das dlls para extrações origem SAP -  Mensagem: " + e.Message;

                if (!string.IsNullOrEmpty(e.StackTrace))
                    msg = msg + " - StackTrace: " + e.StackTrace;

                if (e.InnerException != null)
                {
                    msg = msg + " - InnerException: " + e.InnerException.Message;
                    if (!string.IsNullOrEmpty(e.InnerException.StackTrace))
                        msg = msg + " - InnerException-StackTrace: " + e.InnerException.StackTrace;
                }

                ETLUtils.ETLWriteEventLogTask("PW.Interface", msg, EventLogEntryType.Error, TaskId);

                return false;
            }
        }

        /// <summary>
        /// Método responsavel por validar e criar paraetros no Job Defindos para processamento da Tarefa de Extração!
        /// </summary>
        /// <returns></returns>
        private JobParam ProcessJobParameters()
        {
            #region Param .: DiretorioTmp :.
            // Ensures the task has a DirectoryDest, set to the temporary path when missing or
            // empty, an OracleBatchSize of '50' and an ErrorCountLimit of '1000' when not set,
            // then saves all job parameters. Returns the DirectoryDest parameter.
            JobParam param = null;

            if (CurrentJobParams.FindParam("DirectoryDest") != null)
                param = CurrentJobParams.FindParam("DirectoryDest");

            if (param == null || param.Value.ToString() == string.Empty)
            {
                // Salva Diretorio Temp nos parametros da tarefa
                if (param == null)
                {
                    param = new JobParam();
                    param.Name = "DirectoryDest";

                    CurrentJobParams.AddJobParam(param);
                }
                param.Value = ETLUtils.GetTempPath();
            }
            #endregion .: DiretorioTmpDest :.

            AddNewParam("OracleBatchSize", "ETL_ORACLE_BATCHSIZE", "Tamanho do Batch para Oracle", "50");

            AddNewParam("ErrorCountLimit", "ETL_ERROR_LIMIT", "Quantidade limite de erros", "1000");

            // Saving here stores the parameters loaded by BuscarParametrosExtracao together with
            // these defaults.
            SaveJobParams();

            return param;
        }

        /// <summary>
        /// Runs one extraction pass and returns its record count, which DoInternalExecute uses to
        /// decide whether another pass follows. With RfcParalelNumThreads above 1 the pass runs on
        /// parallel workers, each with its own extraction object; otherwise ProcessExtraction runs
        /// on the main object.
        /// </summary>
        private long ExtracaoProcessExtraction(ETLExtraction Extracao, long? registrosSAP)
        {
            //Execução utilizando Thread
            long numThreads = 1;

            // The thread count comes from RfcParalelNumThreads; without it the pass is
            // single-threaded.
            if (CurrentJobParams.FindParam("RfcParalelNumThreads") != null)
                numThreads = Convert.ToInt64(CurrentJobParams.FindParam("RfcParalelNumThreads").Value);

            if (numThreads > 1)
            {
                // Sizes the workers from the source count and the batch size. With 8 threads,
                // 25000 records and a batch of 10000: 25000 / 10000 = 2, then the loop raises it
                // to 3 because 2 x 10000 is not above 25000 but 3 x 10000 is, so 3 workers run.
                // With 5000 records, under one batch, the count drops to 1.
                if (registrosSAP != null && registrosSAP > 0 && Extracao.RecordsFilterLoteSAP != null)
                {
                    // The parallel branch is already chosen, so a count of 1 still runs through
                    // Parallel.For with a single worker.
                    if (registrosSAP < Convert.ToInt64(Extracao.RecordsFilterLoteSAP))
                        numThreads = 1;
                    else
                    {
                        long threadingAux = Convert.ToInt64(registrosSAP) / Convert.ToInt64(Extracao.RecordsFilterLoteSAP);

                        if (threadingAux < numThreads)
                        {
                            while (threadingAux < numThreads && !((threadingAux * Extracao.RecordsFilterLoteSAP) > registrosSAP))
                            {
                                threadingAux++;
                            }

                            numThreads = threadingAux;
                        }
                    }
                }

                // A known count of 0 skips the workers and logs that there is nothing to load; a
                // null count still runs them.
                if (registrosSAP == null || registrosSAP > 0)
                {
                    List<string> exceptionList = new List<string>();
                    // Each worker starts after a random pause: Next(1, 3) gives 1 or 2 and Next(1,
                    // 5) gives 1 to 4, so the pause lasts 1 to 8 seconds.
                    Parallel.For(0, numThreads, (long loopParallel) =>
                    {
                        Random rnd = new Random();
                        int next = rnd.Next(1, 3);
                        int next2 = rnd.Next(1, 5);
                        System.Threading.Thread.Sleep(next * next2 * 1000);

                        string execErrorMessage;
                        // Each worker builds its own extraction object without writing the
                        // parameter log; results are merged into the main object under a lock.
                        ETLExtraction ExtracaoAux = CreateObjectExtraction(false);
                        long processado = 0;

                        try
                        {
                            processado = ExtracaoAux.ProcessExtractionParallel(Extracao.ContApenasCapa, out execErrorMessage);
                        }
                        catch (Exception ex)
                        {
                            // A worker failure is logged, written to the event log and kept as
                            // that worker's error message instead of escaping Parallel.For.
                            string msgLogError = string.Format("Falha na Execução ExtracaoAux.ProcessExtractionParallel da tarefa '{0}' de Extração! - Exception: '{1}' - StackTrace: '{2}'", CurrentSchedulerJob.Scd_TaskId, ex.Message, ex.StackTrace);
                            AddLog(msgLogError);

                            if (ex.InnerException != null)
                                msgLogError = string.Format("{0} - Exception: '{1}' - StackTrace: '{2}'", msgLogError, ex.InnerException.Message, ex.InnerException.StackTrace);

                            ETLUtils.ETLWriteEventLogTask("PW.ETL", msgLogError, EventLogEntryType.Error, TaskId);

                            execErrorMessage = msgLogError;
                        }

                        // An empty message, from ProcessExtractionParallel or after the catch,
                        // means the worker succeeded.
                        if (string.IsNullOrEmpty(execErrorMessage))
                        {
                            // registrosSAP is shared by all workers and the lock keeps it and the
                            // totals consistent. It drops to the smallest count returned: starting
                            // at 30000 with workers returning 12000, 9000 and 11000, the pass
                            // returns 9000. A null count stays null because the comparison is
                            // false, and Convert.ToInt64 then returns 0, which ends the pass loop.
                            lock (Extracao)
                            {
                                if (processado < registrosSAP)
                                    registrosSAP = processado;
                                // Imported and processed counts are summed across workers into the
                                // main object, and the capa value is merged through
                                // AddRecordsProcessCapa.
                                Extracao.ImportedRecords = ExtracaoAux.ImportedRecords + Extracao.ImportedRecords;
                                Extracao.ProcessedRecords = ExtracaoAux.ProcessedRecords + Extracao.ProcessedRecords;
                                Extracao.AddRecordsProcessCapa(Extracao.RecordsProcessCapa, ExtracaoAux.RecordsProcessCapa);
                            }
                        }
                        else
                        {
                            AddLog(execErrorMessage);
                            lock (exceptionList)
                                exceptionList.Add(execErrorMessage);
                        }
                    });

                    // Failures are gathered until every worker has finished; one or more then fail
                    // the whole pass with a single exception, caught by DoInternalExecute.
                    if (exceptionList.Count > 0)
                        throw new Exception("Falha ao processar Execução em paralelo da Extração, o processo não pode ser finalizado.");
                }
                else
                    AddLog("Não existem dados a serem carregados");
            }
            else
            {
                try
                {
                    // Single-threaded pass: the count returned by ProcessExtraction becomes the
                    // result; an exception is logged, written to the event log and rethrown to
                    // DoInternalExecute.
                    registrosSAP = Extracao.ProcessExtraction();
                }
                catch (Exception ex)
                {
                    registrosSAP = 0;

                    string msgLogError = string.Format("Falha na Execução Extracao.ProcessExtraction da tarefa '{0}' de Extração! - Exception: '{1}' - StackTrace: '{2}'", CurrentSchedulerJob.Scd_TaskId, ex.Message, ex.StackTrace);
                    AddLog(msgLogError);

                    if (ex.InnerException != null)
                        msgLogError = string.Format("{0} - Exception: '{1}' - StackTrace: '{2}'", msgLogError, ex.InnerException.Message, ex.InnerException.StackTrace);

                    ETLUtils.ETLWriteEventLogTask("PW.ETL", msgLogError, EventLogEntryType.Error, TaskId);
                    throw;
                }
            }

            return Convert.ToInt64(registrosSAP);
        }

        /// <summary>
        /// Executa a Finalização do processo de RFC Pararel
        /// </summary>        
        private void FinalizeRFC(JobParam SAPConnectionString, JobParam functionName)
        {
            try
            {
                AddLog(string.Format("Preparando conectando com SAP para executar a Função: '{0}'", functionName.Value.ToString()));

                SAPConnectionStringBuilder connectionsInfo = new SAPConnectionStringBuilder();

                connectionsInfo.ConnectionString = SAPConnectionString.Value.ToString();

                //abrir a connection
                using (R3Connection r3Connection = new R3Connection(connectionsInfo.ConnectionString, TimeOutSap, CurrentSchedulerJob.Scd_TaskId))
                {
                    r3Connection.Open();
                    try
                    {
                        using (Zallavel.Software.ETL.EXT.Common.SAPClasses.RFCFunction function = r3Connection.CreateFunction(functionName.Value.ToString()))
                        {
                            foreach (Zallavel.Software.ETL.EXT.Common.SAPClasses.RFCParameter paramE in function.Exports)
                            {
                                // Only export parameters named FLAG or MODO change; the others are
                                // left alone.
                                if (paramE.Name == "FLAG" || paramE.Name == "MODO")
                                {
                                    paramE.ParamValue = "F";
                                    AddLog("Ajustando parâmetro 'FLAG'/'MODO' = 'F'");
                                }
                            }


                            //executar
                            function.Execute();

                            foreach (Zallavel.Software.ETL.EXT.Common.SAPClasses.RFCParameter paramI in function.Imports)
                            {
                                // paramValue is reset for each import, so only TOTAL can trigger
                                // the warning; a value that does not parse counts as 0.
                                long paramValue = 0;

                                if (paramI.Name == "TOTAL")
                                {
                                    if (paramI.ParamValue != null)
                                        Int64.TryParse(paramI.ParamValue.ToString(), out paramValue);
                                }

                                if (paramValue > 0)
                                    AddLog(string.Format("ATENÇÃO!!! Existem '{0}' Lançamentos no SAP, as Partidas não foram deletadas!", paramValue));
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        AddLog(string.Format("ATENÇÃO: Não foi possível realizar a chamada para Finalizar a RFC desta Extração. Erro: '{0}' ", e.Message));

                        string exMessage = (e.InnerException == null) ? e.Message : string.Format("'{0}'.{1}InnerException.Message:'{2}'.", e.Message, Environment.NewLine, e.InnerException.Message);

                        string msgBatch = (e.InnerException == null) ? String.Format("Não foi possível realizar a chamada para Finalizar a RFC desta Extração.{2} - Detalhes: {0}{2}Trace: {1}", exMessage, e.StackTrace, Environment.NewLine) :
                            String.Format("Não foi possível realizar a chamada para Finalizar a RFC desta Extração.{3} - Detalhes: {0}{3}Trace: '{1}' - InnerException.Trace: '{2}'", exMessage, e.StackTrace, e.InnerException.StackTrace, Environment.NewLine);

                        ETLUtils.ETLWriteEventLogTask("PW.ETL", msgBatch, EventLogEntryType.Error, TaskId);
                    }
                    finally
                    {
                        // The connection is closed explicitly and then disposed by the using
                        // block.
                        r3Connection.Close();
                    }
                }
            }
            catch (Exception e)
            {
                AddLog(string.Format("ATENÇÃO: Não foi possível Finalizar a RFC desta Extração. Erro: '{0}' ", e.Message));

                string exMessage = (e.InnerException == null) ? e.Message : string.Format("'{0}'.{1}InnerException.Message:'{2}'.", e.Message, Environment.NewLine, e.InnerException.Message);

                string msgBatch = (e.InnerException == null) ? String.Format("Não foi possível Finalizar a RFC desta Extração.{2} - Detalhes: {0}{2}Trace: {1}", exMessage, e.StackTrace, Environment.NewLine) :
                    String.Format("Não foi possível Finalizar a RFC desta Extração.{3} - Detalhes: {0}{3}Trace: '{1}' - InnerException.Trace: '{2}'", exMessage, e.StackTrace, e.InnerException.StackTrace, Environment.NewLine);

                ETLUtils.ETLWriteEventLogTask("PW.ETL", msgBatch, EventLogEntryType.Error, TaskId);
            }
        }
        #endregion

        #region Validadores Execução Agrupamento
        /// <summary>
        /// Validador de Existência ou Não de Execução na Tabela de Controle do Painel
        /// </summary>
        /// <returns></returns>
        private bool ValidaTarefaPainel()
        {
            bool lProssegue = false;
            ParameterList mainFilter = new ParameterList();
            mainFilter.AddParameter("TASK_ID", Operator.Equal, CurrentSchedulerJob.Scd_TaskId, Condition.None);

            if (!ServerDataAccess.Connected)
                ServerDataAccess.OpenConnection();

            int lCount = Convert.ToInt16(ServerDataAccess.ExecuteScalar("SELECT COUNT(TASK_ID) FROM ETL_PAINEL_PROCESSO ", mainFilter));

            if (lCount > 0)
                lProssegue = true;

            return lProssegue;
        }

        /// <summary>
        /// Método responsavel pela realização da validação da tarefa do grupo de Extração.
        /// </summary>
        /// <param name="TaskId"></param>
        /// <returns></returns>
        private bool ControlaTarefaAgrupamento(string TaskId)
        {
            bool ltaskParamOk = true;
            try
            {
                string GPP_TASKID = string.Empty;
                string GRJ_Id = string.Empty;

                if (CurrentJobParams.FindParam("GRJ_ID") != null)
                    GRJ_Id = CurrentJobParams.FindParam("GRJ_ID").Value.ToString();

                DataTable dtTarefasAgrupamento = TarefasAgrupamento(GRJ_Id);

                bool lTarefaNaExecucao = false; // Controla se encontrou alguma tarefa em execução!
                bool lValidado = false; // Controla se a ordem de execução da tarefa no Agrupamento foi validada

                DataRow[] dr;

                if (dtTarefasAgrupamento != null && dtTarefasAgrupamento.Rows != null && dtTarefasAgrupamento.Rows.Count > 0)
                {
                    /*--------------------------------------------

                    Primeira validação realizada 
                    - Aguarda o início da execução do Agrupamento

                    ------------------------------------------*/
                    dr = dtTarefasAgrupamento.Select("GRA_ID IS NULL");

                    // Rows whose GRA_ID is null after the left join are the ones watched in the
                    // first phase; when there are none the first phase is skipped.
                    if (dr != null && dr.Length > 0)
                    {
                        AddLog("Aguardando início do Agrupamento.");
                        UpdateLogResumo(TaskId, "0", "Tarefa aguardando início do Agrupamento.", null, null);
                        UpdateLogResumoAgrup(TaskId, "0", "Tarefa aguardando início do Agrupamento.", null, null);

                        while (!lTarefaNaExecucao)
                        {
                            foreach (DataRow drAux in dr)
                            {
                                // GPP_TASKID keeps the last controlling job id after this phase;
                                // the second phase uses it to re-check that job.
                                GPP_TASKID = drAux["GPP_TASKID"].ToString();

                                SchedulerJob job = Scheduler.GetTaskById(GPP_TASKID);

                                if (job == null)
                                {
                                    AddLog("O Agrupamento responsável por gerenciar esta tarefa não foi encontrado. Exclua esta tarefa e crie uma nova.");
                                    throw new Exception("O Agrupamento responsável por gerenciar esta tarefa não foi encontrado. Exclua esta tarefa e crie uma nova.");
                                }

                                // A suspended controlling job ends the wait at once with an
                                // exception.
                                if (job.Scd_TaskStatus == SchedulerJob.ScheduleStatus.Suspended || job.Scd_TaskStatus == SchedulerJob.ScheduleStatus.AvaibleRestartWhenSuspend)
                                {
                                    Trace("Está tarefa não será executa o Agrupamento foi Supenso.");
                                    ltaskParamOk = false;
                                    throw new Exception("Agrupamento Supenso.");
                                }

                                DateTime dtScheduleDate;
                                // Schedule time: for types other than SingleTime the date is
                                // combined with the time of day of Scd_ScheduleTime, so a date at
                                // midnight plus 14:30 gives 14:30 on that date; SingleTime uses
                                // Scd_ScheduleDate as it is. The same rule is applied to this task
                                // just below.
                                if (!job.Scd_ScheduleType.ToString().Equals("SingleTime"))
                                {
                                    DateTime dtAux = Convert.ToDateTime(job.Scd_ScheduleDate);
                                    dtScheduleDate = dtAux.Add(job.Scd_ScheduleTime.TimeOfDay);
                                }
                                else
                                    dtScheduleDate = job.Scd_ScheduleDate;

                                DateTime dtAggrSchedule = dtScheduleDate;
                                DateTime dtScheduleExtr;
                                if (!CurrentSchedulerJob.Scd_ScheduleType.ToString().Equals("SingleTime"))
                                {
                                    DateTime dtAux = CurrentSchedulerJob.Scd_ScheduleDate;
                                    dtScheduleExtr = dtAux.Add(CurrentSchedulerJob.Scd_ScheduleTime.TimeOfDay);
                                }
                                else
                                    dtScheduleExtr = CurrentSchedulerJob.Scd_ScheduleDate;

                                // Once the group's time has come, InExecution lets the task go on
                                // and FinishedWithError aborts it; other statuses keep it waiting.
                                if (dtAggrSchedule <= DateTime.Now)
                                {
                                    if (SchedulerJob.ScheduleStatus.InExecution == job.Scd_TaskStatus) // O Agrupamento está em execução
                                        lTarefaNaExecucao = true;
                                    else
                                    {
                                        if (SchedulerJob.ScheduleStatus.FinishedWithError == job.Scd_TaskStatus) // Tarefa do Grupo foi finalizada com erro.
                                        {
                                            AddLog("Está tarefa não será executa o Agrupamento foi Finalizado com erro.");
                                            throw new Exception("Agrupamento Finalizado com erro.");
                                        }
                                        if (SchedulerJob.ScheduleStatus.AvaibleRestartWhenSuspend == job.Scd_TaskStatus || SchedulerJob.ScheduleStatus.Suspended == job.Scd_TaskStatus) // Tarefa foi suspensa.
                                        {
                                            AddLog("Está tarefa não será executa o Agrupamento foi Supenso.");
                                            ltaskParamOk = false;
                                        }
                                    }
                                }
                                else if (dtScheduleDate > dtScheduleExtr)
                                {
                                    // A group whose time is still ahead and later than this task's
                                    // own schedule aborts the task with this message; a group due
                                    // later but not after this task keeps it waiting.
                                    string msg = string.Format("Este Agrupamento foi Finalizado antes do inicio desta tarefa aguardando a proxima execução: '{0}'.", dtScheduleExtr.ToString());
                                    AddLog(msg);

                                    throw new Exception(msg);
                                }
                            }

                            // The next check comes 10 seconds later.
                            if (!lTarefaNaExecucao)
                                System.Threading.Thread.Sleep(10000);
                        }
                    }


                    /*--------------------------------------------

                    Segunda validação realizada 
                    - Aguarda as tarefas anteriores finalizarem

                    ------------------------------------------*/
                    lTarefaNaExecucao = false;

                    // Valida se a Tarefa esta na Ordem de Execução do Grupo!                    
                    // Caso não encontre a tarefa no Grupo de Execuções, a mesma será finalizada com erro.
                    string CurrOrder = string.Empty;
                    // The task must find its own row to get its order; without it lValidado stays
                    // false and the task ends with error.
                    dr = dtTarefasAgrupamento.Select(string.Format("GPP_TASKID = '{0}'", TaskId));

                    if (dr != null && dr.Length > 0)
                    {
                        CurrOrder = dr[0]["GRA_ORDER"].ToString();
                        // CurrOrder is written into the expression as text, so order 3 selects
                        // rows with order 1 and 2. An empty order leaves the comparison without a
                        // right side, Select throws and the catch returns false.
                        dr = dtTarefasAgrupamento.Select(string.Format("GRJ_ID IS NOT NULL AND GRA_ORDER IS NOT NULL AND GRA_ORDER < {0}", CurrOrder));

                        List<string> arraycont = new List<string>();

                        // Existem tarefas anteriores no Grupo
                        if (dr.Length > 0)
                        {
                            // Validação para saber se possui alguma tarefa em execução!                            
                            arraycont = ListaTarefasAguardandoExecucao(dr);

                            // When earlier tasks are still pending, the panel, the group row and
                            // the log show which ones; otherwise no waiting is needed.
                            if (arraycont.Count > 0)
                            {
                                UpdateLogResumo(TaskId, "0", "Tarefa aguardando finalização das Tarefas anteriores do Agrupamento.", null, null);
                                UpdateLogResumoAgrup(TaskId, "0", "Tarefa aguardando finalização das Tarefas anteriores do Agrupamento.", null, null);
                                AddLog("Aguardando finalização das Tarefas anteriores do Agrupamento.");
                                AddLog("-------------------------------------------------------------");
                                foreach (string msg in arraycont)
                                {
                                    AddLog(msg);
                                }
                                AddLog("-------------------------------------------------------------");
                            }
                            else
                                lTarefaNaExecucao = true;

                            // Re-checks every 10 seconds. The sleep also runs after the list
                            // empties, so the wait ends 10 seconds after the last earlier task
                            // finishes. An empty GPP_TASKID, left when the first phase found no
                            // rows, gives a null job and aborts.
                            while (!lTarefaNaExecucao)
                            {
                                arraycont = ListaTarefasAguardandoExecucao(dr);
                                if (arraycont.Count <= 0)
                                    lTarefaNaExecucao = true;

                                System.Threading.Thread.Sleep(10000);

                                SchedulerJob job = null;

                                //Controle para Scheduler encontrado.
                                if (!string.IsNullOrEmpty(GPP_TASKID))
                                    job = Scheduler.GetTaskById(GPP_TASKID);

                                if (job == null)
                                {
                                    AddLog("O Agrupamento responsável por gerenciar esta tarefa não foi encontrado. Exclua esta tarefa e crie uma nova.");
                                    throw new Exception("O Agrupamento responsável por gerenciar esta tarefa não foi encontrado. Exclua esta tarefa e crie uma nova.");
                                }


                                // Aplicar mesma validação anterior, para que a execução de outra tarefa tbm seja suspensa
                                DateTime dtScheduleDate;
                                if (!job.Scd_ScheduleType.ToString().Equals("SingleTime"))
                                {
                                    DateTime dtAux = Convert.ToDateTime(job.Scd_ScheduleDate);
                                    dtScheduleDate = dtAux.Add(job.Scd_ScheduleTime.TimeOfDay);
                                }
                                else
                                    dtScheduleDate = job.Scd_ScheduleDate;

                                DateTime dtAggrSchedule = dtScheduleDate;
                                DateTime dtScheduleExtr;
                                if (!CurrentSchedulerJob.Scd_ScheduleType.ToString().Equals("SingleTime"))
                                {
                                    DateTime dtAux = CurrentSchedulerJob.Scd_ScheduleDate;
                                    dtScheduleExtr = dtAux.Add(CurrentSchedulerJob.Scd_ScheduleTime.TimeOfDay);
                                }
                                else
                                    dtScheduleExtr = CurrentSchedulerJob.Scd_ScheduleDate;

                                // Same abort rules as the first phase for a failed, suspended or
                                // outdated group, so a change to the group also stops this wait.
                                if (dtAggrSchedule <= DateTime.Now)
                                {
                                    if (SchedulerJob.ScheduleStatus.FinishedWithError == job.Scd_TaskStatus) // Tarefa do Grupo foi finalizado com Erro!
                                    {
                                        AddLog("Está tarefa não será executa o Agrupamento foi Finalizado com erro.");

                                        throw new Exception("Agrupamento Finalizado com erro.");
                                    }
                                    if (SchedulerJob.ScheduleStatus.AvaibleRestartWhenSuspend == job.Scd_TaskStatus || SchedulerJob.ScheduleStatus.Suspended == job.Scd_TaskStatus) // Tarefa foi suspensa.
                                    {
                                        AddLog("Está tarefa não será executa o Agrupamento foi Supenso.");
                                        throw new Exception("Agrupamento Supenso.");
                                    }
                                }
                                else if (dtScheduleDate > dtScheduleExtr)
                                {
                                    string msg = string.Format("Este Agrupamento foi Finalizado antes do inicio desta tarefa aguardando a proxima execução: '{0}'.", dtScheduleExtr.ToString());
                                    AddLog(msg);

                                    throw new Exception(msg);
                                }
                            }
                        }

                        // Reached once the task's own row was found and any wait has finished.
                        lValidado = true;
                    }
                }
                else
                {
                    // No rows for the group id: the task cannot be placed and fails.
                    Trace("O Agrupamento responsável por gerenciar esta tarefa não foi encontrado.");
                    Trace("Exclua esta tarefa e crie uma nova.");
                    throw new Exception("Está tarefa não pode ser processada.");
                }

                // A path that did not validate writes '4' to the group and panel rows before
                // failing.
                if (!lValidado)
                {
                    AddLog("Não foi possível Validar se a Tarefa do Agrupamento pode ser processada.");
                    UpdateLogResumoAgrup(TaskId, "4", "Tarefa Finalizada com Erro.", Convert.ToDateTime(CurrentSchedulerJob.Scd_StartDate), DateTime.Now);
                    UpdateLogResumo(TaskId, "4", "Tarefa Finalizada com Erro - Verifique o Log.", CurrentSchedulerJob.Scd_StartDate.ToString(), DateTime.Now.ToString());
                    throw new Exception("A Extração não será processada. Não foi possível Validar se as Tarefa do Agrupamento pode ser processada.");
                }
            }
            catch (Exception ex)
            {
                // Every exception, the deliberate ones above included, turns into false here; the
                // caller then skips the run.
                Trace("Falha na validação da Tarefa do Agrupamento - Erro: " + ex.Message);
                ltaskParamOk = false;
            }

            return ltaskParamOk;
        }

        /// <summary>
        /// Método Busca Todas tarefas do Agrupamento que esta tarefa pertence!
        /// </summary>
        /// <param name="idAgrupamento"> Identificador do Agrupamento verificado!</param>
        /// <returns></returns>
        private DataTable TarefasAgrupamento(string idAgrupamento)
        {
            DataTable gpi = new DataTable();

            ParameterList busca = new ParameterList();

            busca.AddParameter("P.GRJ_ID", Operator.Equal, idAgrupamento, Condition.None);

            gpi = ServerDataAccess.Select("ITG_PAINEL_GROUP_JOB",
                  @"SELECT GPP_TASKID, P.GRJ_ID, T.GRA_ID, GRA_ORDER, GRA_TITLE
                    FROM ITG_PAINEL_GROUP_JOB P                    
                    LEFT JOIN ITG_GROUP_JOB_TRANSACTION T ON T.GRA_ID = P.GRA_ID", busca);

            return gpi;
        }

        /// <summary>
        /// Retorna ARRAY para alimentar os DataRows das Tarefas em execução
        /// </summary>
        /// <param name="drsAux"></param>
        /// <returns>Retorna ARRAY para alimentar os DataRows das Tarefas em execução</returns>
        private List<string> ListaTarefasAguardandoExecucao(DataRow[] drsAux)
        {
            List<string> tarefas = new List<string>();

            foreach (DataRow drAux in drsAux)
            {
                SchedulerJob job = Scheduler.GetTaskById(drAux["GPP_TASKID"].ToString());

                DateTime dtScheduleDate;
                if (!job.Scd_ScheduleType.ToString().Equals("SingleTime"))
                {
                    DateTime dtAux = Convert.ToDateTime(job.Scd_ScheduleDate);
                    dtScheduleDate = dtAux.Add(job.Scd_ScheduleTime.TimeOfDay);
                }
                else
                    dtScheduleDate = job.Scd_ScheduleDate;

                // Due jobs in any other status, such as finished or suspended, are skipped.
                if (dtScheduleDate <= DateTime.Now)
                {
                    if (job.Scd_TaskStatus != SchedulerJob.ScheduleStatus.CreatedAndSubmited
                        && job.Scd_TaskStatus != SchedulerJob.ScheduleStatus.WaitingForExecution
                        && job.Scd_TaskStatus != SchedulerJob.ScheduleStatus.InExecution)
                        continue;

                    if (!tarefas.Contains(drAux["GRA_TITLE"].ToString()))
                        tarefas.Add(drAux["GRA_TITLE"].ToString());
                }
            }

            return tarefas;
        }
        #endregion

        #region Métodos para carregar Parametros de Conexão Origem/Destino (BuscarParametrosExtracao)
        /// <summary>
        /// Carrega os parametros presentes no XML/Configuração SAP/MAPEAMENTOS/ETL e popula os parametros da tarefa.
        /// Usado para ter um processo GENERICO quanto a origem dos dadss
        /// </summary>
        private void BuscarParametrosExtracao()
        {
            AddLog("Buscando Parâmetros Extração!!!");
            JobParam param = null;

            if (CurrentJobParams.FindParam("IdSisRemParam") != null)
                param = CurrentJobParams.FindParam("IdSisRemParam");

            if (param == null)
            {
                if (CurrentJobParams.FindParam("ESP_ID") != null)
                    param = CurrentJobParams.FindParam("ESP_ID");
            }

            // Default level when the task has no LogLevel parameter; Enum.Parse needs an exact
            // enum name and throws for anything else.
            _logLevel = ETLLogLevel.ShortLogError;
            JobParam paramLogLevel = CurrentJobParams.FindParam("LogLevel");
            if (paramLogLevel != null)
                _logLevel = (ETLLogLevel)Enum.Parse(typeof(ETLLogLevel), paramLogLevel.Value.ToString());

            if (param != null)
            {
                string ESP_ID = param.Value.ToString();

                ParameterList mainFilter = new ParameterList();
                mainFilter.AddParameter("ESP_ID", Operator.Equal, ESP_ID, Condition.None);

                DataTable table = null;

                try
                {
                    // Joins the parameter row with mapping, remote system and connection type; the
                    // ESP_ID filter travels as a parameter.
                    table = ServerDataAccess.Select("ETL_REM_SYS_PARAM",
                         @"SELECT SYST.ERS_DESC, INT_ID, MAP.ETM_ID, MAP.ETC_ID, ESP_ID, ESP_PARAMS, ETM_CODIGO, ETM_XML, TP.ETC_CODIGO
                FROM ETL_REM_SYS_PARAM PARAM INNER JOIN ETL_MAPPING MAP ON PARAM.ETM_ID = MAP.ETM_ID
                INNER JOIN ETL_REMOTE_SYSTEM SYST ON SYST.ERS_ID = PARAM.ERS_ID
                INNER JOIN ETL_TYPE_CONNECTION TP ON TP.ETC_ID = MAP.ETC_ID", mainFilter);

                    if (ServerDataAccess.DataBaseException != null)
                        throw ServerDataAccess.DataBaseException;
                }
                catch (Exception e)
                {
                    // Query errors are written to the event log and rethrown, so the run stops in
                    // DoInternalExecute's catch.
                    Trace("ATENÇÃO: Não foi possível buscar os parâmetros desta Extração.", TraceMessageLevel.Alert);

                    string exMessage = (e.InnerException == null) ? e.Message : string.Format("'{0}'.{1}InnerException.Message:'{2}'.", e.Message, Environment.NewLine, e.InnerException.Message);

                    string msgBatch = (e.InnerException == null) ? String.Format("Erro ao buscar os parâmetros desta Extração.{2} - Detalhes: {0}{2}Trace: {1}", exMessage, e.StackTrace, Environment.NewLine) :
                        String.Format("Erro ao buscar os parâmetros desta Extraçãoo.{3} - Detalhes: {0}{3}Trace: '{1}' - InnerException.Trace: '{2}'", exMessage, e.StackTrace, e.InnerException.StackTrace, Environment.NewLine);

                    ETLUtils.ETLWriteEventLogTask("PW.ETL", msgBatch, EventLogEntryType.Error, TaskId);
                    throw;
                }

                // Only the first row is used.
                if (table.Rows.Count > 0)
                {
                    _idMapping = table.Rows[0]["ETM_ID"].ToString();
                    // IntId is created only for mappings tied to an interface; FinalizeExtraction
                    // reads it to create the interface job.
                    if (!table.Rows[0].IsNull("INT_ID")) CreateJobParam("IntId", table.Rows[0]["INT_ID"].ToString(), "Interface");

                    Trace(string.Format("Identificador do Mapeamento: '{0}'.", _idMapping));

                    #region validacoes
                    // Validações de execuções concorrentes para a Interface associada
                    if (!table.Rows[0].IsNull("INT_ID"))
                    {
                        // For mappings tied to an interface, three conflicts stop the run, in this
                        // order: a running cleanup for the interface, another running extraction
                        // with the same ESP_ID, and a running interface job. Each marks the panel
                        // '4' and throws ApplicationException naming the other task's user.
                        AddLog("Validando Tarefas em Execução Interface/Extração/Limpeza.");

                        string usuarioInterface = string.Empty;
                        string usuarioOutraExecucao = string.Empty;
                        // This check rethrows when its query fails, unlike the other two, which
                        // return empty and let the run go on.
                        string usuarioLimpeza = VerificaExistenciaExecucaoLimpeza(table.Rows[0]["INT_ID"].ToString());

                        if (!string.IsNullOrEmpty(usuarioLimpeza))
                        {
                            UpdateLogResumo(CurrentSchedulerJob.Scd_TaskId, "4", "Extração Finalizada com Erro. Favor verificar o Log para mais detalhes.", CurrentSchedulerJob.Scd_StartDate.ToString(), DateTime.Now.ToString());
                            Trace("--------------------ATENÇÃO!--------------------");
                            Trace("Esta Extração está em execução de limpeza das Intermediarias iniciada por outra Tarefa.");
                            Trace("Usuário responsável pela criação da outra tarefa: " + usuarioLimpeza);
                            Trace("Favor aguardar o fim do processamento anterior antes de iniciar o processamento da Extração.");
                            throw new ApplicationException("Não é possivel processar esta Extração, pois está em conflito com uma Limpeza! Usuário responsável pela criação da tarefa anterior: " + usuarioLimpeza);
                        }

                        usuarioOutraExecucao = VerificaExistenciaOutraExecucao(CurrentSchedulerJob.Scd_TaskId, table.Rows[0]["INT_ID"].ToString(), table.Rows[0]["ETM_ID"].ToString(), table.Rows[0]["ESP_ID"].ToString());

                        if (!string.IsNullOrEmpty(usuarioOutraExecucao))
                        {
                            UpdateLogResumo(CurrentSchedulerJob.Scd_TaskId, "4", "Extração Finalizada com Erro. Favor verificar o Log para mais detalhes.", CurrentSchedulerJob.Scd_StartDate.ToString(), DateTime.Now.ToString());
                            Trace("--------------------ATENÇÃO!--------------------");
                            Trace("Esta Extração está em execução e foi iniciada por outra Tarefa.");
                            Trace("Usuário responsável pela criação da outra tarefa: " + usuarioOutraExecucao);
                            Trace("Favor aguardar o fim do processamento anterior antes de iniciar uma nova Extração.");
                            throw new ApplicationException("Não é possivel processar esta Extração, pois está em conflito com outra Execução! Usuário responsável pela criação da tarefa anterior: " + usuarioOutraExecucao);
                        }

                        usuarioInterface = VerificaExistenciaInterfaceExecucao(table.Rows[0]["INT_ID"].ToString());

                        if (!string.IsNullOrEmpty(usuarioInterface))
                        {
                            UpdateLogResumo(CurrentSchedulerJob.Scd_TaskId, "4", "Extração Finalizada com Erro. Favor verificar o Log para mais detalhes.", CurrentSchedulerJob.Scd_StartDate.ToString(), DateTime.Now.ToString());
                            Trace("--------------------ATENÇÃO!--------------------");
                            Trace("Não é possivel processar esta Extração, pois a Interface (para as Tabelas Definitivas) desta Extração está em Execução.", TraceMessageLevel.Alert);
                            Trace("Usuário responsável pela criação da tarefa da Interface: " + usuarioInterface);
                            Trace("Favor aguardar o fim do processamento da Interface antes de executar a Extração.", TraceMessageLevel.Alert);
                            throw new ApplicationException("Não é possivel processar esta Extração, pois a Interface (para as Tabelas Definitivas) desta Extração está em execução! Usuário responsável pela criação da tarefa da Interface: " + usuarioInterface);
                        }
                    }

                    // ESP_PARAMS holds the serialized ETLParams with log level, threading,
                    // connections and filters; a null column fails the cast.
                    byte[] binary = (byte[])table.Rows[0]["ESP_PARAMS"];
                    ETLParams extractionAux = (ETLParams)Utils.DeSerializeObject(binary);

                    XmlDocument doc = new XmlDocument();
                    // Parsing the XML here makes a malformed mapping throw before the parameters
                    // below are written.
                    doc.LoadXml((string)table.Rows[0]["ETM_XML"]);

                    // The mapping text is stored as UTF-8 bytes in XMLFile; CreateObjectExtraction
                    // and GetFilterFromXML read it back.
                    byte[] binaryXML = System.Text.Encoding.UTF8.GetBytes(table.Rows[0]["ETM_XML"].ToString());

                    string mapXmlName = (string)table.Rows[0]["ETM_CODIGO"];

                    CreateJobParam("TipoXMLMap", (string)table.Rows[0]["ETC_CODIGO"], "Tipo Mapeamento");
                    CreateJobParam("GET_SIST_REMOT_NAME", (string)table.Rows[0]["ERS_DESC"], "Sistema Remoto");

                    // Descriptions over 63 characters keep the first 60 and add '...': a
                    // 70-character name shows 60 characters, while 63 fit whole.
                    if (mapXmlName.Length > 63)
                        CurrentSchedulerJob.Scd_TaskDesc = string.Format("Execução de extração do arquivo: [{0}...]", mapXmlName.Substring(0, 60));
                    else
                        CurrentSchedulerJob.Scd_TaskDesc = string.Format("Execução de extração do arquivo: [{0}]", mapXmlName);

                    // XMLFileName also labels error records as 'Extração: name' in
                    // DoInternalExecute and FinalizeExtraction.
                    CreateJobParam("XMLFileName", mapXmlName, "Nome do arquivo com a estrutura da extração");
                    CreateJobParam("XMLFile", binaryXML, "Arquivo com a estrutura da extração");
                    CreateJobParam("LogLevel", extractionAux.LogLevel, "Nível de log");
                    // The level is parsed again from the stored parameter, so it now follows the
                    // configured value rather than any earlier LogLevel parameter.
                    _logLevel = (ETLLogLevel)Enum.Parse(typeof(ETLLogLevel), CurrentJobParams.FindParam("LogLevel").Value.ToString());
                    CreateJobParam("Debug SAP", extractionAux.Debug, "Debug Sap");
                    CreateJobParam("InsertNull", extractionAux.InsertNull, "Inserir Null quando campo vazio");
                    CreateJobParam("TaskId", CurrentSchedulerJob.Scd_TaskId, "TaskId");

                    // A ContinueOnError already on the task wins over the configuration.
                    if (CurrentJobParams.FindParam("ContinueOnError") == null)
                        CreateJobParam("ContinueOnError", extractionAux.ContinueOnError, "Continuar após erro");

                    // ETL Debug comes from a separate scheduler parameter table, not from
                    // ETLParams.
                    bool etlDebug = GetETLDebugFromSchedulerParam(ServerDataAccess, ESP_ID);
                    CreateJobParam("ETL Debug", etlDebug, "ETL Debug");

                    // RFC parallel settings are copied only when configured;
                    // ExtracaoProcessExtraction and the finally in DoInternalExecute read them.
                    if (!string.IsNullOrEmpty(extractionAux.RfcParalelAux))
                        CreateJobParam("RfcParalelAux", extractionAux.RfcParalelAux, "RFC/SAP Paralel");

                    if (extractionAux.RfcParalelNumThreads.HasValue)
                        CreateJobParam("RfcParalelNumThreads", extractionAux.RfcParalelNumThreads, "Número máximo de threads para chamadas RFC/SAP Paralel");

                    // MultiThreads para extração
                    if (table.Rows[0]["ETC_ID"].ToString().Equals("731B9B2A87584BB7B2670D4D98E41784") || table.Rows[0]["ETC_ID"].ToString().Equals("BFBD6AD16C694BB2B21D25260E5D9908"))
                    {
                        // For the two connection type ids compared above, threading depends on the
                        // configuration: MultipleThreads off, or SondaConnector on, forces a
                        // single thread; otherwise the configured count is used, and with
                        // RfcParalelAux set RfcParalelNumThreads is written again. Other types
                        // take both values unchanged.
                        CreateJobParam("ETC_ID", table.Rows[0]["ETC_ID"].ToString(), "ETC_ID");
                        AddLog(String.Format("Definindo Parâmetros MultiThreads Nº de Processo: '{0}' para Extrações RFC\\SAP.", extractionAux.NumThreads));

                        if (extractionAux.MultipleThreads)
                        {
                            if (!extractionAux.SondaConnector)
                            {
                                //Execução de RFC\Sap com Paralelismo habilitado
                                if (CurrentJobParams.FindParam("RfcParalelAux") != null &&
                                    CurrentJobParams.FindParam("RfcParalelAux").Value != null)
                                {
                                    CreateJobParam("MultipleThreads", extractionAux.MultipleThreads, "Utilizar múltiplas threads");
                                    CreateJobParam("MaxSimultaneousThreads", extractionAux.NumThreads, "Número máximo de threads simultâneas");

                                    if (CurrentJobParams.FindParam("RfcParalelNumThreads") != null &&
                                        CurrentJobParams.FindParam("RfcParalelNumThreads").Value != null)
                                    {
                                        AddLog("Execução de RFC\\SAP em paralelo ativada.");
                                        CreateJobParam("RfcParalelNumThreads", extractionAux.RfcParalelNumThreads, "Número máximo de threads para chamadas RFC/SAP Paralel");
                                    }
                                }
                                else
                                {//Execução de RFC\Sap - MultiThread habilitado
                                    CreateJobParam("MultipleThreads", extractionAux.MultipleThreads, "Utilizar múltiplas threads");
                                    CreateJobParam("MaxSimultaneousThreads", extractionAux.NumThreads, "Número máximo de threads simultâneas");
                                }
                            }
                            else
                            {
                                AddLog("Definindo Parâmetros MultiThreads (Não será executado) para Extrações RFC\\SAP - SondaConnector.");
                                CreateJobParam("MultipleThreads", false, "Utilizar múltiplas threads");
                                CreateJobParam("MaxSimultaneousThreads", 1, "Número máximo de threads simultâneas");
                            }
                        } //Execução de RFC\Sap-MultiThread não habilitado
                        else
                        {
                            CreateJobParam("MultipleThreads", false, "Utilizar múltiplas threads");
                            CreateJobParam("MaxSimultaneousThreads", 1, "Número máximo de threads simultâneas");
                        }
                    }
                    else
                    {
                        CreateJobParam("MultipleThreads", extractionAux.MultipleThreads, "Utilizar múltiplas threads");
                        CreateJobParam("MaxSimultaneousThreads", extractionAux.NumThreads, "Número máximo de threads simultâneas");
                    }
                    #endregion Validações
                    //param com instruçõe de setup específicio da tarefa
                    if (extractionAux.TableParameters != null && extractionAux.TableParameters.Count > 0)
                        CreateJobParam("TableParameters", extractionAux.TableParameters, "Parâmetros adicionais");

                    // SondaConnector and EncodingFile are always written; SAPConnector and
                    // LibRfcConnector only when true, so a false setting leaves any value already
                    // on the task.
                    CreateJobParam("SondaConnector", extractionAux.SondaConnector, "Sonda Connector");

                    CreateJobParam("EncodingFile", extractionAux.EncodingFile, "Verificar codificação dos arquivos");

                    if (extractionAux.SAPConector)
                        CreateJobParam("SAPConnector", extractionAux.SAPConector, "SAP Connector");

                    if (extractionAux.LibRfcConnector)
                        CreateJobParam("LibRfcConnector", extractionAux.LibRfcConnector, "LIBRFC Connector");

                    bool lDatabaseConnectionSource, lDatabaseConnectionTarget;
                    lDatabaseConnectionSource = lDatabaseConnectionTarget = false;

                    // defini conexão corrente para os casos que não tem conexão especifica
                    string currentConnection = EnvironmentInformation.FrameworkConnection;

                    // The framework connection name is the fallback; when it contains '.XML' in
                    // any letter case its last four characters are removed, so 'Framework.xml'
                    // becomes 'Framework'.
                    if (currentConnection.ToUpper().Contains(".XML"))
                        currentConnection = currentConnection.Remove(currentConnection.Length - 4);

                    // Parameters are grouped by connection; a later group writing the same name
                    // overwrites the earlier value through CreateJobParam.
                    JobParamList listJobP = extractionAux.JobParameters;
                    foreach (JobParams jobPByConn in listJobP)
                    {
                        foreach (JobParam jobP in jobPByConn)
                        {
                            // An empty source connection falls back to the current connection, and
                            // the value is written back into the configuration object as well.
                            if (jobP.Name == "ConnectionSource")
                            {
                                if (jobP.Value == null || (jobP.Value != null && string.IsNullOrEmpty(jobP.Value.ToString())))
                                {
                                    AddLog("Valor encontrado para 'Conexão de Origem' não é validado, será utilizada a conexão corrente.");
                                    jobP.Value = currentConnection;
                                }

                                CreateJobParam("ConnectionSource", jobP.Value, "Conexão de Origem");
                            }
                            else if (jobP.Name == "ConnectionDest")
                            {
                                if (jobP.Value == null || (jobP.Value != null && string.IsNullOrEmpty(jobP.Value.ToString())))
                                {
                                    AddLog("Valor encontrado para 'Conexão de Destino' não é validado, será utilizada a conexão corrente.");
                                    jobP.Value = currentConnection;
                                }

                                CreateJobParam("ConnectionDest", jobP.Value, "Conexão de Destino");
                            }
                            else if (jobP.Name == "DirectorySource" || jobP.Name == "DirectoryDest")
                            {
                                // A directory under either name fills both DirectoryDest and
                                // DirectorySource with the same value.
                                CreateJobParam("DirectoryDest", jobP.Value, "Diretório de Origem");
                                CreateJobParam("DirectorySource", jobP.Value, "Diretório de Destino");
                            }
                            else if (jobP.Name == "RFCConnectionString")
                            {
                                // An RFC connection fills both RFC parameters with the same value.
                                // The flag is set even when the value is empty, so XML filters are
                                // still loaded for that side.
                                if (jobP.Value != null && jobP.Value != DBNull.Value && !string.IsNullOrEmpty(jobP.Value.ToString()))
                                {
                                    CreateJobParam("RFCConnectionString", jobP.Value, "Conexão SAP/RFC (Origem)");
                                    CreateJobParam("RFCConnectionTargetString", jobP.Value, "Conexão RFC (Destino)");
                                }

                                lDatabaseConnectionSource = true;
                            }
                            else if (jobP.Name == "RFCConnectionTargetString")
                            {
                                if (jobP.Value != null && jobP.Value != DBNull.Value && !string.IsNullOrEmpty(jobP.Value.ToString()))
                                {
                                    CreateJobParam("RFCConnectionString", jobP.Value, "Conexão SAP/RFC (Origem)");
                                    CreateJobParam("RFCConnectionTargetString", jobP.Value, "Conexão RFC (Destino)");
                                }

                                lDatabaseConnectionTarget = true;
                            }
                            else if (jobP.Name == "WSSourceConnectorData") //WebService
                                CreateJobParam("WSSourceConnectorData", jobP.Value, "Conexão WebService (Origem)");
                            else if (jobP.Name == "WSTargetConnectorData")
                                CreateJobParam("WSTargetConnectorData", jobP.Value, "Conexão WebService (Destino)");
                        }
                    }

                    // Busca os filtros eventualmente aplicados no XML
                    if (lDatabaseConnectionSource)
                    {
                        // XML filters are merged only for sides with an RFC connection; a null
                        // result, which GetFilterFromXML returns on failure, keeps the configured
                        // filters.
                        ETLFilters filtersAux = GetFilterFromXML(binaryXML, true, extractionAux.DatabaseFiltersSource);
                        if (filtersAux != null)
                            extractionAux.DatabaseFiltersSource = filtersAux;
                    }

                    if (lDatabaseConnectionTarget)
                    {
                        ETLFilters filtersAux = GetFilterFromXML(binaryXML, false, extractionAux.DatabaseFiltersTarget);
                        if (filtersAux != null)
                            extractionAux.DatabaseFiltersTarget = filtersAux;
                    }
                    #region Filtros de Origem XML\Sistemas Remotos

                    // Filters already stored on the task are kept; the configured ones are added
                    // only when the task has none.
                    JobParam param2 = null;

                    if (CurrentJobParams.FindParam("DatabaseFiltersSource") != null)
                        param2 = CurrentJobParams.FindParam("DatabaseFiltersSource");

                    if (extractionAux.DatabaseFiltersSource != null && extractionAux.DatabaseFiltersSource.Count > 0 && param2 == null)
                    {
                        CreateJobParam("DatabaseFiltersSource", extractionAux.DatabaseFiltersSource, "Filtros Origem para banco de dados");

                        // The trace lists each filter as name, operator and value in quotes; a
                        // filter T.C equal to 10 appends ('T.C'='10') after a space.
                        string filters = string.Empty;
                        foreach (ParameterList plAux in extractionAux.DatabaseFiltersSource.Values)
                        {
                            foreach (ParameterInfo piAux in plAux)
                                filters = string.Format("{0} ('{1}'{2}'{3}')", filters, piAux.Name, GetOperatorString(piAux.Operation), piAux.Value);
                        }

                        AddLog(string.Format("Filtros utilizados na Origem: {0}", filters));
                    }
                    #endregion Filtros de Origem XML\Sistemas Remotos
                    #region Filtros de Destino XML\Sistemas Remotos
                    param2 = null;

                    if (CurrentJobParams.FindParam("DatabaseFiltersTarget") != null)
                        param2 = CurrentJobParams.FindParam("DatabaseFiltersTarget");

                    if (extractionAux.DatabaseFiltersTarget != null && extractionAux.DatabaseFiltersTarget.Count > 0 && param2 == null)
                    {
                        CreateJobParam("DatabaseFiltersTarget", extractionAux.DatabaseFiltersTarget, "Filtros Destino para banco de dados");

                        string filters = string.Empty;
                        foreach (ParameterList plAux in extractionAux.DatabaseFiltersTarget.Values)
                        {
                            foreach (ParameterInfo piAux in plAux)
                                filters = string.Format("{0} ('{1}'{2}'{3}')", filters, piAux.Name, GetOperatorString(piAux.Operation), piAux.Value);
                        }
                        AddLog(string.Format("Filtros utilizados no Destino: {0}", filters));
                    }
                    #endregion Filtros de Destino XML\Sistemas Remotos
                }
                else
                {
                    // No parameter row for the id: the panel gets '4' and the run stops.
                    AddLog("Não foram localizados parâmetros para Extração na tabela de parâmetros!");
                    AddLog("Favor criar um novo processo na tela de Execução da Extração.");
                    UpdateLogResumo(CurrentSchedulerJob.Scd_TaskId, "4", "Extração Finalizada com Erro. Favor verificar o log para mais detalhes.", CurrentSchedulerJob.Scd_StartDate.ToString(), DateTime.Now.ToString());

                    throw new ApplicationException("Não foram localizados parâmetros para Extração na tabela de parâmetros. Favor criar um novo processo na tela de Execução da Extração.");
                }
            }
            else
            {
                // No ESP_ID or IdSisRemParam: the panel gets '4' and the run stops.
                AddLog("Não foi passado para a tarefa o parâmetro 'ESP_ID' ou 'IdSisRemParam', responsável pela identificação da configuração dos ambientes de Origem e Destino na tela de Sistemas Remotos.");
                AddLog("Favor verificar os paremetros na tela de Sistemas Remotos e criar um novo processo na tela de Execução da Extração.");
                UpdateLogResumo(CurrentSchedulerJob.Scd_TaskId, "4",
                    "Extração Finalizada com Erro. Favor verificar o Log para Mais detalhes.", CurrentSchedulerJob.Scd_StartDate.ToString(), DateTime.Now.ToString());
                throw new ApplicationException("Não foi passado para a tarefa a configuração dos ambientes de Origem e Destino na tela de Sistemas Remotos. Favor verificar os parâmetros na tela de Sistemas Remotos e criar um novo processo na tela de Execução da Extração.");
            }
        }

        /// <summary>
        /// True when ETL_SCHEDULER_LOG_PARAM holds an ETL_DEBUG row whose value is this ESP_ID. A
        /// failed query is traced and written to the event log; if Select itself throws, dt keeps
        /// the empty table created above and the result is false.
        /// </summary>
        private bool GetETLDebugFromSchedulerParam(ServerDataAccess dataAccess, string esp_id)
        {
            ParameterList filtro = new ParameterList();
            filtro.AddParameter("ESP_PARAMNAME", Operator.Equal, "ETL_DEBUG", Condition.And);
            filtro.AddParameter("ESP_VALUE", Operator.Equal, esp_id, Condition.None);

            DataTable dt = new DataTable();
            try
            {
                dt = dataAccess.Select("ETL_SCHEDULER_LOG_PARAM", "SELECT ESP_ID FROM ETL_SCHEDULER_LOG_PARAM", filtro);

                if (dataAccess.DataBaseException != null)
                    throw dataAccess.DataBaseException;
            }
            catch (Exception e)
            {
                Trace("ATENÇÃO: Não foi possível validar o parâmetro de DEBUG esta Extração.", TraceMessageLevel.Alert);

                string exMessage = (e.InnerException == null) ? e.Message : string.Format("'{0}'.{1}InnerException.Message:'{2}'.", e.Message, Environment.NewLine, e.InnerException.Message);

                string msgBatch = (e.InnerException == null) ? String.Format("Erro ao validar o parâmetro de DEBUG esta Extração.{2} - Detalhes: {0}{2}Trace: {1}", exMessage, e.StackTrace, Environment.NewLine) :
                    String.Format("Erro ao validar o parâmetro de DEBUG esta Extração.{3} - Detalhes: {0}{3}Trace: '{1}' - InnerException.Trace: '{2}'", exMessage, e.StackTrace, e.InnerException.StackTrace, Environment.NewLine);

                ETLUtils.ETLWriteEventLogTask("PW.ETL", msgBatch, EventLogEntryType.Error, TaskId);
            }

            if (dt != null && dt.Rows.Count > 0)
                return true;

            return false;
        }

        /// <summary>
        /// Looks for another running extraction of the same interface or mapping. It returns a user
        /// login only when one of the rows uses the same ESP_ID; rows with other ESP_IDs are traced
        /// and allowed, and a failed check returns empty so the run goes on.
        /// </summary>
        private string VerificaExistenciaOutraExecucao(string TaskId, string intId, string mapId, string espId)
        {
            try
            {
                string query = @"SELECT USR_LOGIN, PA.ESP_ID  FROM ETL_PAINEL_PROCESSO PR                                    
                                    INNER JOIN ETL_REM_SYS_PARAM PA ON PA.ESP_ID = PR.ESP_ID
                                    INNER JOIN ETL_REMOTE_SYSTEM SY ON SY.ERS_ID = PA.ERS_ID
                                    INNER JOIN ETL_MAPPING MP ON MP.ETM_ID = PA.ETM_ID                                 
                                    INNER JOIN PWF_SCHEDULER SC ON SC.SCD_TASKID = PR.TASK_ID
                                    INNER JOIN PWF_USER U ON U.USR_ID = SC.USR_ID ";

                ParameterList peParameter = new ParameterList();
                // The filter reads as (INT_ID equal OR ETM_ID equal) AND (status test) AND TASK_ID
                // different from this task, so the task never finds itself.
                peParameter.AddParameter(null, Operator.OpenBrackets, null, Condition.None);
                peParameter.AddParameter("MP.INT_ID", Operator.Equal, intId, Condition.Or);
                peParameter.AddParameter("MP.ETM_ID", Operator.Equal, mapId, Condition.None);

                peParameter.AddParameter(null, Operator.CloseBrackets, null, Condition.And);

                peParameter.AddParameter(null, Operator.OpenBrackets, null, Condition.None);
                // Group tasks count another run only when both the panel and scheduler statuses
                // are '2'; other tasks count either one.
                if (CurrentJobParams.FindParam("GRJ_NOME") != null)
                {
                    peParameter.AddParameter("EPP_STATUS", Operator.Equal, "2", Condition.And);
                    peParameter.AddParameter("SCD_TASKSTATUS", Operator.Equal, "2", Condition.None);
                }
                else
                {
                    peParameter.AddParameter("EPP_STATUS", Operator.Equal, "2", Condition.Or);
                    peParameter.AddParameter("SCD_TASKSTATUS", Operator.Equal, "2", Condition.None);
                }
                peParameter.AddParameter(null, Operator.CloseBrackets, null, Condition.And);
                peParameter.AddParameter("TASK_ID", Operator.Different, TaskId, Condition.None);

                if (!ServerDataAccess.Connected)
                    ServerDataAccess.OpenConnection();

                using (DbDataReader drExecution = ServerDataAccess.ExecuteReader(query, peParameter))
                {
                    if (drExecution != null && drExecution.HasRows)
                    {
                        bool mesmoEspId = false;
                        string nomeUsuario = "Não identificado";

                        // mesmoEspId becomes true if any row matches, while nomeUsuario ends as
                        // the login of the last row read.
                        while (drExecution.Read())
                        {
                            try
                            {
                                // Reading a column by name falls back to its position, ESP_ID at 1
                                // and USR_LOGIN at 0, if the name lookup throws.
                                if (drExecution["ESP_ID"].ToString() == espId)
                                    mesmoEspId = true;
                            }
                            catch (Exception)
                            {
                                if (drExecution[1].ToString() == espId)
                                    mesmoEspId = true;
                            }

                            try
                            {
                                nomeUsuario = drExecution["USR_LOGIN"].ToString();
                            }
                            catch (Exception)
                            {
                                try
                                {
                                    nomeUsuario = drExecution[0].ToString();
                                }
                                catch (Exception)
                                {
                                    nomeUsuario = "Não identificado";
                                }
                            }
                        }
                        //Em multithread - Verifica se o mesmo 
                        //Identificador Param é utilizado para execução das tarefas.                        
                        if (mesmoEspId)
                        {
                            return nomeUsuario;
                        }
                        else
                        {
                            Trace("----------------------------------------------");
                            Trace(string.Format("Esta Extração está em execução e foi iniciada por outra Tarefa no Sistema: '{0}'.", nomeUsuario));
                            Trace(string.Format("Usuário responsável pela criação da outra tarefa: '{0}'.", nomeUsuario));
                            Trace("Este processo não será interrompido pois os processos tem Parametrizações distintas.");
                            Trace("----------------------------------------------");
                            return string.Empty;
                        }
                    }
                    else
                        return string.Empty;
                }

            }
            catch (Exception exp)
            {
                Trace("ATENÇÃO: Não foi possível validar existência de outras tarefas em execução para esta Extração.", TraceMessageLevel.Alert);

                string exMessage = (exp.InnerException == null) ? exp.Message : string.Format("'{0}'.{1}InnerException.Message:'{2}'.", exp.Message, Environment.NewLine, exp.InnerException.Message);

                string msgBatch = (exp.InnerException == null) ? String.Format("Erro ao validar existência de outras tarefas em execução para esta Extração.{2} - Detalhes: {0}{2}Trace: {1}", exMessage, exp.StackTrace, Environment.NewLine) :
                    String.Format("Erro ao validar existência de outras tarefas em execução para esta Extração.{3} - Detalhes: {0}{3}Trace: '{1}' - InnerException.Trace: '{2}'", exMessage, exp.StackTrace, exp.InnerException.StackTrace, Environment.NewLine);

                ETLUtils.ETLWriteEventLogTask("PW.ETL", msgBatch, EventLogEntryType.Error, TaskId);
                return string.Empty;
            }
        }

        /// <summary>
        /// Finds a running cleanup task for the interface: scheduler tasks named 'Limpeza das
        /// Intermediarias', in status '2', requested within the last RemoveJobFromMemoryMinutes;
        /// with 60 that is the last hour. Each parameter value of those tasks is deserialized and
        /// checked with ValidaInterface, and the first match returns the user login. Failures are
        /// rethrown, so the extraction stops.
        /// </summary>
        private string VerificaExistenciaExecucaoLimpeza(string idInterface)
        {
            try
            {
                DateTime dtRestAux = DateTime.Now.AddMinutes(EnvironmentInformation.RemoveJobFromMemoryMinutes * -1);

                ParameterList mainFilter = new ParameterList();
                mainFilter.AddParameter("SC.SCD_TASKNAME", Operator.Equal, "Limpeza das Intermediarias", Condition.And);
                mainFilter.AddParameter("SC.SCD_TASKSTATUS", Operator.Equal, "2", Condition.And);
                mainFilter.AddParameter("SC.SCD_REQUESTDATE", Operator.GreaterThan, dtRestAux, Condition.None);

                string query = @"SELECT USR_LOGIN, JP.SJP_PARAMVALUE FROM  PWF_SCHEDULER SC 
                 INNER JOIN PWF_USER U ON U.USR_ID = SC.USR_ID 
                 INNER JOIN PWF_SCHEDULER_JOB J ON J.SCD_TASKID = SC.SCD_TASKID
                 INNER JOIN PWF_SCHEDULER_JOB_PARAM JP ON J.SCJ_ID = JP.SCJ_ID ";

                if (!ServerDataAccess.Connected)
                    ServerDataAccess.OpenConnection();

                using (DbDataReader drExecution = ServerDataAccess.ExecuteReader(query, mainFilter))
                {
                    if (drExecution != null && drExecution.HasRows)
                    {
                        while (drExecution.Read())
                        {
                            // Every parameter row of the matching tasks is deserialized and turned
                            // into text, not only the interface id.
                            string value = Utils.DeSerializeObject((byte[])drExecution["SJP_PARAMVALUE"]).ToString();

                            if (ValidaInterface(idInterface, value))
                            {
                                //Execução concorrente de limpeza das integrações!
                                try
                                {
                                    return drExecution["USR_LOGIN"].ToString();
                                }
                                catch (Exception)
                                {
                                    try
                                    {
                                        return drExecution[0].ToString();
                                    }
                                    catch (Exception)
                                    {
                                        return "Não identificado";
                                    }
                                }
                            }
                        }
                        return string.Empty;
                    }
                    else
                        return string.Empty;
                }
            }
            catch (Exception exp)
            {
                Trace("ATENÇÃO: Não foi possível validar existência de Execuções de Limpeza em execução para a Interface associada a esta Extração.", TraceMessageLevel.Alert);

                string exMessage = (exp.InnerException == null) ? exp.Message : string.Format("'{0}'.{1}InnerException.Message:'{2}'.", exp.Message, Environment.NewLine, exp.InnerException.Message);
                string msgBatch = (exp.InnerException == null) ? String.Format("Erro ao validar existência de Execuções de Limpeza em execução para a Interface associada a esta Extração.{2} - Detalhes: {0}{2}Trace: {1}", exMessage, exp.StackTrace, Environment.NewLine) :
                    String.Format("Erro ao validar existência de Execuções de Limpeza em execução para a Interface associada a esta Extração.{3} - Detalhes: {0}{3}Trace: '{1}' - InnerException.Trace: '{2}'", exMessage, exp.StackTrace, exp.InnerException.StackTrace, Environment.NewLine);

                ETLUtils.ETLWriteEventLogTask("PW.Interface", msgBatch, EventLogEntryType.Error, TaskId);
                throw new Exception(msgBatch);
            }
        }

        /// <summary>
        /// Decides whether a cleanup parameter value concerns this interface; two fixed ids get
        /// special handling. An ordinary id matches an equal value; a value equal to the first
        /// fixed id matches any interface; when idInterface is the second fixed id every value
        /// matches. For example an ordinary X matches X and the first fixed id, and nothing else.
        /// </summary>
        private bool ValidaInterface(string idInterface, string value)
        {
            // Validar se existe execução de Limpeza concorrente
            if (idInterface != "A20F5F0C-5FA8-4492-9853-71296A4F14CA"
               && idInterface != "{069171d4-ab8a-4a54-bc4a-dd86c9c1f3ed}"
               && idInterface == value)
                return true;
            else if (value == "A20F5F0C-5FA8-4492-9853-71296A4F14CA"
                || idInterface == "{069171d4-ab8a-4a54-bc4a-dd86c9c1f3ed}")
                return true;

            return false;
        }

        /// <summary>
        /// Returns the login of a user whose interface job is running for this interface, or empty
        /// when none is found or the query fails. An ordinary id is matched directly; either of the
        /// two fixed ids is matched through two IN entries covering both. The status test mirrors
        /// VerificaExistenciaOutraExecucao: both statuses '2' for group tasks, either for others.
        /// </summary>
        private string VerificaExistenciaInterfaceExecucao(string intId)
        {
            try
            {
                ParameterList filters = new ParameterList();
                if (intId != "A20F5F0C-5FA8-4492-9853-71296A4F14CA"
                   && intId != "{069171d4-ab8a-4a54-bc4a-dd86c9c1f3ed}")
                    filters.AddParameter("IT.INT_ID", Operator.Equal, intId, Condition.And);
                else
                {
                    filters.AddParameter("IT.INT_ID", Operator.In, "A20F5F0C-5FA8-4492-9853-71296A4F14CA", Condition.None);
                    filters.AddParameter("IT.INT_ID", Operator.In, "{069171d4-ab8a-4a54-bc4a-dd86c9c1f3ed}", Condition.And);
                }

                // Brackets group the status test so it combines with the interface filter as one
                // condition.
                filters.AddParameter(null, Operator.OpenBrackets, null, Condition.None);
                if (CurrentJobParams.FindParam("GRJ_NOME") != null)
                {
                    filters.AddParameter("IPP_STATUS", Operator.Equal, "2", Condition.And);
                    filters.AddParameter("SCD_TASKSTATUS", Operator.Equal, "2", Condition.None);
                }
                else
                {
                    filters.AddParameter("IPP_STATUS", Operator.Equal, "2", Condition.Or);
                    filters.AddParameter("SCD_TASKSTATUS", Operator.Equal, "2", Condition.None);
                }

                filters.AddParameter(null, Operator.CloseBrackets, null, Condition.None);

                string query = @"SELECT USR_LOGIN FROM ITG_PAINEL_PROCESSO PR
                                    INNER JOIN ITG_INTERFACE IT ON IT.INT_ID = PR.INT_ID 
                                    INNER JOIN PWF_SCHEDULER SC ON SC.SCD_TASKID = PR.TASK_ID 
                                    INNER JOIN PWF_USER U ON U.USR_ID = SC.USR_ID ";

                if (!ServerDataAccess.Connected)
                    ServerDataAccess.OpenConnection();

                using (DbDataReader drExecution = ServerDataAccess.ExecuteReader(query, filters))
                {
                    if (drExecution != null && drExecution.HasRows)
                    {
                        // The first row read gives the answer.
                        while (drExecution.Read())
                        {
                            try
                            {
                                return drExecution["USR_LOGIN"].ToString();
                            }
                            catch (Exception)
                            {
                                try
                                {
                                    return drExecution[0].ToString();
                                }
                                catch (Exception)
                                {
                                    return "Não identificado";
                                }
                            }
                        }
                        // Returned when HasRows is true but no row could be read.
                        return "Não identificado";
                    }
                    else
                        return string.Empty;
                }
            }
            catch (Exception exp)
            {
                Trace("ATENÇÃO: Não foi possível validar existência de Interface em execução para esta Extração.", TraceMessageLevel.Alert);

                string exMessage = (exp.InnerException == null) ? exp.Message : string.Format("'{0}'.{1}InnerException.Message:'{2}'.", exp.Message, Environment.NewLine, exp.InnerException.Message);

                string msgBatch = (exp.InnerException == null) ? String.Format("Erro ao validar existência de Interface em execução para esta Extração.{2} - Detalhes: {0}{2}Trace: {1}", exMessage, exp.StackTrace, Environment.NewLine) :
                    String.Format("Erro ao validar existência de Interface em execução para esta Extração.{3} - Detalhes: {0}{3}Trace: '{1}' - InnerException.Trace: '{2}'", exMessage, exp.StackTrace, exp.InnerException.StackTrace, Environment.NewLine);

                ETLUtils.ETLWriteEventLogTask("PW.ETL", msgBatch, EventLogEntryType.Error, TaskId);

                return string.Empty;
            }
        }

        /// <summary>
        /// Método Criado para criar parametros do Job, com base no Nome passado por parametro!
        /// </summary>
        /// <param name="paramName"></param>
        /// <param name="paramValue"></param>
        /// <param name="paramText"></param>
        private void CreateJobParam(string paramName, object paramValue, string paramText)
        {
            JobParam param = CurrentJobParams.FindParam(paramName);

            if (param == null)
            {
                JobParam newParam = new JobParam();
                newParam.Name = paramName;
                newParam.Index = CurrentJobParams.Count;
                newParam.Value = paramValue;
                newParam.PromptText = paramText;
                CurrentJobParams.AddJobParam(newParam);
            }
            else
            {
                CurrentJobParams.FindParam(paramName).Value = paramValue;
            }
        }

        /// <summary>
        /// Método gera filtros de extração de origem a partir de Filtros Gravados no XML
        /// </summary>
        /// <param name="XmlFile"></param>
        /// <param name="conOriSap"></param>
        /// <param name="filterOrigem"></param>
        /// <returns></returns>
        private ETLFilters GetFilterFromXML(byte[] XmlFile, bool conOriSap, ETLFilters filterOrigem)
        {
            try
            {
                List<string> gravados = new List<string>();

                #region .: Preenche array.gravados com nomes de tabelas que ja existem nas Configurações da Extração do Sistemas Remotos :.
                // Names already configured, in table.field form, are collected first.
                if (filterOrigem != null && filterOrigem.Count > 0)
                {
                    foreach (ParameterList plAux in filterOrigem.Values)
                    {
                        foreach (ParameterInfo piAux in plAux)
                            gravados.Add(piAux.Name);
                    }
                }
                #endregion .: Preenche array.gravados com nomes de tabelas que ja existem nas Configurações da Extração do Sistemas Remotos :.

                ExtracaoDataSet tabelasMDB = new ExtracaoDataSet();
                System.IO.Stream stream = new System.IO.MemoryStream(XmlFile);

                // The mapping bytes are read into the typed ExtracaoDataSet; only its Filtragem
                // table is used.
                tabelasMDB.ReadXml(stream);

                DataView fonteDeDados = new DataView(tabelasMDB.Tables["Filtragem"]);

                // bool.ToString gives True or False, which the DataView expression reads as
                // boolean literals, as in 'SourceFilter = True'. Sorting by tabelaFiltragemIdFK
                // then Id keeps the filter order.
                fonteDeDados.RowFilter = string.Format("{0} = {1} ", "SourceFilter", conOriSap);
                fonteDeDados.Sort = "tabelaFiltragemIdFK, Id";

                ParameterList paramQuery = new ParameterList();
                foreach (DataRowView dr in fonteDeDados)
                {
                    // The filter key is TabelaEntrada.CampoEntrada, for example T.C.
                    string fieldTable = string.Format("{0}.{1}", dr["TabelaEntrada"], dr["CampoEntrada"]);

                    // se ja existe a regra do XML com tabela.campo no banco - despreza a regra
                    if (gravados.Contains(fieldTable))
                        continue;

                    // Transforma operador de String para ENUM
                    ParameterInfo pi = new ParameterInfo(fieldTable);
                    // Operator, value and condition come from the row's defaults; unknown operator
                    // or condition texts fall back to Equal and None.
                    pi.Operation = GetOperator(Convert.ToString(dr["DefaultOperator"]));
                    pi.Value = Convert.ToString(dr["DefaultValue"]);
                    pi.Condition = GetCondition(Convert.ToString(dr["DefaultCondition"]));

                    // Filters are grouped by tabelaFiltragemIdFK: the first filter of a group
                    // creates its list and later ones are appended. The existing filters object is
                    // changed in place.
                    int index = Convert.ToInt32(dr["tabelaFiltragemIdFK"]);

                    if (filterOrigem == null)
                        filterOrigem = new ETLFilters();

                    if (!filterOrigem.ContainsKey(index))
                    {
                        paramQuery = new ParameterList();
                        filterOrigem.Add(index, paramQuery);
                    }
                    else
                        filterOrigem.TryGetValue(index, out paramQuery);

                    paramQuery.Add(pi);
                }

                // The non-short-circuit & on two bools behaves like && here.
                if (filterOrigem != null & conOriSap)
                    AddLog("Carregando filtros do XML para Origem.");

                if (filterOrigem != null && !conOriSap)
                    AddLog("Carregando filtros do XML para Destino.");

                return filterOrigem;
            }
            catch (Exception)
            {
                // A failure returns null; the caller then keeps the configured filters.
                AddLog("Serão utilizados os filtros salvos nos parâmetros do Sistema Remoto. Não foi possível recuperar os filtros do XML.");
                return null;
            }
        }

        /// <summary>
        /// Maps operator text from the XML to the enum; matching is exact and case-sensitive, so
        /// 'in' becomes Equal.
        /// </summary>
        private Operator GetOperator(string operador)
        {
            switch (operador)
            {
                case "=": return Operator.Equal;
                case "<>": return Operator.Different;
                case ">": return Operator.GreaterThan;
                case ">=": return Operator.GreaterThanEqual;
                case "<": return Operator.LowerThan;
                case "<=": return Operator.LowerThanEqual;
                case "IN": return Operator.In;
                case "LIKE": return Operator.Like;
                default: return Operator.Equal;
            }
        }

        /// <summary>
        /// Inverse of GetOperator, used for the filter trace; unlisted operators print '='.
        /// </summary>
        private string GetOperatorString(Operator operador)
        {
            switch (operador)
            {
                case Operator.Equal: return "=";
                case Operator.Different: return "<>";
                case Operator.GreaterThan: return ">";
                case Operator.GreaterThanEqual: return ">=";
                case Operator.LowerThan: return "<";
                case Operator.LowerThanEqual: return "<=";
                case Operator.In: return "IN";
                case Operator.Like: return "LIKE";
                default: return "=";
            }
        }

        /// <summary>
        /// Maps condition text: 'E' to And and 'OU' to Or; anything else, 'Nenhuma' included, is
        /// None.
        /// </summary>
        private Condition GetCondition(string operador)
        {
            switch (operador)
            {
                case "E": return Condition.And;
                case "OU": return Condition.Or;
                case "Nenhuma": return Condition.None;
                default: return Condition.None;
            }
        }
        #endregion

        #region .: Métodos porteado do Extração Old :.
        /// <summary>
        /// Builds an ETLExtraction from XMLFile and the job parameters, with the RFC connector
        /// choice, the parameter-log flag and the timeout, and wires its log, error and status
        /// events to this job. DoInternalExecute passes true; each parallel worker passes false.
        /// When the previous status was WaitingSuspended, progress saved at suspension is restored.
        /// </summary>
        private ETLExtraction CreateObjectExtraction(bool escrevelogParam)
        {
            Trace("Preparando Extração...");

            JobParam param = null;
            if (CurrentJobParams.FindParam("XMLFile") != null)
                param = CurrentJobParams.FindParam("XMLFile");

            bool? rfcConectorSAP = null;

            try
            {
                // rfcConectorSAP stays null for connection types without 'RFC' or 'WebService' in
                // TipoXMLMap; for those, a true SAPConnector parameter gives true and a missing or
                // false one gives false.
                if (CurrentJobParams.FindParam("TipoXMLMap") != null &&
                    !String.IsNullOrEmpty(CurrentJobParams.FindParam("TipoXMLMap").Value.ToString()) &&
                    (CurrentJobParams.FindParam("TipoXMLMap").Value.ToString().Contains("RFC")
                    || CurrentJobParams.FindParam("TipoXMLMap").Value.ToString().Contains("WebService")))
                {
                    var useSAP = CurrentJobParams.FindParam("SAPConnector") != null && Convert.ToBoolean(CurrentJobParams.FindParam("SAPConnector").Value);
                    if (!useSAP)
                    {
                        Trace("Extração de origem SAP! Será utilizada dll librfc32...");
                        rfcConectorSAP = false;
                    }
                    else
                    {
                        Trace("Extração de origem SAP! Será utilizada dll SAPConector...");
                        rfcConectorSAP = true;
                    }
                }
            }
            catch (Exception)
            {
                throw;
            }

            // Checked after the connector choice; without XMLFile no extraction can be built.
            if (param == null)
                throw new ApplicationException("Arquivo XML não informado nos parâmetros");

            byte[] xmlFile = (byte[])param.Value;

            ETLExtraction Extracao = new ETLExtraction(xmlFile, CurrentJobParams, rfcConectorSAP, escrevelogParam, TimeOutSap);
            Extracao.SessionId = CurrentBusinessServer.SessionID;
            // The wiring routes extraction messages to AddLog, detail lines and error records to
            // the asynchronous queues, and status requests to GetTaskStatus.
            Extracao.LogMethod += new LogEventHandler(AddLog);
            Extracao.LogDetailMethod += new LogDetailEventHandler(AddLogDetail);
            Extracao.LogSchedulerErrosMethod += new LogSchedulerErrosHandler(AddSchedulerErro);
            Extracao.NeedTaskStatus += new TaskStatusEventHandler(GetTaskStatus);
            Extracao.TablesKeys = new Dictionary<string, long>();
            Extracao.TaskIdParam.Value = CurrentSchedulerJob.Scd_TaskId;
            Extracao.TaskId = CurrentSchedulerJob.Scd_TaskId;

            // Resuming a suspended task restores TablesProcessed and the error count saved by
            // FinalizeExtraction; the casts expect the types stored there.
            if (PreviousTaskStatus == SchedulerJob.ScheduleStatus.WaitingSuspended)
            {
                JobParam paramTbProcessed = null;
                if (CurrentJobParams.FindParam("TablesProcessed") != null)
                    paramTbProcessed = CurrentJobParams.FindParam("TablesProcessed");

                if (paramTbProcessed != null)
                    Extracao.TablesProcessed = (List<string>)paramTbProcessed.Value;

                JobParam paramError = null;

                if (CurrentJobParams.FindParam("Errors") != null)
                    paramError = CurrentJobParams.FindParam("Errors");

                if (paramError != null)
                    Extracao.Errors = (int)paramError.Value;
            }

            Extracao.FrameServer = this.FrameworkServer;
            // Every extraction object, workers included, wraps the same shared ServerDataAccess
            // for this task.
            Extracao.DataAccess = new ETLServerDataAccess(this.ServerDataAccess, CurrentSchedulerJob.Scd_TaskId);

            return Extracao;
        }

        /// <summary>
        /// Writes everything that closes a run: detail logs, error records, progress of a suspended
        /// task, panel and scheduler summaries, the optional interface job and connection cleanup.
        /// The summary is written twice, first in the try and again in the finally with a fresh
        /// classification of the errors, and the later write replaces the earlier where both run.
        /// Exceptions outside the inner handlers are logged and written to the event log.
        /// </summary>
        private void FinalizeExtraction(ETLExtraction Extracao, long StartTimeTicks, bool execaoETLErrorLimit, bool possuiExecao)
        {
            try
            {
                string taskId = CurrentSchedulerJob.Scd_TaskId;
                AddLog("Finalizando a Extração...");

                #region Controle Flags Resumo
                bool possuiWarning = false;
                bool limiteErrosUltrapassado = execaoETLErrorLimit;
                bool possuiLogDetalhe = false;
                List<ETLSchedulerErrosLog> errosExtracao;
                // A copy of the error records is taken first because SaveSchedulerErroLog swaps
                // out and clears the list; the finally classifies this copy.
                lock (_lockErros)
                    errosExtracao = new List<ETLSchedulerErrosLog>(_schedulerErros);
                #endregion Controle Flags Resumo

                // Log saving failures are caught below, so the summaries still run.
                try
                {
                    // Salvar Logs somente quando exister algum valor
                    if (_msgDetail.ContainsKey(taskId) && _msgDetail[taskId].Count > 0)
                    {
                        // Se estava logando na Tabela de Log do Scheduler, remove os logs para nao duplicar na Tabela de Log Detalhado
                        if (CurrentSchedulerJob.SaveDefaultLogInfo)
                            DoInternalRemove();

                        AddLog("Preparando para Salvar os Logs do Processo de Extração...");

                        bool possuiJobLog;
                        SaveLogDetail(out possuiJobLog);

                        // The task's buffer is emptied after saving, and possuiLogDetalhe later
                        // sets the 'Verificar Log.' state on the scheduler list.
                        _msgDetail[CurrentSchedulerJob.Scd_TaskId].Clear();
                        possuiLogDetalhe = true;

                        if (possuiJobLog)
                            AddLog("ATENÇÃO: Verificar informações nas Observações.");
                    }
                    else
                    {
                        // Without detail lines, previous logs of the task are removed in every
                        // case.
                        DoInternalRemove();
                        AddLog("Preparando para Salvar os Logs do Processo de Extração...");
                    }

                    // possuiWarning becomes true when any written record had status '0' or '2'.
                    if (_schedulerErros.Count > 0)
                        possuiWarning = SaveSchedulerErroLog(execaoETLErrorLimit);
                    else
                        AddLog("Não existem informações de Erros a serem gravadas no Banco.");
                }
                catch (Exception e)
                {
                    AddLog(string.Format("ATENÇÃO: Não foi possível Salvar o Log de Erros do processo. Erro: '{0}'.", e.Message));

                    string exMessageSend = (e.InnerException == null) ? e.Message : string.Format("'{0}'.{1}InnerException.Message:'{2}'.", e.Message, Environment.NewLine, e.InnerException.Message);

                    string msgBatchSend = (e.InnerException == null) ? String.Format("Erro ao Salvar o Log de Erros do processo de extração.{2} - Detalhes: {0}{2}Trace: {1}", exMessageSend, e.StackTrace, Environment.NewLine) :
                        String.Format("Erro ao Salvar o Log de Erros do processo de extração.{3} - Detalhes: {0}{3}Trace: '{1}' - InnerException.Trace: '{2}'", exMessageSend, e.StackTrace, e.InnerException.StackTrace, Environment.NewLine);

                    ETLUtils.ETLWriteEventLogTask("PW.ETL", msgBatchSend, EventLogEntryType.Error, taskId);
                }

                // On suspension an alert record is queued and the processed tables and error count
                // are stored in the job parameters, which CreateObjectExtraction reads back when
                // the task resumes.
                if (GetTaskStatus() == SchedulerJob.ScheduleStatus.Suspended || GetTaskStatus() == SchedulerJob.ScheduleStatus.AvaibleRestartWhenSuspend)
                {
                    AddLogDetail("Tarefa suspensa pelo usuário");

                    string fileName = string.Empty;
                    if (CurrentJobParams.FindParam("XMLFileName") != null && CurrentJobParams.FindParam("XMLFileName").Value != null)
                        fileName = CurrentJobParams.FindParam("XMLFileName").Value.ToString();

                    AddSchedulerErro(String.Format("Extração: {0}", fileName), string.Empty,
                        "Tarefa suspensa pelo usuário.",
                        string.Empty, SchedulerErroStatusEnum.Alert, string.Empty, string.Empty);

                    // Grava status executados atualmente
                    // para que possa ser acerta estas informações em alterações futuras de 
                    // mapeamento
                    JobParam paramTbProcessed = null;
                    if (CurrentJobParams.FindParam("TablesProcessed") != null)
                        paramTbProcessed = CurrentJobParams.FindParam("TablesProcessed");

                    if (paramTbProcessed == null)
                    {
                        paramTbProcessed = new JobParam();
                        paramTbProcessed.Name = "TablesProcessed";
                        paramTbProcessed.PromptText = "Tabelas processadas até o momento";
                        paramTbProcessed.Value = Extracao.TablesProcessed;
                        CurrentJobParams.AddJobParam(paramTbProcessed);
                    }
                    else
                        paramTbProcessed.Value = Extracao.TablesProcessed;

                    JobParam paramError = null;

                    if (CurrentJobParams.FindParam("Errors") != null)
                        paramError = CurrentJobParams.FindParam("Errors");

                    if (paramError == null)
                    {
                        paramError = new JobParam();
                        paramError.Name = "Errors";
                        paramError.PromptText = "Numero de erros ocorridos até o momento";
                        paramError.Value = Extracao.Errors;
                        CurrentJobParams.AddJobParam(paramError);
                    }
                    else
                    {
                        paramError.Value = Extracao.Errors;
                    }

                    try
                    {
                        // A failed parameter save is logged and does not stop finalization.
                        SaveJobParams();
                    }
                    catch (Exception e)
                    {
                        AddLog("Erro ao salvar informações da tarefa: " + e.Message);
                    }
                }

                // Obtem Status da tarefa
                string status = ScheduleStatus(CurrentSchedulerJob.Scd_TaskStatus);

                // qtTotal is the larger of the processed count and the source count: 900 processed
                // of 1000 found gives 1000.
                long qtTotal = Extracao.ProcessedRecords;

                if (Extracao.TotalRegistrosOrigem != null && Extracao.TotalRegistrosOrigem > Extracao.ProcessedRecords)
                    qtTotal = (long)Extracao.TotalRegistrosOrigem;

                // Nenhuma registro foi carregado
                if (qtTotal == 0 && Extracao.ImportedRecords == 0)
                {
                    // Se executou algo errado!!!
                    if (limiteErrosUltrapassado)
                    {
                        // Cases are checked in order: error limit, exception, warnings, clean.
                        // When nothing was loaded, a clean run reports 'no data' with status '4'.
                        status = "4";
                        string errorLimit = string.Empty;

                        JobParam jobParamAux = null;

                        if (CurrentJobParams.FindParam("ErrorCountLimit") != null)
                            jobParamAux = CurrentJobParams.FindParam("ErrorCountLimit");

                        if (jobParamAux != null && jobParamAux.Value != null && !String.IsNullOrEmpty(jobParamAux.Value.ToString()))
                            errorLimit = string.Format("'{0}'", jobParamAux.Value.ToString());

                        UpdateLogResumo(taskId, "4", string.Format("Tarefa Abortada Limite de Erros {0} Ultrapassado - Verifique o Log.", errorLimit), CurrentSchedulerJob.Scd_StartDate.ToString(), DateTime.Now.ToString());
                        Scheduler.SetJobValue("InformationStatus", taskId, string.Format("Tarefa Abortada Limite de Erros {0} Ultrapassado - Verifique o Log.", errorLimit));
                        Scheduler.SetJobValue("Color", taskId, Color.Red);
                    }
                    else if (possuiExecao)
                    {
                        UpdateLogResumo(taskId, "4", "Falha ao tentar executar a Extração - Verificar Log.", CurrentSchedulerJob.Scd_StartDate.ToString(), CurrentSchedulerJob.Scd_EndDate.ToString());
                        Scheduler.SetJobValue("InformationStatus", taskId, "Falha ao tentar executar a Extração - Verificar Log.");
                        Scheduler.SetJobValue("Color", taskId, Color.Red);
                    }
                    // Executou e encontrou Erros
                    else if (possuiWarning)
                    {
                        // Warnings with nothing loaded keep the scheduler's own status here and
                        // show yellow in the list.
                        UpdateLogResumo(taskId, ScheduleStatus(CurrentSchedulerJob.Scd_TaskStatus),
                            "Não foi possível carregar os dados - Verifique as Observações no Log.", CurrentSchedulerJob.Scd_StartDate.ToString(), DateTime.Now.ToString());
                        Scheduler.SetJobValue("InformationStatus", taskId, "Verifique as Observações no Log");
                        Scheduler.SetJobValue("Color", taskId, Color.Yellow);
                    }
                    // Executou e não encontrou erros
                    else
                    {
                        UpdateLogResumo(taskId, "4",
                            "Não existem dados a serem carregados", CurrentSchedulerJob.Scd_StartDate.ToString(), DateTime.Now.ToString());
                    }
                }

                else // Algum registro foi carregado!
                {
                    // Se executou algo errado!!!
                    if (limiteErrosUltrapassado)
                    {
                        status = "4";
                        string errorLimit = string.Empty;

                        JobParam jobParamAux = null;

                        if (CurrentJobParams.FindParam("ErrorCountLimit") != null)
                            jobParamAux = CurrentJobParams.FindParam("ErrorCountLimit");

                        if (jobParamAux != null && jobParamAux.Value != null && !String.IsNullOrEmpty(jobParamAux.Value.ToString()))
                            errorLimit = string.Format("'{0}'", jobParamAux.Value.ToString());

                        UpdateLogResumo(taskId, "4", string.Format("Tarefa Abortada Limite de Erros {0} Ultrapassado - Verifique o Log.", errorLimit), CurrentSchedulerJob.Scd_StartDate.ToString(), DateTime.Now.ToString());
                        Scheduler.SetJobValue("InformationStatus", taskId, string.Format("Tarefa Abortada Limite de Erros {0} Ultrapassado - Verifique o Log.", errorLimit));
                        Scheduler.SetJobValue("Color", taskId, Color.Red);
                    }
                    else if (possuiExecao)
                    {
                        UpdateLogResumo(taskId, "4", "Falha ao tentar executar a Extração - Verificar Log.", CurrentSchedulerJob.Scd_StartDate.ToString(), CurrentSchedulerJob.Scd_EndDate.ToString());
                        Scheduler.SetJobValue("InformationStatus", taskId, "Falha ao tentar executar a Extração - Verificar Log.");
                        Scheduler.SetJobValue("Color", taskId, Color.Red);
                    }
                    // Executou e encontrou Erros
                    else if (possuiWarning)
                    {
                        // The summary is skipped while the task is suspended or restartable;
                        // failures are total minus imported, as GetFalhaRecords computes.
                        qtTotal = Extracao.ProcessedRecords;

                        if (Extracao.TotalRegistrosOrigem != null && Extracao.TotalRegistrosOrigem > Extracao.ProcessedRecords)
                            qtTotal = (long)Extracao.TotalRegistrosOrigem;

                        if (GetTaskStatus() != SchedulerJob.ScheduleStatus.Suspended && GetTaskStatus() != SchedulerJob.ScheduleStatus.AvaibleRestartWhenSuspend)
                            UpdateLogResumo(taskId, ScheduleStatus(CurrentSchedulerJob.Scd_TaskStatus),
                                string.Format(@"Total de registros: '{0}', Importados: '{1}', Falhas: '{2}' - Verifique as Observações no Log.", qtTotal, Extracao.ImportedRecords, GetFalhaRecords(qtTotal, Extracao.ImportedRecords)),
                                CurrentSchedulerJob.Scd_StartDate.ToString(), DateTime.Now.ToString());
                        Scheduler.SetJobValue("InformationStatus", taskId, "Verifique as Observações no Log.");
                        Scheduler.SetJobValue("Color", taskId, Color.Yellow);
                    }
                    // Executou e não encontrou erros
                    else
                    {
                        qtTotal = Extracao.ProcessedRecords;

                        if (Extracao.TotalRegistrosOrigem != null && Extracao.TotalRegistrosOrigem > Extracao.ProcessedRecords)
                            qtTotal = (long)Extracao.TotalRegistrosOrigem;

                        if (GetTaskStatus() != SchedulerJob.ScheduleStatus.Suspended && GetTaskStatus() != SchedulerJob.ScheduleStatus.AvaibleRestartWhenSuspend)
                            UpdateLogResumo(taskId, ScheduleStatus(CurrentSchedulerJob.Scd_TaskStatus),
                                string.Format("Total de registros: '{0}', Importados: '{1}', Falhas: '{2}'.", qtTotal, Extracao.ImportedRecords, GetFalhaRecords(qtTotal, Extracao.ImportedRecords)),
                                CurrentSchedulerJob.Scd_StartDate.ToString(), DateTime.Now.ToString());
                    }
                }

                #region Preenche Campo Resumo e Realiza Limpeza da tabela Scheduler
                try
                {
                    // With detail logs saved and the task not suspended, the job list shows
                    // 'Verificar Log.' in yellow and receives a ControlStateJobList built from
                    // seven control names; without detail logs these values are cleared.
                    if (possuiLogDetalhe)
                    {
                        if (GetTaskStatus() != SchedulerJob.ScheduleStatus.Suspended)
                        {
                            List<ControlStateJob> listJob = new List<ControlStateJob>();
                            listJob.Add(new ControlStateJob("tsbNew", true, true));
                            listJob.Add(new ControlStateJob("ddbtPreviewItems", true, true));
                            listJob.Add(new ControlStateJob("tsbShowDetail", true, true));
                            listJob.Add(new ControlStateJob("tsbRemove", true, true));
                            listJob.Add(new ControlStateJob("tsRestartJob", true, true));
                            listJob.Add(new ControlStateJob("tsRefresh", true, true));
                            listJob.Add(new ControlStateJob("tsRefreshAuto", true, true));

                            Scheduler.SetJobValue("InformationStatus", taskId, "Verificar Log.");
                            Scheduler.SetJobValue("Color", taskId, Color.Yellow);
                            Scheduler.SetJobValue("ControlStateJobList", taskId, listJob);
                        }
                    }
                    else
                    {
                        Scheduler.SetJobValue("InformationStatus", taskId, string.Empty);
                        Scheduler.SetJobValue("Color", taskId, Color.Empty);
                        Scheduler.SetJobValue("ControlStateJobList", taskId, null);
                    }
                }
                catch (Exception exc)
                {
                    // A failure while setting those values marks the run '4', in red, using the
                    // job's end date when it has one.
                    status = "4";
                    Scheduler.SetJobValue("InformationStatus", CurrentSchedulerJob.Scd_TaskId,
                        "Falha ao tentar executar a Extração - Verificar Log.");
                    Scheduler.SetJobValue("Color", CurrentSchedulerJob.Scd_TaskId, Color.Red);

                    if (CurrentSchedulerJob.Scd_EndDate != null && CurrentSchedulerJob.Scd_EndDate != DBNull.Value)
                        UpdateLogResumo(taskId, "4", "Falha ao tentar executar a Extração - Verificar Log.", CurrentSchedulerJob.Scd_StartDate.ToString(), CurrentSchedulerJob.Scd_EndDate.ToString());
                    else
                        UpdateLogResumo(taskId, "4", "Falha ao tentar executar a Extração - Verificar Log.", CurrentSchedulerJob.Scd_StartDate.ToString(), DateTime.Now.ToString());

                    AddLog(string.Format("Erro ao finalizar o processo de extração: '{0}'.", exc.Message));
                }
                finally
                {
                    // Total duration from the ticks taken at the start of DoInternalExecute.
                    TimeSpan ts = new TimeSpan(DateTime.Now.Ticks - StartTimeTicks);
                    AddLog(string.Format("Tempo total do Processo: {0}", ETLUtils.GetTimeSpanDescription(ts)));
                    qtTotal = Extracao.ProcessedRecords;

                    // Final summary: qtTotal is recomputed and the same cases run again, now with
                    // the error copy able to raise the flags.
                    if (Extracao.TotalRegistrosOrigem != null && Extracao.TotalRegistrosOrigem > Extracao.ProcessedRecords)
                        qtTotal = (long)Extracao.TotalRegistrosOrigem;


                    // Nenhuma registro foi carregado
                    if (qtTotal == 0 && Extracao.ImportedRecords == 0)
                    {
                        //Se executou algo errado!!!
                        if (limiteErrosUltrapassado)
                        {
                            string errorLimit = string.Empty;

                            JobParam jobParamAux = null;

                            if (CurrentJobParams.FindParam("ErrorCountLimit") != null)
                                jobParamAux = CurrentJobParams.FindParam("ErrorCountLimit");

                            if (jobParamAux != null && jobParamAux.Value != null && !String.IsNullOrEmpty(jobParamAux.Value.ToString()))
                                errorLimit = string.Format("'{0}'", jobParamAux.Value.ToString());

                            UpdateLogResumo(taskId, "4", string.Format("Tarefa Abortada Limite de Erros {0} Ultrapassado - Verifique o Log.", errorLimit), CurrentSchedulerJob.Scd_StartDate.ToString(), DateTime.Now.ToString());
                            Scheduler.SetJobValue("InformationStatus", taskId, string.Format("Tarefa Abortada Limite de Erros {0} Ultrapassado - Verifique o Log.", errorLimit));
                            Scheduler.SetJobValue("Color", taskId, Color.Red);

                            status = "4";
                        }
                        else if (possuiExecao)
                        {
                            // Uses the job's end date when it has one, otherwise the current time.
                            if (CurrentSchedulerJob.Scd_EndDate != null && CurrentSchedulerJob.Scd_EndDate != DBNull.Value)
                                UpdateLogResumo(taskId, "4", "Falha ao tentar executar a Extração - Verificar Log.", CurrentSchedulerJob.Scd_StartDate.ToString(), CurrentSchedulerJob.Scd_EndDate.ToString());
                            else
                                UpdateLogResumo(taskId, "4", "Falha ao tentar executar a Extração - Verificar Log.", CurrentSchedulerJob.Scd_StartDate.ToString(), DateTime.Now.ToString());

                            Scheduler.SetJobValue("InformationStatus", taskId, "Falha ao tentar executar a Extração - Verificar Log.");
                            Scheduler.SetJobValue("Color", taskId, Color.Red);

                            status = "4";
                        }
                        // Executou e encontrou Erros
                        else if (possuiWarning)
                        {
                            // Warnings with nothing loaded are written here as '4', while the try
                            // block wrote the scheduler's own status; this later write is what
                            // stays.
                            status = ScheduleStatus(CurrentSchedulerJob.Scd_TaskStatus);
                            UpdateLogResumo(taskId, "4",
                                "Não foi possível carregar os dados - Verifique as Observações no Log.", CurrentSchedulerJob.Scd_StartDate.ToString(), CurrentSchedulerJob.Scd_EndDate.ToString());
                            Scheduler.SetJobValue("InformationStatus", CurrentSchedulerJob.Scd_TaskId,
                                "Não foi possível carregar os dados - Verifique as Observações no Log");
                            Scheduler.SetJobValue("Color", CurrentSchedulerJob.Scd_TaskId, Color.Yellow);

                            AddLog("************* RESUMO DO PROCESSO *************");
                            AddLog("Não foi possível carregar os dados - Verifique as Observações no Log.");
                            AddLog("**********************************************");
                        }
                        // Executou e não encontrou erros
                        else
                        {
                            status = "4";
                            UpdateLogResumo(taskId, "4",
                                "Não existem dados a serem carregados.", CurrentSchedulerJob.Scd_StartDate.ToString(), DateTime.Now.ToString());

                            AddLog("************* RESUMO DO PROCESSO *************");
                            AddLog("Não existem dados a serem carregados.");
                            AddLog("**********************************************");
                        }
                    }

                    else// Algum registro foi carregado!
                    {
                        // The error copy can raise the flags: status '0' or '2' sets warnings;
                        // status '3' sets the limit flag when its text contains the limit message
                        // and the exception flag otherwise.
                        if (errosExtracao.Count > 0)
                        {
                            //Validação para execução do resumo que aparece na tela do painel.                               
                            foreach (ETLSchedulerErrosLog error in errosExtracao)
                            {
                                if (error.Status == "0" || error.Status == "2")
                                    possuiWarning = true;
                                else if (error.Status == "3")
                                {
                                    if (!error.Erro.Contains("O processo de extração ultrapassou o limite de erros e o processo será abortado"))
                                        possuiExecao = true;
                                    else
                                        limiteErrosUltrapassado = true;
                                }
                            }
                        }

                        //Se executou algo errado!!!
                        if (limiteErrosUltrapassado)
                        {
                            string errorLimit = string.Empty;

                            JobParam jobParamAux = null;

                            if (CurrentJobParams.FindParam("ErrorCountLimit") != null)
                                jobParamAux = CurrentJobParams.FindParam("ErrorCountLimit");

                            if (jobParamAux != null && jobParamAux.Value != null && !String.IsNullOrEmpty(jobParamAux.Value.ToString()))
                                errorLimit = string.Format("'{0}'", jobParamAux.Value.ToString());

                            UpdateLogResumo(taskId, "4", string.Format("Tarefa Abortada Limite de Erros {0} Ultrapassado - Verifique o Log.", errorLimit), CurrentSchedulerJob.Scd_StartDate.ToString(), DateTime.Now.ToString());
                            Scheduler.SetJobValue("InformationStatus", taskId, string.Format("Tarefa Abortada Limite de Erros {0} Ultrapassado - Verifique o Log.", errorLimit));
                            Scheduler.SetJobValue("Color", taskId, Color.Red);

                            status = ScheduleStatus(CurrentSchedulerJob.Scd_TaskStatus);
                        }
                        else if (possuiExecao)
                        {
                            status = ScheduleStatus(CurrentSchedulerJob.Scd_TaskStatus);
                            if (CurrentSchedulerJob.Scd_EndDate != null && CurrentSchedulerJob.Scd_EndDate != DBNull.Value)
                                UpdateLogResumo(taskId, "4", "Falha ao tentar executar a Extração - Verificar Log.", CurrentSchedulerJob.Scd_StartDate.ToString(), CurrentSchedulerJob.Scd_EndDate.ToString());
                            else
                                UpdateLogResumo(taskId, "4", "Falha ao tentar executar a Extração - Verificar Log.", CurrentSchedulerJob.Scd_StartDate.ToString(), DateTime.Now.ToString());

                            Scheduler.SetJobValue("InformationStatus", taskId, "Falha ao tentar executar a Extração - Verificar Log.");
                            Scheduler.SetJobValue("Color", taskId, Color.Red);
                        }
                        // Executou e encontrou Erros
                        else
                        {
                            if (possuiWarning)
                            {
                                status = ScheduleStatus(CurrentSchedulerJob.Scd_TaskStatus);

                                qtTotal = Extracao.ProcessedRecords;

                                if (Extracao.TotalRegistrosOrigem != null && Extracao.TotalRegistrosOrigem > Extracao.ProcessedRecords)
                                    qtTotal = (long)Extracao.TotalRegistrosOrigem;

                                // When _registrosCapa is set and differs from the total, the text
                                // also shows it as the main-table count: total 1000, capa 400 and
                                // 950 imported read Total 1000, Importados 950 ('400' na tabela
                                // principal), Falhas 50.
                                string logMsg;

                                // Caso possui mais registros NA CAPA que tipo de parametro em Qtd Total de registros
                                if (_registrosCapa == null || _registrosCapa == qtTotal)
                                    logMsg = string.Format(@"Total de registros: '{0}', Importados: '{1}', Falhas: '{2}' - Verifique as Observações.",
                                        qtTotal, Extracao.ImportedRecords, GetFalhaRecords(qtTotal, Extracao.ImportedRecords));
                                else
                                    logMsg = string.Format(@"Total de registros: '{0}', Importados: '{2}' ('{1}' na tabela principal), Falhas: '{3}' - Verifique as Observações.",
                                        qtTotal, _registrosCapa, Extracao.ImportedRecords, GetFalhaRecords(qtTotal, Extracao.ImportedRecords));

                                // A run with records is stored as status '3' unless the task is
                                // suspended or restartable.
                                if (GetTaskStatus() != SchedulerJob.ScheduleStatus.Suspended && GetTaskStatus() != SchedulerJob.ScheduleStatus.AvaibleRestartWhenSuspend)
                                    UpdateLogResumo(taskId, "3", logMsg, CurrentSchedulerJob.Scd_StartDate.ToString(), DateTime.Now.ToString());

                                AddLog("************* RESUMO DO PROCESSO *************");
                                AddLog(logMsg);
                                AddLog("**********************************************");
                            }
                            else
                            {
                                qtTotal = Extracao.ProcessedRecords;

                                if (Extracao.TotalRegistrosOrigem != null && Extracao.TotalRegistrosOrigem > Extracao.ProcessedRecords)
                                    qtTotal = (long)Extracao.TotalRegistrosOrigem;

                                string logMsg;

                                // Caso possui mais registros NA CAPA que tipo de parametro em Qtd Total de registros
                                if (_registrosCapa == null || _registrosCapa == qtTotal)
                                    logMsg = string.Format("Total de registros: '{0}', Importados: '{1}', Falhas: '{2}'.",
                                        qtTotal, Extracao.ImportedRecords, GetFalhaRecords(qtTotal, Extracao.ImportedRecords));
                                else
                                    logMsg = string.Format("Total de registros: '{0}' , Importados: '{2}' ('{1}' na tabela principal), Falhas: '{3}'.",
                                       qtTotal, _registrosCapa, Extracao.ImportedRecords, GetFalhaRecords(qtTotal, Extracao.ImportedRecords));

                                if (GetTaskStatus() != SchedulerJob.ScheduleStatus.Suspended && GetTaskStatus() != SchedulerJob.ScheduleStatus.AvaibleRestartWhenSuspend)
                                    UpdateLogResumo(taskId, "3", logMsg, CurrentSchedulerJob.Scd_StartDate.ToString(), DateTime.Now.ToString());

                                AddLog("************* RESUMO DO PROCESSO *************");
                                AddLog(logMsg);
                                AddLog("**********************************************");
                            }
                        }

                        #region .: Critica para criar Tarefa Interface :.
                        // The interface job is created only when ProcessaInterfaces is present, no
                        // warning or exception was found, and processed equals imported; otherwise
                        // the reasons are traced.
                        if (CurrentJobParams.FindParam("ProcessaInterfaces") != null)
                        {
                            // Validação para Criar tarefa ETL Interface que irá processar as Tabelas entregues pela Extração
                            if (!possuiWarning && !possuiExecao && Extracao.ProcessedRecords == Extracao.ImportedRecords)
                            {
                                Trace("Criando tarefa para Interface dos dados para as tabelas definitivas.", TraceMessageLevel.Alert);

                                JobParam jParam = null;
                                if (CurrentJobParams.FindParam("IdSisRemParam") != null)
                                    jParam = CurrentJobParams.FindParam("IdSisRemParam");

                                // Recuperar IdInterface
                                if (jParam != null)
                                {
                                    // IntId, created by BuscarParametrosExtracao only for mappings
                                    // tied to an interface, names the interface to run.
                                    string espId = jParam.Value.ToString();
                                    jParam = null;
                                    if (CurrentJobParams.FindParam("IdSisRemParam") != null)
                                        jParam = CurrentJobParams.FindParam("IntId");

                                    if (jParam != null)
                                    {
                                        // The messages returned by CriaTarefaInterface, success or
                                        // failure, are traced as alerts.
                                        List<string> result = CriaTarefaInterface(jParam.Value.ToString(), CurrentSchedulerJob.Scd_TaskId, CurrentBusinessServer.SessionID);
                                        foreach (string item in result)
                                            Trace(item, TraceMessageLevel.Alert);
                                    }
                                    else
                                        Trace("Não foi possível criar a tarefa de Interface, pois a Interface para esta Extração não foi localizada.", TraceMessageLevel.Alert);
                                }
                                else
                                    Trace("Não foi possível criar a tarefa de Interface, pois a Interface para esta Extração não foi localizada.", TraceMessageLevel.Alert);
                            }
                            else
                            {
                                Trace("ATENÇÃO... Tarefa para Interface não será Criada!", TraceMessageLevel.Alert);
                                string reason = @"Esta Tarefa foi finalizada:";
                                if (possuiWarning)
                                    reason += "- com advertecia";
                                if (possuiExecao)
                                    reason += "- com Exceção";
                                if (!Extracao.ProcessedRecords.Equals(Extracao.ImportedRecords))
                                    reason += "- com Quant. registos de Processados e Importados diferentes";
                                Trace(reason, TraceMessageLevel.Alert);
                            }
                        }
                        #endregion .: Critica para criar Tarefa Interface :.
                    }

                    // Suspensa, Atualiza o Log de Resumo Agrupamento
                    if (CurrentSchedulerJob.Scd_TaskStatus == SchedulerJob.ScheduleStatus.Suspended || CurrentSchedulerJob.Scd_TaskStatus == SchedulerJob.ScheduleStatus.AvaibleRestartWhenSuspend)
                    {
                        // A suspended task ends with '9' on both the panel and the group rows,
                        // replacing the summary above.
                        UpdateLogResumo(taskId, "9", "Tarefa Suspensa.", CurrentSchedulerJob.Scd_StartDate.ToString(), DateTime.Now.ToString());
                        UpdateLogResumoAgrup(taskId, "9", "Tarefa Suspensa.", Convert.ToDateTime(CurrentSchedulerJob.Scd_StartDate), DateTime.Now);
                    }

                    // Limpa memoria do processo 
                    if (Extracao.ConnectorCache != null)
                    {
                        // Connections of cached connectors, the extraction's data access and the
                        // shared connection are closed, and the caches are cleared.
                        foreach (IETLConnector conn in Extracao.ConnectorCache.Values)
                        {
                            conn.DataAccess.CloseConnection();
                        }
                    }

                    if (Extracao.ConnectorCache != null) Extracao.ConnectorCache.Clear();
                    if (Extracao.TablesKeys != null) Extracao.TablesKeys.Clear();
                    if (Extracao.DataAccess != null) Extracao.DataAccess.CloseConnection();
                    if (ServerDataAccess != null) ServerDataAccess.CloseConnection();

                    //Verifica se possui algum log?
                    AguardaMensagensDeLog();
                    // Errors queued during finalization, such as the suspension alert, are
                    // delivered first and then saved; a failure there is ignored and the list is
                    // emptied.
                    if (_schedulerErros.Count > 0)
                    {
                        AddLog(string.Format("Foram encontrados outros erros que serão gravados: '{0}'.", _schedulerErros.Count));
                        try
                        {
                            SaveSchedulerErroLog(execaoETLErrorLimit);
                        }
                        catch (Exception)
                        {

                        }
                        finally
                        {
                            _schedulerErros.Clear();
                        }
                    }
                }
                #endregion Preenche Campo Resumo e Realiza Limpeza da tabela Scheduler
            }
            catch (Exception e)
            {
                // Outer failures are logged and written to the event log; the method returns
                // normally.
                AddLog(string.Format("Erro ao finalizar o processo de extração: '{0}'.", e.Message));

                string exMessage = (e.InnerException == null) ? e.Message : string.Format("'{0}'.{1}InnerException.Message:'{2}'.", e.Message, Environment.NewLine, e.InnerException.Message);

                string msgBatch = (e.InnerException == null) ? String.Format("Erro ao finalizar o processo de extração.{2} - Detalhes: {0}{2}Trace: {1}", exMessage, e.StackTrace, Environment.NewLine) :
                    String.Format("Erro ao finalizar o processo de extração.{3} - Detalhes: {0}{3}Trace: '{1}' - InnerException.Trace: '{2}'", exMessage, e.StackTrace, e.InnerException.StackTrace, Environment.NewLine);

                ETLUtils.ETLWriteEventLogTask("PW.ETL", msgBatch, EventLogEntryType.Error, TaskId);
            }
            return;
        }

        /// <summary>
        /// Delegate for queuing InternalAddSchedulerErro through BeginInvoke; it carries the five
        /// fields the record keeps.
        /// </summary>
        private delegate void AddSchedulerErroDelegate(string origem, string possicao, string erro, string dadoOrigem, SchedulerErroStatusEnum status);
        #endregion .: Metodos porteados do Extrcão Old :.

        #region LimitErrorsLog
        /// <summary>
        /// Failures for the summary: total minus imported, floored at 0, so 1000 and 850 give 150
        /// while 800 and 900 give 0. The boxed result is only formatted into text.
        /// </summary>
        private object GetFalhaRecords(long totalRecords, long importedRecord)
        {
            long registrosFalha = totalRecords - importedRecord;

            if (registrosFalha > 0)
                return registrosFalha;
            else
                return 0;
        }
        #endregion
    }
}
