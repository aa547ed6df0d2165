/*
 * Builds the parameter layout for a call to RFC_SYSTEM_INFO with a five-minute timeout. The layout
 * is one character structure received as RFCSI_EXPORT, plus five scalar results. The constructor
 * gets no connection, and nothing is executed here, so the caller gets an unexecuted function
 * description. The isUnicode flag picks the byte width of every structure field.
 */
namespace Zallavel.Software.ETL.EXT.Common.SAPClasses
{
    class RFCStandardFunction
    {
        /// <summary>
        /// isUnicode doubles each structure field width to two bytes per character; for example,
        /// RFCDEST takes 64 bytes when true and 32 when false, and every field keeps this 2:1
        /// ratio.
        /// </summary>
        public static RFCFunction GetSystemInfoFunction(bool isUnicode)
        {
            //Create Function with a timeout of 5 minutes
            RFCFunction function = new RFCFunction("RFC_SYSTEM_INFO",5,string.Empty);

            //Create RFCStructure
            RFCTableColumnCollection STRUCT = new RFCTableColumnCollection();
            
            //Add fields to structure
            STRUCT.Add("RFCPROTO",  isUnicode ? 6 : 3, 0, RFCTYPE.CHAR);
            STRUCT.Add("RFCCHARTYP",isUnicode ? 8 : 4, 0, RFCTYPE.CHAR);
            STRUCT.Add("RFCINTTYP", isUnicode ? 6 : 3, 0, RFCTYPE.CHAR);
            STRUCT.Add("RFCFLOTYP", isUnicode ? 6 : 3, 0, RFCTYPE.CHAR);
            STRUCT.Add("RFCDEST",   isUnicode ? 64 : 32, 0, RFCTYPE.CHAR);
            STRUCT.Add("RFCHOST",   isUnicode ? 16 : 8, 0, RFCTYPE.CHAR);
            STRUCT.Add("RFCSYSID",  isUnicode ? 16 : 8, 0, RFCTYPE.CHAR);
            STRUCT.Add("RFCDATABS", isUnicode ? 16 : 8, 0, RFCTYPE.CHAR);
            STRUCT.Add("RFCDBHOST", isUnicode ? 64 : 32, 0, RFCTYPE.CHAR);
            STRUCT.Add("RFCDBSYS",  isUnicode ? 20 : 10, 0, RFCTYPE.CHAR);
            STRUCT.Add("RFCSAPRL",  isUnicode ? 8 : 4, 0, RFCTYPE.CHAR);
            STRUCT.Add("RFCMACH",   isUnicode ? 10 : 5, 0, RFCTYPE.CHAR);			
            STRUCT.Add("RFCOPSYS",  isUnicode ? 20 : 10, 0, RFCTYPE.CHAR);			
            STRUCT.Add("RFCTZONE",  isUnicode ? 12 : 6, 0, RFCTYPE.CHAR);
            STRUCT.Add("RFCDAYST",  isUnicode ? 2 : 1, 0, RFCTYPE.CHAR);
            STRUCT.Add("RFCIPADDR", isUnicode ? 30 : 15, 0, RFCTYPE.CHAR);
            STRUCT.Add("RFCKERNRL", isUnicode ? 8 : 4, 0, RFCTYPE.CHAR);
            STRUCT.Add("RFCHOST2",  isUnicode ? 64 : 32, 0, RFCTYPE.CHAR);
            STRUCT.Add("RFCSI_RESV",isUnicode ? 24 : 12, 0, RFCTYPE.CHAR);


            //AddParamters
            function.Imports.Add("RFCSI_EXPORT",STRUCT);
            // The scalars after the structure use fixed byte lengths that isUnicode does not
            // change: 4 for each INT and 1 for each CHAR.
            function.Imports.Add("CURRENT_RESOURCES", RFCTYPE.INT, 4, 0);
            function.Imports.Add("DIALOG_USER_TYPE", RFCTYPE.CHAR, 1, 0);
            function.Imports.Add("MAXIMAL_RESOURCES", RFCTYPE.INT, 4, 0);
            function.Imports.Add("RECOMMENDED_DELAY", RFCTYPE.INT, 4, 0);
            function.Imports.Add("RFC_LOGIN_COMPLETE", RFCTYPE.CHAR, 1, 0);

            // Only the description is returned; no call has been made yet.
            return function;
        }
    }
}
