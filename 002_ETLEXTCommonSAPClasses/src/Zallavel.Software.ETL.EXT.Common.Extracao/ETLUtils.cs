/*
 * Shared ETL helpers for writing to the Windows event log, formatting durations, clearing the
 * MySQL and SQL Server connection pools, and locating a temp folder. The log writers form a chain:
 * ETLWriteEventLogTaskTela calls ETLWriteEventLogTask, which adds the task prefix and calls
 * ETLWriteEventLog. ETLWriteEventLogTaskTela also copies the message into the task's process-panel
 * rows in the framework database. Failures from the event log are swallowed, and a failed panel
 * write is only logged. ClearPoolParam is a mutable static shared by every caller of
 * ClearPoolTask.
 */
using System;
using System.Diagnostics;
using System.IO;

namespace Zallavel.Software.ETL.EXT.Common.Extracao
{
    /// <summary>
    /// Utilitários comuns do ETL: log de eventos e pastas temporárias.
    /// </summary>
    public static class ETLUtils
    {
        /// <summary>
        /// Longer messages are cut to this many characters to stay below the event log's per-entry
        /// size limit.
        /// </summary>
        private const int TamanhoMaximoEventLog = 31000;

        #region Log de Eventos

        public static void ETLWriteEventLog(string source, string message, EventLogEntryType type)
        {
            try
            {
                // A null message skips truncation and is passed through unchanged.
                if (message != null && message.Length > TamanhoMaximoEventLog)
                    message = message.Substring(0, TamanhoMaximoEventLog);
                // Creating a source usually needs administrative rights; if it fails, the catch
                // below drops the entry.
                if (!EventLog.SourceExists(source))
                    EventLog.CreateEventSource(source, "Application");
                EventLog.WriteEntry(source, message, type);
            }
            catch (Exception)
            {
                // O log de eventos nunca interrompe a extração
            }
        }

        public static void ETLWriteEventLogTask(string source, string message, EventLogEntryType type, string taskId)
        {
            // For example, taskId "T1" and message "ok" become "Tarefa 'T1': ok"; a null or empty
            // taskId leaves the message as it is.
            if (!string.IsNullOrEmpty(taskId))
                message = string.Format("Tarefa '{0}': {1}", taskId, message);
            ETLWriteEventLog(source, message, type);
        }

        /// <summary>
        /// Mensagem para a tela da tarefa: log de eventos e resumo do painel de processos (EPP_LOG_RESUMO).
        /// </summary>
        public static void ETLWriteEventLogTaskTela(string source, string message, EventLogEntryType type, string taskId, Zallavel.Software.Framework.Server.BaseClasses.ConnectionInfo frameworkConnection)
        {
            ETLWriteEventLogTask(source, message, type, taskId);
            // Each call opens its own database connection, separate from the caller's.
            Zallavel.Software.Framework.Server.BaseClasses.ServerDataAccess sda = new Zallavel.Software.Framework.Server.BaseClasses.ServerDataAccess();
            try
            {
                Zallavel.Software.Framework.Server.BaseClasses.DataUtils.OpenDatabaseConnection(frameworkConnection, sda);
                Zallavel.Software.Framework.BaseClasses.ParameterList p = new Zallavel.Software.Framework.BaseClasses.ParameterList();
                p.AddParameter("TASK_ID", Zallavel.Software.Framework.BaseClasses.Operator.Equal, taskId);
                // Every panel row with this TASK_ID is updated; if no row matches, nothing is
                // written.
                System.Data.DataTable painel = sda.Select("ETL_PAINEL_PROCESSO", "SELECT * FROM ETL_PAINEL_PROCESSO", p);
                foreach (System.Data.DataRow row in painel.Rows)
                    row["EPP_LOG_RESUMO"] = message != null && message.Length > 99 ? message.Substring(0, 99) : message;
                sda.BatchUpdate(painel);
            }
            catch (Exception ex)
            {
                // The database error is written only to the event log as a warning and is not
                // rethrown.
                ETLWriteEventLogTask(source, "Falha ao gravar a mensagem na tela da tarefa: " + ex.Message, EventLogEntryType.Warning, taskId);
            }
            finally
            {
                // Runs even when opening the connection failed.
                sda.CloseConnection();
            }
        }

        /// <summary>
        /// Prepara as fontes "PW.ETL" e "PW.Interface" do log de eventos.
        /// </summary>
        public static void PreparaEventLogWindows()
        {
            // Creating both sources up front lets later writes skip the creation step.
            foreach (string source in new[] { "PW.ETL", "PW.Interface" })
            {
                try
                {
                    if (!EventLog.SourceExists(source))
                        EventLog.CreateEventSource(source, "Application");
                }
                catch (Exception)
                {
                    // O log de eventos nunca interrompe a extração
                }
            }
        }

        #endregion

        /// <summary>
        /// Duração por extenso: "1 hora(s), 2 minuto(s) e 3 segundo(s)".
        /// </summary>
        public static string GetTimeSpanDescription(TimeSpan ts)
        {
            // Casting TotalHours to int truncates it and folds days into hours: 1 day 2 h 5 min
            // gives "26 hora(s), 5 minuto(s) e 0 segundo(s)".
            return string.Format("{0} hora(s), {1} minuto(s) e {2} segundo(s)", (int)ts.TotalHours, ts.Minutes, ts.Seconds);
        }

        #region Pool de Conexões

        /// <summary>
        /// Se o pool de conexões deve ser limpo quando uma conexão falha (ClearPoolTask).
        /// </summary>
        public static bool ClearPoolParam = true;

        /// <summary>
        /// Does nothing when ClearPoolParam is false; otherwise it empties every pool of both
        /// providers in the process, not just the one that failed.
        /// </summary>
        public static void ClearPoolTask(string taskId)
        {
            if (!ClearPoolParam)
                return;
            ETLWriteEventLogTask("PW.ETL", "Limpando o pool de conexões.", EventLogEntryType.Information, taskId);
            MySqlConnector.MySqlConnection.ClearAllPools();
            System.Data.SqlClient.SqlConnection.ClearAllPools();
        }

        #endregion

        #region Arquivos Temporários

        public static string GetTempPath()
        {
            // Creates the "PW.ETL" folder under the user's temp folder if it is missing, so
            // callers can write into it immediately.
            string path = Path.Combine(Path.GetTempPath(), "PW.ETL");
            if (!Directory.Exists(path))
                Directory.CreateDirectory(path);
            return path;
        }

        public static string GetTempFileName(string fileName)
        {
            // Names are not made unique, so the same fileName always maps to the same path.
            return Path.Combine(GetTempPath(), fileName);
        }

        #endregion
    }
}
