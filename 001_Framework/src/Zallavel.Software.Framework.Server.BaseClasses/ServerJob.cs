/*
 * Base class for scheduler tasks. The constructor copies the scheduler record, takes a snapshot of
 * its status as PreviousTaskStatus, configures a separate framework ServerDataAccess without
 * opening it, and loads the task's parameters from Scheduler.Current. Callers run InitEnvironment
 * before Execute, which goes straight to the overridable DoInternalExecute. During the run,
 * subclasses read the live status with GetTaskStatus, persist parameters with SaveJobParams and
 * write messages with Trace into a locked buffer that the framework reads back through TraceText.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Text;
using Zallavel.Software.Framework.BaseClasses;
using Zallavel.Software.Framework.BaseInterfaces;

namespace Zallavel.Software.Framework.Server.BaseClasses
{
    /// <summary>
    /// Tarefa executada pelo agendador: criada pelo nome do tipo (Scd_SystemName) com (BusinessServer,
    /// ApplicationParams, SchedulerJob), preparada por InitEnvironment e executada por DoInternalExecute.
    /// </summary>
    public abstract class ServerJob
    {
        private readonly BusinessServer _businessServer;
        private readonly ApplicationParams _applicationParams;
        private readonly SchedulerJob _schedulerJob;
        private readonly ServerDataAccess _serverDataAccess = new ServerDataAccess();
        /// <summary>
        /// The buffer is also the lock object for both appends and reads.
        /// </summary>
        private readonly StringBuilder _trace = new StringBuilder();
        private JobParams _jobParams;

        /// <summary>
        /// jobObject is dereferenced right away, so it must not be null.
        /// </summary>
        protected ServerJob(BusinessServer currServer, ApplicationParams logInfo, SchedulerJob jobObject)
        {
            _businessServer = currServer;
            _applicationParams = logInfo;
            _schedulerJob = jobObject;
            PreviousTaskStatus = jobObject.Scd_TaskStatus;
            // Only DatabaseType and ConnectionString are set here; nothing in this class opens the
            // connection.
            ConnectionInfo info = DataUtils.LoadDatabaseConfiguration(EnvironmentInformation.FrameworkConnection);
            _serverDataAccess.DatabaseType = info.DatabaseType;
            _serverDataAccess.ConnectionString = DataUtils.GetConnectionString(info);
            // May be null; InitEnvironment replaces a null value with empty JobParams.
            _jobParams = Scheduler.Current.LoadJobParams(jobObject.Scd_TaskId);
        }

        #region Propriedades
        protected SchedulerJob CurrentSchedulerJob { get { return _schedulerJob; } }

        protected JobParams CurrentJobParams { get { return _jobParams; } }

        protected ServerDataAccess ServerDataAccess { get { return _serverDataAccess; } }

        protected Scheduler Scheduler { get { return Scheduler.Current; } }

        protected BusinessServer CurrentBusinessServer { get { return _businessServer; } }

        protected ApplicationParams ApplicationParams { get { return _applicationParams; } }

        /// <summary>
        /// Each read creates a new local FrameworkServer instead of reaching a remote service.
        /// </summary>
        protected IFrameworkServer FrameworkServer { get { return new FrameworkServer(); } }

        /// <summary>
        /// Each read queries the scheduler again through GetTaskStatus.
        /// </summary>
        protected SchedulerJob.ScheduleStatus CurrentTaskStatus { get { return GetTaskStatus(); } }

        protected SchedulerJob.ScheduleStatus PreviousTaskStatus { get; private set; }

        internal string TraceText { get { lock (_trace) return _trace.ToString(); } }
        #endregion

        #region Execução
        public virtual void InitEnvironment()
        {
            // Overrides that skip the base call must handle a null CurrentJobParams themselves.
            if (_jobParams == null)
                _jobParams = new JobParams();
        }

        protected virtual void DoInternalExecute()
        {
            // Scd_TaskName is used only when Scd_TaskDesc is null; an empty description is logged
            // as is.
            Trace(string.Format("Tarefa '{0}' iniciada em {1}.", _schedulerJob.Scd_TaskDesc ?? _schedulerJob.Scd_TaskName, DateTime.Now));
        }

        /// <summary>
        /// Remove o log do agendador das execuções anteriores da tarefa (não remove a tarefa nem seus parâmetros).
        /// </summary>
        protected virtual void DoInternalRemove()
        {
            Scheduler.Current.UpdateTask(_schedulerJob.Scd_TaskId, "SCD_LOG", DBNull.Value);
        }

        /// <summary>
        /// InitEnvironment is not called here, so callers have to run it first.
        /// </summary>
        internal void Execute()
        {
            DoInternalExecute();
        }
        #endregion

        #region Situação e Parâmetros
        /// <summary>
        /// Situação atual da tarefa no agendador (o usuário pode suspendê-la ou finalizá-la durante a execução).
        /// </summary>
        protected SchedulerJob.ScheduleStatus GetTaskStatus()
        {
            // If the task is no longer found, the last known status is kept and returned.
            SchedulerJob atual = Scheduler.Current.GetTaskById(_schedulerJob.Scd_TaskId);
            if (atual != null)
                _schedulerJob.Scd_TaskStatus = atual.Scd_TaskStatus;
            return _schedulerJob.Scd_TaskStatus;
        }

        protected void SaveJobParams()
        {
            Scheduler.Current.SaveJobParams(_schedulerJob.Scd_TaskId, _jobParams);
        }
        #endregion

        #region Trace
        protected void Trace(string message)
        {
            Trace(message, TraceMessageLevel.Information);
        }

        protected void Trace(string message, TraceMessageLevel level)
        {
            // Each line starts with day/month/year and time to the second; Alert messages also get
            // an "[ALERTA] " prefix.
            lock (_trace)
                _trace.AppendLine(string.Format("{0:dd/MM/yyyy HH:mm:ss} {1}{2}", DateTime.Now, level == TraceMessageLevel.Alert ? "[ALERTA] " : "", message));
        }
        #endregion
    }
}
