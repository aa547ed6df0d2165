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
        private const int TamanhoMaximoEventLog = 31000;

        #region Log de Eventos

        public static void ETLWriteEventLog(string source, string message, EventLogEntryType type)
        {
            try
            {
                if (message != null && message.Length > TamanhoMaximoEventLog)
                    message = message.Substring(0, TamanhoMaximoEventLog);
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
            if (!string.IsNullOrEmpty(taskId))
                message = string.Format("Tarefa '{0}': {1}", taskId, message);
            ETLWriteEventLog(source, message, type);
        }

        #endregion

        #region Pool de Conexões

        /// <summary>
        /// Se o pool de conexões deve ser limpo quando uma conexão falha (ClearPoolTask).
        /// </summary>
        public static bool ClearPoolParam = true;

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
            string path = Path.Combine(Path.GetTempPath(), "PW.ETL");
            if (!Directory.Exists(path))
                Directory.CreateDirectory(path);
            return path;
        }

        public static string GetTempFileName(string fileName)
        {
            return Path.Combine(GetTempPath(), fileName);
        }

        #endregion
    }
}
