/*
 * Carries one scheduler task with its status, dates, retry settings and owner, plus the enums
 * whose numeric codes are stored with it. It also holds a fixed enabled/visible state for a
 * task-screen control, and the trace message levels.
 */
using System;
using System.Collections.Generic;

namespace Zallavel.Software.Framework.BaseClasses
{
    /// <summary>
    /// Tarefa do agendador (PWF_SCHEDULER).
    /// </summary>
    [Serializable]
    public class SchedulerJob
    {
        /// <summary>Situação da tarefa; o número é o código gravado em SCD_TASKSTATUS e EPP_STATUS.</summary>
        public enum ScheduleStatus
        {
            /// <summary>
            /// These numbers are persisted, so renumbering or inserting a member changes how stored
            /// rows are read.
            /// </summary>
            CreatedAndSubmited = 0,
            WaitingForExecution = 1,
            InExecution = 2,
            SuccessfullyExecuted = 3,
            FinishedWithError = 4,
            DeletedTask = 5,
            Suspended = 6,
            WaitingSuspended = 7,
            AvaibleRestartWhenSuspend = 8,
            FinalizeTaskWithPartialExecution = 9,
            WaitingProcessing = 10
        }

        public enum ScheduleType
        {
            SingleTime = 0,
            Daily = 1
        }

        public enum Schedule
        {
            Today = 0,
            Recurrent = 1
        }

        /// <summary>
        /// A new job has no start or end date (DBNull), and its request, schedule date and schedule
        /// time are set to now. Each DateTime.Now is read separately, so these values can differ by
        /// a few ticks.
        /// </summary>
        public SchedulerJob()
        {
            Scd_StartDate = DBNull.Value;
            Scd_EndDate = DBNull.Value;
            Scd_RequestDate = DateTime.Now;
            Scd_ScheduleDate = DateTime.Now;
            Scd_ScheduleTime = DateTime.Now;
        }

        public string Scd_Id { get; set; }
        public string Scd_TaskId { get; set; }
        public string Scd_TaskName { get; set; }
        public string Scd_TaskDesc { get; set; }
        public string Scd_TaskOwner { get; set; }
        public ScheduleStatus Scd_TaskStatus { get; set; }
        /// <summary>
        /// These are typed as object so they can hold either DBNull or a DateTime; test for DBNull
        /// before casting.
        /// </summary>
        public object Scd_StartDate { get; set; }
        public object Scd_EndDate { get; set; }
        public object Scd_RequestDate { get; set; }
        public DateTime Scd_ScheduleDate { get; set; }
        public DateTime Scd_ScheduleTime { get; set; }
        public ScheduleType Scd_ScheduleType { get; set; }
        public Schedule Scd_Schedule { get; set; }
        public object Scd_UserInfo { get; set; }
        public string Scd_BusinessObject { get; set; }
        public string Scd_SystemName { get; set; }
        /// <summary>
        /// Unless assigned, both retry values stay 0.
        /// </summary>
        public int Scd_ScheduleRetryCount { get; set; }
        public int Scd_ScheduleRetryInterval { get; set; }
        public string Tra_Id { get; set; }
        public string Usr_Id { get; set; }
        public string JobInterface { get; set; }
        public bool SaveDefaultLogInfo { get; set; }
        public bool ContinueOnServerRestart { get; set; }
    }

    /// <summary>
    /// Estado de um controle da tela de tarefas (habilitado, visível).
    /// </summary>
    [Serializable]
    public class ControlStateJob
    {
        /// <summary>
        /// All three values are set only here, since the private setters allow no change from
        /// outside the class.
        /// </summary>
        public ControlStateJob(string controlName, bool enabled, bool visible)
        {
            ControlName = controlName;
            Enabled = enabled;
            Visible = visible;
        }

        public string ControlName { get; private set; }
        public bool Enabled { get; private set; }
        public bool Visible { get; private set; }
    }

    /// <summary>
    /// Nível de uma mensagem do trace da tarefa.
    /// </summary>
    public enum TraceMessageLevel
    {
        /// <summary>
        /// Explicit values keep any stored or compared level stable.
        /// </summary>
        Information = 0,
        Alert = 1
    }
}
