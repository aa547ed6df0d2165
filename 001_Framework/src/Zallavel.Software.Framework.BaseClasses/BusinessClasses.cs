using System;
using System.Collections.Generic;

namespace Zallavel.Software.Framework.BaseClasses
{
    /// <summary>
    /// Marca um servidor de negócio que o host do framework publica em "&lt;NomeCompletoDoTipo&gt;.soap".
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class ZallavelBusinessObjectAttribute : Attribute
    {
        public ZallavelBusinessObjectAttribute(Type businessServerType)
        {
            BusinessServerType = businessServerType;
        }

        public Type BusinessServerType { get; private set; }
    }

    /// <summary>
    /// Junção de um objeto de negócio com outra tabela (designer).
    /// </summary>
    [Serializable]
    public class AggregationObject
    {
        private readonly List<AggregationFilter> _filter = new List<AggregationFilter>();

        public List<AggregationFilter> AggregationFilter { get { return _filter; } }
        public string ReferencedTable { get; set; }
        public string ReferencedTableAlias { get; set; }
    }

    [Serializable]
    public class AggregationFilter
    {
        public AggregationFilterField SourceField { get; set; }
        public AggregationFilterField TargetField { get; set; }
    }

    [Serializable]
    public class AggregationFilterField
    {
        public string Name { get; set; }
    }

    /// <summary>
    /// Opções de leitura de um objeto de negócio.
    /// </summary>
    [Serializable]
    public class BusinessObjectInfo
    {
        /// <summary>GetRecords devolve só a estrutura da tabela.</summary>
        public bool MetadataOnly { get; set; }
    }

    [Serializable]
    public class BusinessException : Exception
    {
        public BusinessException(string message)
            : base(message)
        {
        }

        public BusinessException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        protected BusinessException(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context)
            : base(info, context)
        {
        }
    }

    /// <summary>
    /// Contexto da sessão: usuário, cliente e unidade de negócio.
    /// </summary>
    [Serializable]
    public class ApplicationParams
    {
        public string SessionID { get; set; }
        public string UserID { get; set; }
        public string UserLogin { get; set; }
    }

    /// <summary>
    /// Arquivo guardado no banco do framework (PWF_ASM_COMMON.ACM_IMAGE): nome e imagem do assembly.
    /// </summary>
    [Serializable]
    public class FileInformation
    {
        public string FileName { get; set; }
        public byte[] AssemblyStream { get; set; }

        public static FileInformation LoadFileInformation(byte[] image)
        {
            return (FileInformation)Utils.DeSerializeObject(image);
        }
    }

    /// <summary>
    /// Obtém o proxy .NET Remoting de um objeto publicado.
    /// </summary>
    public static class Activator
    {
        public static object GetObject(Type type, string url)
        {
            return System.Activator.GetObject(type, url);
        }
    }
}
