using System;
using System.Collections.Generic;
using System.Data;
using System.Runtime.Serialization;
using Zallavel.Software.Framework.BaseClasses;

namespace Zallavel.Software.ETL.EXT.Common.Extracao
{
    /// <summary>
    /// Contrato remoto do servidor de extração (ExtracaoObject).
    /// </summary>
    public interface IETLServer
    {
    }

    /// <summary>
    /// Métodos do servidor de extração usados por programas externos.
    /// </summary>
    public interface IETLExternalMetods
    {
    }

    /// <summary>
    /// Conector do ETL (origem ou destino), carregado dos assemblys "Zallavel.Software.ETL.EXT.Common.Connectors.*".
    /// </summary>
    public interface IETLConnector
    {
        string GetConnectorDescription();
        IETLServerDataAccess DataAccess { get; }
    }

    [Serializable]
    public class ETLConnectorInfo
    {
        public string AssemblyName { get; set; }
        public string TypeName { get; set; }
        public string Description { get; set; }
    }

    /// <summary>
    /// Conectores instalados no banco do framework.
    /// </summary>
    [Serializable]
    public class ETLConnectorInfoList : List<ETLConnectorInfo>
    {
        public ETLConnectorInfo AddConnectorInfo(string assemblyName, string typeName, string description)
        {
            ETLConnectorInfo info = new ETLConnectorInfo { AssemblyName = assemblyName, TypeName = typeName, Description = description };
            Add(info);
            return info;
        }
    }

    [Serializable]
    public class ETLUtilsFileInfoContract
    {
        public long LengthFileServer { get; set; }
        public int CountBlocksFile { get; set; }
    }

    [Serializable]
    public class LancamentoData
    {
        public string id { get; set; }
    }

    [Serializable]
    public class ListIDsContabilizacao : List<string>
    {
    }

    public static class ETLDataUtils
    {
        /// <summary>
        /// Tabela dos campos de um conector: tabela, campo, selecionado, tipo e tamanho.
        /// </summary>
        public static DataTable GetConnectorFieldsTable()
        {
            DataTable table = new DataTable("ConnectorFields");
            table.Columns.Add("TableName", typeof(string));
            table.Columns.Add("FieldName", typeof(string));
            table.Columns.Add("Selected", typeof(bool));
            table.Columns.Add("TypeName", typeof(string));
            table.Columns.Add("Length", typeof(int));
            return table;
        }
    }

    /// <summary>
    /// Filtros de uma extração por tabela (índice da FonteDeDados).
    /// </summary>
    [Serializable]
    public class ETLFilters : Dictionary<int, ParameterList>
    {
        public ETLFilters()
        {
        }

        protected ETLFilters(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }

    /// <summary>
    /// Parâmetros de uma extração para um sistema remoto (ETL_REM_SYS_PARAM.ESP_PARAMS).
    /// </summary>
    [Serializable]
    public class ETLParams
    {
        public ETLParams()
        {
            LogLevel = ETLLogLevel.FullLog;
            JobParameters = new JobParamList();
        }

        public ETLLogLevel LogLevel { get; set; }
        public bool Debug { get; set; }
        public bool InsertNull { get; set; }
        public bool ContinueOnError { get; set; }
        public string RfcParalelAux { get; set; }
        public int? RfcParalelNumThreads { get; set; }
        public int NumThreads { get; set; }
        public bool MultipleThreads { get; set; }
        public bool SondaConnector { get; set; }
        public bool PridenorConnector { get; set; }
        public List<string> TableParameters { get; set; }
        public bool EncodingFile { get; set; }
        public bool SAPConector { get; set; }
        public bool LibRfcConnector { get; set; }
        public JobParamList JobParameters { get; set; }
        public ETLFilters DatabaseFiltersSource { get; set; }
        public ETLFilters DatabaseFiltersTarget { get; set; }

        /// <summary>
        /// Conexão SAP/RFC de origem (parâmetro "RFCConnectionString" de JobParameters).
        /// </summary>
        public string RFCConnectionString
        {
            get
            {
                foreach (JobParams parametros in JobParameters)
                {
                    JobParam p = parametros.FindParam("RFCConnectionString");
                    if (p != null && p.Value != null)
                        return p.Value.ToString();
                }
                return null;
            }
        }
    }

    /// <summary>
    /// Nível do log de uma extração.
    /// </summary>
    [Serializable]
    public enum ETLLogLevel
    {
        ShortLogError = 0,
        FullLog = 1
    }
}
