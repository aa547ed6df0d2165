namespace Zallavel.Software.ETL.EXT.Common.SAPClasses
{
    class RFCStandardFunction
    {
        public static RFCFunction GetSystemInfoFunction(bool isUnicode)
        {
            //Create Function with a timeout of 5 minutes
            RFCFunction function = new RFCFunction("RFC_SYSTEM_INFO",5,string.Empty);

            //Create RFCStructure
            RFCTableColumnCollection STRUCT = new RFCTableColumnCollection();
            
            //Add fields to structure
            STRUCT.Add("RFCPROTO",  isUnicode == true ? 6 : 3, 0, RFCTYPE.CHAR);
            STRUCT.Add("RFCCHARTYP",isUnicode == true ? 8 : 4, 0, RFCTYPE.CHAR);
            STRUCT.Add("RFCINTTYP", isUnicode == true ? 6 : 3, 0, RFCTYPE.CHAR);
            STRUCT.Add("RFCFLOTYP", isUnicode == true ? 6 : 3, 0, RFCTYPE.CHAR);
            STRUCT.Add("RFCDEST",   isUnicode == true ? 64 : 32, 0, RFCTYPE.CHAR);
            STRUCT.Add("RFCHOST",   isUnicode == true ? 16 : 8, 0, RFCTYPE.CHAR);
            STRUCT.Add("RFCSYSID",  isUnicode == true ? 16 : 8, 0, RFCTYPE.CHAR);
            STRUCT.Add("RFCDATABS", isUnicode == true ? 16 : 8, 0, RFCTYPE.CHAR);
            STRUCT.Add("RFCDBHOST", isUnicode == true ? 64 : 32, 0, RFCTYPE.CHAR);
            STRUCT.Add("RFCDBSYS",  isUnicode == true ? 20 : 10, 0, RFCTYPE.CHAR);
            STRUCT.Add("RFCSAPRL",  isUnicode == true ? 8 : 4, 0, RFCTYPE.CHAR);
            STRUCT.Add("RFCMACH",   isUnicode == true ? 10 : 5, 0, RFCTYPE.CHAR);			
            STRUCT.Add("RFCOPSYS",  isUnicode == true ? 20 : 10, 0, RFCTYPE.CHAR);			
            STRUCT.Add("RFCTZONE",  isUnicode == true ? 12 : 6, 0, RFCTYPE.CHAR);
            STRUCT.Add("RFCDAYST",  isUnicode == true ? 2 : 1, 0, RFCTYPE.CHAR);
            STRUCT.Add("RFCIPADDR", isUnicode == true ? 30 : 15, 0, RFCTYPE.CHAR);
            STRUCT.Add("RFCKERNRL", isUnicode == true ? 8 : 4, 0, RFCTYPE.CHAR);
            STRUCT.Add("RFCHOST2",  isUnicode == true ? 64 : 32, 0, RFCTYPE.CHAR);
            STRUCT.Add("RFCSI_RESV",isUnicode == true ? 24 : 12, 0, RFCTYPE.CHAR);


            //AddParamters
            function.Imports.Add("RFCSI_EXPORT",STRUCT);
            function.Imports.Add("CURRENT_RESOURCES", RFCTYPE.INT, 4, 0);
            function.Imports.Add("DIALOG_USER_TYPE", RFCTYPE.CHAR, 1, 0);
            function.Imports.Add("MAXIMAL_RESOURCES", RFCTYPE.INT, 4, 0);
            function.Imports.Add("RECOMMENDED_DELAY", RFCTYPE.INT, 4, 0);
            function.Imports.Add("RFC_LOGIN_COMPLETE", RFCTYPE.CHAR, 1, 0);

            return function;
        }
    }
}
