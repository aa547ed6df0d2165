namespace Zallavel.Software.ETL.EXT.Common.SAPClasses
{
    /// <summary>
    /// Códigos de retorno das funções da librfc32 (saprfc.h).
    /// </summary>
    internal enum RFC_RC
    {
        RFC_OK = 0,
        RFC_EXCEPTION = 2,
        RFC_EXCLUSIVE = 22
    }
}
