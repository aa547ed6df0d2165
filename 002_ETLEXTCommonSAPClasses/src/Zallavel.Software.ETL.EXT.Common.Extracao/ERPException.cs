using System;

namespace Zallavel.Software.ETL.EXT.Common.Extracao
{
    /// <summary>
    /// Erro reportado pelo ERP (SAP) ou pelas classes de conexão com o ERP.
    /// </summary>
    [Serializable]
    public class ERPException : Exception
    {
        public ERPException(string message)
            : base(message)
        {
        }

        public ERPException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        protected ERPException(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context)
            : base(info, context)
        {
        }
    }
}
