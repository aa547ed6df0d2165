/*
 * Lists the two transports a client can use: RFC or HTTP SOAP.
 */
namespace Zallavel.Software.ETL.EXT.Common.SAPClasses
{
	public enum ClientProtocol
	{
		RFC,
		HttpSoap
	}
}
