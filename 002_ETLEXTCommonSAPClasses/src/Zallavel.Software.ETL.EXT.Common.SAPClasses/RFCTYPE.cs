/*
 * Explicit numeric RFC field type codes, with gaps after INT1 (10) and STRUCTURE (17).
 */
namespace Zallavel.Software.ETL.EXT.Common.SAPClasses
{
	public enum RFCTYPE
	{
		CHAR        =0,
		DATE        =1,
		BCD         =2,
		TIME        =3,
		BYTE        =4,
		ITAB        =5,
		NUM         =6,
		FLOAT       =7,
		INT         =8,
		INT2        =9,
		INT1        =10,
		STRUCTURE   =17,
		STRING      =29,
		XMLDATA     =28
	}
}
