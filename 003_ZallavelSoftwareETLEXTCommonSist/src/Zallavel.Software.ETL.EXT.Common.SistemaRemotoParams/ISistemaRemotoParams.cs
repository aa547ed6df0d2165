/*
 * Defines a WCF service contract with two remotely callable operations: one returns a DataSet, the
 * other a bool for a string argument.
 */
using System.ServiceModel;
using System.Data;

namespace Zallavel.Software.ETL.EXT.Common.SistemaRemotoParams
{
    [ServiceContract]
    public interface ISistemaRemotoParams
    {
        [OperationContract]
        DataSet GetSysParams();

        [OperationContract]
        bool ExisteParaetrizacao(string ersId);
    }
}
