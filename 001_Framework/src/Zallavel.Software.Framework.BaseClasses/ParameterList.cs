using System;
using System.Collections.Generic;

namespace Zallavel.Software.Framework.BaseClasses
{
    /// <summary>
    /// Operação de comparação de um parâmetro de filtro.
    /// </summary>
    public enum Operator
    {
        Equal = 0,
        Different = 1,
        GreaterThan = 2,
        GreaterThanEqual = 3,
        LowerThan = 4,
        LowerThanEqual = 5,
        In = 6,
        Like = 7,
        OpenBrackets = 8,
        CloseBrackets = 9
    }

    /// <summary>
    /// Conector escrito depois do parâmetro (o último é ignorado).
    /// </summary>
    public enum Condition
    {
        None = 0,
        And = 1,
        Or = 2
    }

    [Serializable]
    public class ParameterInfo
    {
        public ParameterInfo(string name)
        {
            Name = name;
        }

        public string Name { get; set; }
        public Operator Operation { get; set; }
        public object Value { get; set; }
        public Condition Condition { get; set; }
    }

    /// <summary>
    /// Lista de filtros de uma consulta; vira a cláusula WHERE com parâmetros (DataUtils.ParametersListToSQL).
    /// </summary>
    [Serializable]
    public class ParameterList : List<ParameterInfo>
    {
        public void AddParameter(string name, Operator op, object value)
        {
            AddParameter(name, op, value, Condition.And);
        }

        public void AddParameter(string name, Operator op, object value, Condition condition)
        {
            Add(new ParameterInfo(name) { Operation = op, Value = value, Condition = condition });
        }
    }

    /// <summary>
    /// Campos da cláusula ORDER BY.
    /// </summary>
    [Serializable]
    public class OrderFieldsList : List<string>
    {
    }
}
