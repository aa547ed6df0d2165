/*
 * Holds named scheduler job parameters, grouped as one JobParams per connection inside
 * JobParamList, with lookup by name ignoring case.
 */
using System;
using System.Collections.Generic;

namespace Zallavel.Software.Framework.BaseClasses
{
    /// <summary>
    /// Parâmetro de uma tarefa do agendador (PWF_SCHEDULER_JOB_PARAM).
    /// </summary>
    [Serializable]
    public class JobParam
    {
        public int Index { get; set; }
        public string Name { get; set; }
        public string PromptText { get; set; }
        public object Value { get; set; }
        public int ParameterType { get; set; }

        public override string ToString()
        {
            // A null Value prints as empty, for example "Mode = ".
            return string.Format("{0} = {1}", Name, Value);
        }
    }

    /// <summary>
    /// Parâmetros de uma tarefa.
    /// </summary>
    [Serializable]
    public class JobParams : List<JobParam>
    {
        public JobParam FindParam(string name)
        {
            // Returns the first parameter whose name matches ignoring case, or null when none
            // does. Duplicate names are allowed, so the earlier entry wins.
            return Find(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));
        }

        public void AddJobParam(JobParam param)
        {
            Add(param);
        }

        public void AddRange(JobParams parameters)
        {
            // Appends the parameters in order without removing duplicate names.
            base.AddRange(parameters);
        }
    }

    /// <summary>
    /// Parâmetros agrupados (um JobParams por conexão).
    /// </summary>
    [Serializable]
    public class JobParamList : List<JobParams>
    {
    }
}
