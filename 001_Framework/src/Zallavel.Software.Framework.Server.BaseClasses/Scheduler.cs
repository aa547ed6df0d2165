/*
 * Stores scheduled tasks in the framework tables and runs them when due. CreateBasicJob writes a
 * PWF_SCHEDULER row, its PWF_SCHEDULER_JOB link row and the serialized parameters. A timer calls
 * RunDueTasks, which selects due rows and starts one background thread per task not already in
 * _running. Run marks the task as in execution, creates the ServerJob subclass named by
 * Scd_SystemName with a new BusinessServer session, executes it, and writes the final status,
 * error text, end time and trace. Every method that touches the database opens its own framework
 * connection through DataUtils.OpenFrameworkDatabase and closes it in a finally block.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Threading;
using Zallavel.Software.Framework.BaseClasses;

namespace Zallavel.Software.Framework.Server.BaseClasses
{
    /// <summary>
    /// Agendador do servidor: as tarefas de PWF_SCHEDULER (parâmetros em PWF_SCHEDULER_JOB e
    /// PWF_SCHEDULER_JOB_PARAM) cuja hora chegou são criadas pelo tipo Scd_SystemName e executadas; a situação e o
    /// trace ficam na tabela.
    /// </summary>
    public class Scheduler
    {
        private static readonly Scheduler _current = new Scheduler();
        private readonly Dictionary<string, Dictionary<string, object>> _jobValues = new Dictionary<string, Dictionary<string, object>>();
        /// <summary>
        /// Ids of tasks whose thread is still active. It keeps overlapping timer ticks from
        /// starting the same task twice in this process. Access goes through lock on the set
        /// itself.
        /// </summary>
        private readonly HashSet<string> _running = new HashSet<string>();
        private Timer _timer;

        public static Scheduler Current { get { return _current; } }


        private static ParameterList Filter(string column, object value)
        {
            ParameterList p = new ParameterList();
            p.AddParameter(column, Operator.Equal, value);
            return p;
        }

        /// <summary>
        /// Turns the errors that ServerDataAccess records instead of throwing into exceptions: its
        /// DataBaseException is rethrown as is, and the first row of a save error table becomes a
        /// FrameworkDataBaseException.
        /// </summary>
        private static void Check(ServerDataAccess sda, DataTable errors)
        {
            if (sda.DataBaseException != null)
                throw sda.DataBaseException;
            if (errors != null && errors.Rows.Count > 0)
                throw new FrameworkDataBaseException((string)errors.Rows[0]["Message"], null);
        }

        #region Tarefas
        /// <summary>
        /// Grava uma nova tarefa com seus parâmetros, pronta para o agendador executá-la na data agendada.
        /// </summary>
        public string CreateBasicJob(SchedulerJob job, JobParams parameters, bool startNow, string sessionId)
        {
            // A task id supplied by the caller is kept, but the row id is always new. "WHERE 1=0"
            // only loads the column layout, so the new row gets matching columns.
            if (string.IsNullOrEmpty(job.Scd_TaskId))
                job.Scd_TaskId = Utils.NewGuid();
            job.Scd_Id = Utils.NewGuid();
            job.Scd_TaskStatus = SchedulerJob.ScheduleStatus.CreatedAndSubmited;
            ServerDataAccess sda = DataUtils.OpenFrameworkDatabase();
            try
            {
                DataTable t = sda.Select("PWF_SCHEDULER", "SELECT * FROM PWF_SCHEDULER WHERE 1=0");
                Check(sda, null);
                DataRow r = t.NewRow();
                r["SCD_ID"] = job.Scd_Id;
                r["SCD_TASKID"] = job.Scd_TaskId;
                r["SCD_TASKNAME"] = job.Scd_TaskName;
                r["SCD_TASKDESC"] = job.Scd_TaskDesc;
                r["SCD_TASKSTATUS"] = ((int)job.Scd_TaskStatus).ToString();
                r["SCD_TASKOWNER"] = job.Scd_TaskOwner;
                r["SCD_SYSTEMNAME"] = job.Scd_SystemName;
                r["SCD_BUSINESSOBJECT"] = job.Scd_BusinessObject;
                r["USR_ID"] = job.Usr_Id;
                r["TRA_ID"] = job.Tra_Id;
                r["SCD_REQUESTDATE"] = DateTime.Now;
                // Precedence makes this startNow || (Today && due). Both cases mean now. Otherwise
                // the day of Scd_ScheduleDate is combined with the time of day of
                // Scd_ScheduleTime, so a date at 00:00 plus a time of 14:30 gives that day at
                // 14:30.
                r["SCD_SCHEDULEDATE"] = startNow || job.Scd_Schedule == SchedulerJob.Schedule.Today && job.Scd_ScheduleDate <= DateTime.Now
                    ? DateTime.Now : job.Scd_ScheduleDate.Date.Add(job.Scd_ScheduleTime.TimeOfDay);
                r["PWFCCID"] = Utils.NewGuid();
                t.Rows.Add(r);
                Check(sda, sda.BatchInsert(t));

                DataTable j = sda.Select("PWF_SCHEDULER_JOB", "SELECT * FROM PWF_SCHEDULER_JOB WHERE 1=0");
                // Values are positional and follow the column order the select returned.
                j.Rows.Add(Utils.NewGuid(), job.Scd_TaskId, Utils.NewGuid());
                Check(sda, sda.BatchInsert(j));
            }
            finally
            {
                sda.CloseConnection();
            }
            // Runs on its own connection after the one above is closed. It needs the
            // PWF_SCHEDULER_JOB row just inserted, and it clears any existing parameters before
            // inserting. A null list saves no parameters.
            SaveJobParams(job.Scd_TaskId, parameters ?? new JobParams());
            return job.Scd_TaskId;
        }

        public SchedulerJob GetTaskById(string taskId)
        {
            ServerDataAccess sda = DataUtils.OpenFrameworkDatabase();
            try
            {
                DataTable t = sda.Select("PWF_SCHEDULER", "SELECT * FROM PWF_SCHEDULER", Filter("SCD_TASKID", taskId));
                Check(sda, null);
                return t.Rows.Count == 0 ? null : ToJob(t.Rows[0]);
            }
            finally
            {
                sda.CloseConnection();
            }
        }

        /// <summary>
        /// Text columns use "as string", so DBNull becomes null. Request, start and end times stay
        /// as raw objects, DBNull when unset. The schedule value goes into both ScheduleDate and
        /// ScheduleTime, so combining them as CreateBasicJob does gives back the same moment. A
        /// DBNull status makes Convert.ToInt32 throw.
        /// </summary>
        private static SchedulerJob ToJob(DataRow r)
        {
            SchedulerJob job = new SchedulerJob();
            job.Scd_Id = r["SCD_ID"] as string;
            job.Scd_TaskId = r["SCD_TASKID"] as string;
            job.Scd_TaskName = r["SCD_TASKNAME"] as string;
            job.Scd_TaskDesc = r["SCD_TASKDESC"] as string;
            job.Scd_TaskStatus = (SchedulerJob.ScheduleStatus)Convert.ToInt32(r["SCD_TASKSTATUS"]);
            job.Scd_TaskOwner = r["SCD_TASKOWNER"] as string;
            job.Scd_SystemName = r["SCD_SYSTEMNAME"] as string;
            job.Scd_BusinessObject = r["SCD_BUSINESSOBJECT"] as string;
            job.Usr_Id = r["USR_ID"] as string;
            job.Tra_Id = r["TRA_ID"] as string;
            job.Scd_RequestDate = r["SCD_REQUESTDATE"];
            job.Scd_StartDate = r["SCD_STARTDATE"];
            job.Scd_EndDate = r["SCD_ENDDATE"];
            if (!r.IsNull("SCD_SCHEDULEDATE"))
                job.Scd_ScheduleDate = job.Scd_ScheduleTime = (DateTime)r["SCD_SCHEDULEDATE"];
            return job;
        }

        /// <summary>
        /// Altera colunas da tarefa em PWF_SCHEDULER (pares coluna, valor).
        /// </summary>
        public void UpdateTask(string taskId, params object[] columnsValues)
        {
            // columnsValues alternates column name and value, for example ("SCD_TASKSTATUS", "2",
            // "SCD_STARTDATE", now); an odd count throws IndexOutOfRangeException. Each matching
            // row also gets a new PWFCCID, and no match updates nothing without error. The
            // _running lock serializes these writes; RunDueTasks and Run hold that lock only
            // briefly and never call this while holding it.
            ServerDataAccess sda = DataUtils.OpenFrameworkDatabase();
            lock (_running)
            try
            {
                DataTable t = sda.Select("PWF_SCHEDULER", "SELECT * FROM PWF_SCHEDULER", Filter("SCD_TASKID", taskId));
                Check(sda, null);
                foreach (DataRow r in t.Rows)
                {
                    for (int i = 0; i < columnsValues.Length; i += 2)
                        r[(string)columnsValues[i]] = columnsValues[i + 1];
                    r["PWFCCID"] = Utils.NewGuid();
                }
                Check(sda, sda.BatchUpdate(t));
            }
            finally
            {
                sda.CloseConnection();
            }
        }

        /// <summary>
        /// Valor da tarefa mostrado na tela de tarefas ("InformationStatus", "Color", "ControlStateJobList").
        /// </summary>
        public void SetJobValue(string valueName, string taskId, object value)
        {
            // Values are kept in memory per task. The lock is released before the database write,
            // so a slow update does not block other tasks' values. Only InformationStatus is also
            // stored, as text in SCD_INFORMATION, with null written as DBNull.
            lock (_jobValues)
            {
                if (!_jobValues.ContainsKey(taskId))
                    _jobValues[taskId] = new Dictionary<string, object>();
                _jobValues[taskId][valueName] = value;
            }
            if (valueName == "InformationStatus")
                UpdateTask(taskId, "SCD_INFORMATION", value == null ? (object)DBNull.Value : value.ToString());
        }
        #endregion

        #region Parâmetros
        public JobParams LoadJobParams(string taskId)
        {
            JobParams parameters = new JobParams();
            ServerDataAccess sda = DataUtils.OpenFrameworkDatabase();
            try
            {
                // The filter is placed before ORDER BY, giving "... ON J.SCJ_ID = JP.SCJ_ID WHERE
                // J.SCD_TASKID = @p0 ORDER BY JP.SJP_INDEX". Values are binary-deserialized, and a
                // null parameter type reads as 0.
                DataTable t = sda.Select("PWF_SCHEDULER_JOB_PARAM",
                    "SELECT JP.* FROM PWF_SCHEDULER_JOB_PARAM JP INNER JOIN PWF_SCHEDULER_JOB J ON J.SCJ_ID = JP.SCJ_ID ORDER BY JP.SJP_INDEX",
                    Filter("J.SCD_TASKID", taskId));
                Check(sda, null);
                foreach (DataRow r in t.Rows)
                    parameters.Add(new JobParam
                    {
                        Index = Convert.ToInt32(r["SJP_INDEX"]),
                        Name = (string)r["SJP_PARAMNAME"],
                        PromptText = r["SJP_PARAMPROMPT"] as string,
                        Value = r.IsNull("SJP_PARAMVALUE") ? null : Utils.DeSerializeObject((byte[])r["SJP_PARAMVALUE"]),
                        ParameterType = r.IsNull("SJP_PARAMTYPE") ? 0 : Convert.ToInt32(r["SJP_PARAMTYPE"])
                    });
            }
            finally
            {
                sda.CloseConnection();
            }
            return parameters;
        }

        public void SaveJobParams(string taskId, JobParams parameters)
        {
            ServerDataAccess sda = DataUtils.OpenFrameworkDatabase();
            try
            {
                // Replaces all parameters of the task: the link id is looked up, old rows are
                // deleted, and the list is inserted again. SJP_INDEX is renumbered from 0 in
                // enumeration order, not taken from each parameter's Index. A task without a link
                // row throws.
                object scjId = sda.ExecuteScalar("SELECT SCJ_ID FROM PWF_SCHEDULER_JOB", Filter("SCD_TASKID", taskId));
                Check(sda, null);
                if (scjId == null)
                    throw new FrameworkDataBaseException(string.Format("Tarefa '{0}' sem registro em PWF_SCHEDULER_JOB.", taskId), null);
                sda.Execute("DELETE FROM PWF_SCHEDULER_JOB_PARAM", Filter("SCJ_ID", scjId));
                Check(sda, null);
                DataTable t = sda.Select("PWF_SCHEDULER_JOB_PARAM", "SELECT * FROM PWF_SCHEDULER_JOB_PARAM WHERE 1=0");
                int index = 0;
                foreach (JobParam p in parameters)
                {
                    DataRow r = t.NewRow();
                    r["SJP_ID"] = Utils.NewGuid();
                    r["SCJ_ID"] = scjId;
                    r["SJP_INDEX"] = index++;
                    r["SJP_PARAMPROMPT"] = p.PromptText;
                    r["SJP_PARAMNAME"] = p.Name;
                    r["SJP_PARAMVALUE"] = p.Value == null ? (object)DBNull.Value : Utils.SerializeObject(p.Value);
                    r["SJP_PARAMTYPE"] = p.ParameterType;
                    r["PWFCCID"] = Utils.NewGuid();
                    t.Rows.Add(r);
                }
                Check(sda, sda.BatchInsert(t));
            }
            finally
            {
                sda.CloseConnection();
            }
        }
        #endregion

        #region Execução
        /// <summary>
        /// Começa a verificar as tarefas a cada intervalo.
        /// </summary>
        public void Start(TimeSpan interval)
        {
            // The first check runs at once (due time zero), then every interval on thread-pool
            // threads. A tick can start while the previous one is still running; _running prevents
            // duplicate runs of a task.
            _timer = new Timer(_ => RunDueTasks(), null, TimeSpan.Zero, interval);
        }

        public void Stop()
        {
            if (_timer != null)
                _timer.Dispose();
            _timer = null;
        }

        /// <summary>
        /// Executa, cada uma numa thread, as tarefas criadas ou aguardando cuja data agendada chegou.
        /// </summary>
        public void RunDueTasks()
        {
            // Due tasks are read first and the connection is closed before any thread starts. A
            // failed query returns null and simply means no tasks on this tick. The filter becomes
            // "SCD_TASKSTATUS IN (@p0, @p1, @p2) AND SCD_SCHEDULEDATE <= @p3", with the statuses
            // compared as stored text.
            List<SchedulerJob> jobs = new List<SchedulerJob>();
            ServerDataAccess sda = DataUtils.OpenFrameworkDatabase();
            try
            {
                ParameterList p = new ParameterList();
                p.AddParameter("SCD_TASKSTATUS", Operator.In, new[] { "0", "1", "7" });
                p.AddParameter("SCD_SCHEDULEDATE", Operator.LowerThanEqual, DateTime.Now);
                DataTable t = sda.Select("PWF_SCHEDULER", "SELECT * FROM PWF_SCHEDULER", p);
                if (t != null)
                    foreach (DataRow r in t.Rows)
                        jobs.Add(ToJob(r));
            }
            finally
            {
                sda.CloseConnection();
            }
            foreach (SchedulerJob job in jobs)
            {
                // HashSet.Add returns false for a task that is still running, which is then
                // skipped until its thread removes it.
                lock (_running)
                    if (!_running.Add(job.Scd_TaskId))
                        continue;
                new Thread(() => Run(job)) { IsBackground = true, Name = "Tarefa " + job.Scd_TaskId }.Start();
            }
        }

        private void Run(SchedulerJob job)
        {
            ServerJob serverJob = null;
            try
            {
                // The task is marked in execution with its start time before the job type is
                // resolved, so a failed lookup or constructor still ends through the error path
                // below.
                job.Scd_StartDate = DateTime.Now;
                UpdateTask(job.Scd_TaskId, "SCD_TASKSTATUS", ((int)SchedulerJob.ScheduleStatus.InExecution).ToString(), "SCD_STARTDATE", job.Scd_StartDate);

                Type type = FindType(job.Scd_SystemName);
                if (type == null)
                    throw new TypeLoadException(string.Format("Tipo da tarefa '{0}' não encontrado.", job.Scd_SystemName));
                BusinessServer server = new BusinessServer();
                server.InitSession(BusinessServer.CreateSession(job.Usr_Id, job.Scd_TaskOwner));
                // The job type needs a constructor taking the server, its application parameters
                // and the task. An exception thrown inside it arrives wrapped in
                // TargetInvocationException, which the catch block unwraps.
                serverJob = (ServerJob)System.Activator.CreateInstance(type, new object[] { server, server.ApplicationParams, job });
                job.Scd_TaskStatus = SchedulerJob.ScheduleStatus.InExecution;
                serverJob.InitEnvironment();
                serverJob.Execute();

                // Success is written only if the stored status is still in execution, so a status
                // the job set for itself during Execute is kept.
                SchedulerJob atual = GetTaskById(job.Scd_TaskId);
                if (atual != null && atual.Scd_TaskStatus == SchedulerJob.ScheduleStatus.InExecution)
                    UpdateTask(job.Scd_TaskId, "SCD_TASKSTATUS", ((int)SchedulerJob.ScheduleStatus.SuccessfullyExecuted).ToString());
            }
            catch (Exception ex)
            {
                Exception erro = ex is System.Reflection.TargetInvocationException && ex.InnerException != null ? ex.InnerException : ex;
                // The message is cut to 255 characters, so a 300-character message is stored as
                // its first 255.
                UpdateTask(job.Scd_TaskId, "SCD_TASKSTATUS", ((int)SchedulerJob.ScheduleStatus.FinishedWithError).ToString(),
                    "SCD_INFORMATION", erro.Message.Length > 255 ? erro.Message.Substring(0, 255) : erro.Message);
            }
            finally
            {
                try
                {
                    if (serverJob != null)
                        UpdateTask(job.Scd_TaskId, "SCD_ENDDATE", DateTime.Now, "SCD_LOG", serverJob.TraceText);
                    else
                        UpdateTask(job.Scd_TaskId, "SCD_ENDDATE", DateTime.Now);
                }
                catch (Exception ex)
                {
                    // A failure to write the end time is only traced. Removing the id from
                    // _running still runs, so the set does not keep a finished task.
                    TraceServer.Trace(null, Utils.TraceLevels.Error, "Scheduler", string.Format("Falha ao gravar o fim da tarefa '{0}'.", job.Scd_TaskId), ex.Message);
                }
                lock (_running)
                    _running.Remove(job.Scd_TaskId);
            }
        }

        /// <summary>
        /// Searches the assemblies already loaded in this AppDomain, in the order returned. The
        /// first type with that full name that derives from ServerJob wins.
        /// </summary>
        private static Type FindType(string typeName)
        {
            foreach (System.Reflection.Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                Type type = assembly.GetType(typeName ?? string.Empty, false);
                if (type != null && typeof(ServerJob).IsAssignableFrom(type))
                    return type;
            }
            return null;
        }
        #endregion
    }
}
