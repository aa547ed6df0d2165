using Zallavel.Software.ETL.EXT.Common.Extracao;

namespace Zallavel.Software.ETL.EXT.Common.Connectors.WebService
{
    /// <summary>
    /// Conector WebService do ETL: lê e grava por um serviço SOAP descrito por um WSDL (dados em WSConnectorData).
    /// </summary>
    public class WebServiceConnector : IETLConnector
    {
        public WSConnectorData ConnectorData { get; set; }

        public IETLServerDataAccess DataAccess { get; set; }

        public string GetConnectorDescription()
        {
            return "WebService (SOAP/WSDL)";
        }
    }
}
