/*
 * Wraps a connection to an SAP system through the native RFC library. Open either builds a
 * space-separated logon string from the host, logon-group and user properties or uses a given
 * connection string, then tries to open a handle, retrying after errors. Once the handle is open,
 * it reads the partner's attributes to choose the code page and Unicode mode and calls a
 * system-info function to learn the integer type. CreateFunction then asks the server for a
 * function module's interface and fills an RFCFunction's exports, imports and tables from it, so
 * the connection must be open first. A static list shared by all instances holds pooled
 * connections, which lets Open reuse, and Close keep, a handle that another instance with the same
 * connection string still answers pings on.
 */
namespace Zallavel.Software.ETL.EXT.Common.SAPClasses
{
    using Extracao;
    using System;
    using System.Collections;
    using System.Diagnostics;
    using System.IO;
    using System.Text;
    using System.Threading;

    /// <summary>
    /// Holds logon settings, the native handle and the negotiated encoding for one SAP connection;
    /// each RFCFunction built here gets this instance, its SAP timeout and its task id.
    /// </summary>
    public class R3Connection : System.ComponentModel.Component
    {
        
        #region Variables
        private string _sid;
        private string _httpProxyUserName;
        private bool _isUnicode;
        private string _dynamicABAPCustomFunction;
        private bool _logging;
        private string _httpProxy;
        private string _httpUrl;
        private string _httpProxyPassword;
        /// <summary>
        /// Filled by RfcOpenEx when opening fails; its message becomes the text of the ERPException
        /// thrown from the string-based open.
        /// </summary>
        private RFC_ERROR_INFO_EX _errorInfo;
        private string _password;
        private string _userName;
        private string _client;
        private bool _useGui;
        private int _httpTimeout;
        private System.Text.Encoding _encoding;
        private ClientProtocol _protocol;
        /// <summary>
        /// Zero until a successful open, then 1 when the system-info field RFCINTTYP is "LIT" and 2
        /// for any other value.
        /// </summary>
        private int _integerType;
        private string _language;
        private string _host;
        private string _messageServer;
        private int _systemNumber;
        private string _connectionString;
        /// <summary>
        /// This class only ever writes false here, in the constructors and in Ping; the field is
        /// internal, so other code in the assembly can reach it.
        /// </summary>
        internal bool _isBusy;
        /// <summary>
        /// Filled by RfcGetAttributes after each open; SetCodepage updates own_codepage, and
        /// SalveAttributes writes the whole struct out.
        /// </summary>
        private RFC_ATTRIBUTES _attributes;
        /// <summary>
        /// When true, Ping locks on this instance around its native calls.
        /// </summary>
        internal bool _multithreadingEnvironment;
        private string _logonGroup;
        /// <summary>
        /// Static, so every instance sees the same pool; code that scans or changes it locks on the
        /// list itself, and instances join it only when pooling is on at open time.
        /// </summary>
        internal static ArrayList _connections = new ArrayList();
        private bool _connectionPooling;
        /// <summary>
        /// Zero means "no open connection"; Close, Ping and the pooling checks rely on that value.
        /// </summary>
        private int _rfcHandle = 0;
        /// <summary>
        /// Handed to every RFCFunction this class creates; every constructor except the
        /// connection-string one sets it to 5.
        /// </summary>
        private int _timeOutSAP;
        /// <summary>
        /// Passed to the event-log writer and to created functions; only the connection-string
        /// constructor sets it, so it stays null otherwise.
        /// </summary>
        private string _taskId;
        private bool _debug;

        #endregion

        #region Properties
        /// <summary>
        /// Set by the open methods and reset to 0 by Close; a value above 0 is what marks a pooled
        /// instance as a candidate for handle sharing.
        /// </summary>
        public int RFCHandle
        {
            get { return _rfcHandle; }
            set { _rfcHandle = value; }
        }
        #endregion

        #region Methods

        /// <summary>
        /// Builds Dest's signature from the server: it runs RFC_GET_FUNCTION_INTERFACE for Name and
        /// turns each returned row into an export, import or table on Dest. In debug mode it also
        /// writes one XML-like entry per row to a temporary file. The finally block always gets rid
        /// of the gathered text, either to that file or, when only an error was recorded, to the
        /// event log.
        /// </summary>
        private void AddParametersAndTablesToUndefinedFunctionObject(ref RFCFunction Dest, string Name, bool debug)
        {
            StringBuilder messagemArquivoLog = new StringBuilder();
            string nomearquivoTemp = string.Empty;

            try
            {
                // The helper function is disposed when the block ends, after all rows of its
                // PARAMS table have been read into Dest.
                using (RFCFunction fi = new RFCFunction(this, "RFC_GET_FUNCTION_INTERFACE", _timeOutSAP, _taskId))
                {
                    // CHAR byte widths double in Unicode mode because each character takes two
                    // bytes, so FUNCNAME is 60 bytes instead of 30.
                    fi.Exports.Add("FUNCNAME", RFCTYPE.CHAR, IsUnicode ? 60 : 30, 0, Name);

                    // The PARAMS row layout is declared locally and must match what the server
                    // returns. CHAR widths double under Unicode (for example PARAMTEXT 79 becomes
                    // 158), while the four INT columns stay 4 bytes.
                    RFCTable pTable = new RFCTable("PARAMS");
                    pTable.Columns.Add("PARAMCLASS", IsUnicode ? 2 : 1, RFCTYPE.CHAR);
                    pTable.Columns.Add("PARAMETER", IsUnicode ? 60 : 30, RFCTYPE.CHAR);
                    pTable.Columns.Add("TABNAME", IsUnicode ? 60 : 30, RFCTYPE.CHAR);
                    pTable.Columns.Add("FIELDNAME", IsUnicode ? 60 : 30, RFCTYPE.CHAR);
                    pTable.Columns.Add("EXID", IsUnicode ? 2 : 1, RFCTYPE.CHAR);
                    pTable.Columns.Add("POSITION", 4, RFCTYPE.INT);
                    pTable.Columns.Add("OFFSET", 4, RFCTYPE.INT);
                    pTable.Columns.Add("INTLENGTH", 4, RFCTYPE.INT);
                    pTable.Columns.Add("DECIMALS", 4, RFCTYPE.INT);
                    pTable.Columns.Add("DEFAULT", IsUnicode ? 42 : 21, RFCTYPE.CHAR);
                    pTable.Columns.Add("PARAMTEXT", IsUnicode ? 158 : 79, RFCTYPE.CHAR);
                    pTable.Columns.Add("OPTIONAL", IsUnicode ? 2 : 1, RFCTYPE.CHAR);

                    fi.Tables.Add(pTable);

                    // Executing fills PARAMS with one row per parameter of the named function.
                    fi.Execute();

                    // Index 0 is the PARAMS table added above, the only table on this helper
                    // function.
                    RFCTable remoteParams = fi.Tables[0];
                    // The log file name is prepared only in debug mode and only when rows came
                    // back; a non-empty name then acts as the switch for writing entries below and
                    // for the file branch in finally.
                    if (debug && (remoteParams != null) && (remoteParams.RowCount > 0))
                    {
                        // Gerar arquivo de LOG
                        nomearquivoTemp = Name;
                        // A slash cannot appear in a file name, so a name such as "/ABC/FUNC"
                        // becomes "_ABC_FUNC" before the timestamp is added.
                        if (nomearquivoTemp.Contains("/"))
                            nomearquivoTemp = nomearquivoTemp.Replace("/", "_");

                        // Timestamp plus managed thread id keeps names apart for calls made in the
                        // same second on different threads.
                        nomearquivoTemp = string.Format("EstruturasTabelasFunc_{0} ({1}).xml", nomearquivoTemp,
                              DateTime.Now.ToString("ddMMyyyy-HHmmss_") + Thread.CurrentThread.ManagedThreadId);
                        nomearquivoTemp = ETLUtils.GetTempFileName(nomearquivoTemp);
                        // Any existing file with the same name is removed before the finally block
                        // writes a new one.
                        if (File.Exists(nomearquivoTemp))
                        {
                            File.Delete(nomearquivoTemp);
                        }
                    }

                    for (int i = 0; i < remoteParams.RowCount; i++)
                    {
                        // Values are trimmed so padded fixed-width text compares equal to the
                        // one-letter codes tested below.
                        string paramClass = remoteParams[i, "PARAMCLASS"].ToString().Trim();
                        if (paramClass != "X") // exclude any calls to RETURN structure, keep framework clean.
                        {
                            RFCTYPE type;

                            string exID = remoteParams[i, "EXID"].ToString().Trim();
                            string paramName = remoteParams[i, "parameter"].ToString().Trim();
                            string paramDefault = remoteParams[i, "DEFAULT"].ToString().Trim();
                            // INTLENGTH and DECIMALS are INT columns, so their cells are cast
                            // straight to int.
                            int intLen = (int)remoteParams[i, "Intlength"];
                            int decimals = (int)remoteParams[i, "DECIMALS"];

                            // Maps the one-letter type code to an RFCTYPE; "u", a blank or an
                            // empty code marks a structure whose columns are fetched separately,
                            // and any unlisted code falls back to CHAR. For example, "P" becomes
                            // BCD with the row's length and decimals.
                            switch (exID)
                            {
                                case "C":
                                    type = RFCTYPE.CHAR;
                                    break;
                                case "I":
                                    type = RFCTYPE.INT;
                                    break;
                                case "F":
                                    type = RFCTYPE.FLOAT;
                                    break;
                                case "D":
                                    type = RFCTYPE.DATE;
                                    break;
                                case "T":
                                    type = RFCTYPE.TIME;
                                    break;
                                case "P":
                                    type = RFCTYPE.BCD;
                                    break;
                                case "N":
                                    type = RFCTYPE.NUM;
                                    break;
                                case "X":
                                    type = RFCTYPE.BYTE;
                                    break;
                                case "u":
                                case " ":
                                case "":
                                    type = RFCTYPE.STRUCTURE;
                                    break;
                                default:
                                    type = RFCTYPE.CHAR;
                                    break;
                            }

                            // Entries are written only when the debug file name was set, so normal
                            // calls gather no text unless an error occurs.
                            if (!string.IsNullOrEmpty(nomearquivoTemp))
                            {
                                // Each entry is wrapped in an element named after the row's
                                // TABNAME.
                                messagemArquivoLog.AppendLine(string.Format("<{0}>", remoteParams[i, "TABNAME"]));
                                messagemArquivoLog.AppendLine(string.Format("    <EXID>{0}</EXID>", remoteParams[i, "EXID"]));

                                messagemArquivoLog.AppendLine(string.Format("    <parameter>{0}</parameter>", remoteParams[i, "parameter"]));

                                messagemArquivoLog.AppendLine(string.Format("    <Intlength>{0}</Intlength>", remoteParams[i, "Intlength"]));

                                messagemArquivoLog.AppendLine(string.Format("    <DECIMALS>{0}</DECIMALS>", remoteParams[i, "DECIMALS"]));

                                messagemArquivoLog.AppendLine(string.Format("    <TYPE>{0}</TYPE>", type.ToString()));
                                messagemArquivoLog.AppendLine(string.Format("</{0}>", remoteParams[i, "TABNAME"]));
                            }

                            // Class "I" rows become Exports of Dest and class "E" rows become
                            // Imports.
                            if (paramClass == "I")
                            {

                                RFCParameter rp = Dest.Exports.Add(paramName, type, intLen, decimals);
                                // A default is applied only to CHAR parameters whose DEFAULT is a
                                // quoted literal of at least three characters, such as "'X'",
                                // which becomes "X"; unquoted defaults like constants or numbers
                                // are left unset.
                                if ((rp.Type == RFCTYPE.CHAR) && (paramDefault != "") && ((paramDefault.Length >= 3)) &&
                                    (paramDefault.Substring(0, 1) == "'") && (paramDefault.EndsWith("'")))
                                {
                                    // DEFAULT: eliminate quotes around the string
                                    string strippedDefaultString = paramDefault.Substring(1, paramDefault.Length - 2);
                                    rp.ParamValue = strippedDefaultString;
                                }

                                // Structure parameters need their column layout, which is looked
                                // up on the server by the TABNAME of the row.
                                if (rp.Type == RFCTYPE.STRUCTURE)
                                {
                                    rp.RetrieveColumnsByStructure(this, remoteParams[i, "TABNAME"].ToString(), debug);
                                }
                            }
                            else if (paramClass == "E")
                            {
                                RFCParameter rp = Dest.Imports.Add(paramName, type, intLen, decimals);
                                if (rp.Type == RFCTYPE.STRUCTURE)
                                {
                                    rp.RetrieveColumnsByStructure(this, remoteParams[i, "TABNAME"].ToString(), debug);
                                }
                            }
                            else if (paramClass == "T")
                            {
                                // The table is added by name and then read back by that name to
                                // load its columns; this overload takes the structure name before
                                // the connection.
                                Dest.Tables.Add(paramName);
                                Dest.Tables[paramName].RetrieveColumnsByStructure(remoteParams[i, "TABNAME"].ToString(), this, debug);
                            }
                            else
                            {
                                // Any class other than I, E, T or the skipped X stops the whole
                                // build, and Dest keeps only the parameters added so far.
                                throw new Exception("ParamClasse '" + paramClass + "' not allowed in this context.");
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // The error text is added to the buffer so the finally block reports it before the
                // exception continues upward.
                messagemArquivoLog.AppendLine("Error: " + ex.Message);
                throw;
            }
            finally
            {
                // Runs on success and on failure. With a file name, the whole buffer goes to the
                // file; without one, the buffer can hold only the error text, which goes to the
                // event log as an error.
                if ((messagemArquivoLog != null) && (!string.IsNullOrEmpty(messagemArquivoLog.ToString())))
                {
                    try
                    {
                        if (!string.IsNullOrEmpty(nomearquivoTemp))
                        {
                            using (StreamWriter backupFile = new StreamWriter(nomearquivoTemp))
                            {
                                backupFile.WriteLine(messagemArquivoLog.ToString());
                            }
                        }
                        else
                        {
                            ETLUtils.ETLWriteEventLogTask("PW.ETL", messagemArquivoLog.ToString(), EventLogEntryType.Error, _taskId);
                        }
                    }
                    catch (Exception)
                    {
                        // If the file cannot be written, the same text goes to the event log
                        // instead.
                        ETLUtils.ETLWriteEventLogTask("PW.ETL", messagemArquivoLog.ToString(), EventLogEntryType.Error, _taskId);
                    }

                }

            }
        }

        /// <summary>
        /// Turns a code page number into the .NET encoding and the Unicode flag, then tries to set
        /// it on the native handle. The comparison with "1000" is textual, so a value such as
        /// "0100" is converted through Converts first, while "999" sorts after "1000" and passes
        /// unchanged.
        /// </summary>
        internal void SetCodepage(string codepageNumber)
        {
            if (codepageNumber.CompareTo("1000") < 0) codepageNumber = Converts.ConvertCodepage(codepageNumber);

            int codepage = Converts.GetCodepage(codepageNumber);
            _encoding = System.Text.Encoding.GetEncoding(codepage);

            // Only 1200 and 1201 (UTF-16 little- and big-endian) switch on Unicode mode, which
            // doubles the CHAR widths used when function interfaces are built.
            switch (codepage)
            {
                case 1200: // UTF-16
                    _isUnicode = true;
                    break;
                case 1201: // UTF-16BE
                    _isUnicode = true;
                    break;
                default:
                    _isUnicode = false;
                    break;
            }

            // Failures from the native call are swallowed, so the encoding chosen above stays in
            // effect and the open carries on; own_codepage is updated only when the call returns
            // normally.
            if ((codepageNumber != null) && (codepageNumber.Length > 0))
            {
                try
                {
                    InteropFunctions.RfcSetCodePage(RFCHandle, codepageNumber);
                    _attributes.own_codepage = codepageNumber;
                }
                catch
                { }
            }
        }

        /// <summary>
        /// Writes each RFC attribute as an XML-like element into a temporary file named with the
        /// time and thread id; the values come from the last RfcGetAttributes call, so they are
        /// filled only after an open. If the file cannot be written, the text goes to the event
        /// log.
        /// </summary>
        public void SalveAttributes()
        {
            StringBuilder messagemArquivoLog = new StringBuilder();
            string nomearquivoTemp = string.Empty;

            nomearquivoTemp = "RFC_CONNECTION_ATRIBUT";
            nomearquivoTemp = string.Format("{0} ({1}).xml", nomearquivoTemp,
                DateTime.Now.ToString("ddMMyyyy-HHmmss_") + Thread.CurrentThread.ManagedThreadId);
            nomearquivoTemp = ETLUtils.GetTempFileName(nomearquivoTemp);
            if (File.Exists(nomearquivoTemp))
            {
                File.Delete(nomearquivoTemp);
            }

            if (!string.IsNullOrEmpty(nomearquivoTemp))
            {
                messagemArquivoLog.AppendLine(string.Format("<dest>{0}</dest>", _attributes.dest));

                messagemArquivoLog.AppendLine(string.Format("<own_host>{0}</own_host>", _attributes.own_host));

                messagemArquivoLog.AppendLine(string.Format("<partner_host>{0}</partner_host>", _attributes.partner_host));

                messagemArquivoLog.AppendLine(string.Format("<systnr>{0}</systnr>", _attributes.systnr));

                messagemArquivoLog.AppendLine(string.Format("<sysid>{0}</sysid>", _attributes.sysid));

                messagemArquivoLog.AppendLine(string.Format("<client>{0}</client>", _attributes.client));
                messagemArquivoLog.AppendLine(string.Format("<user>{0}</user>", _attributes.user));
                messagemArquivoLog.AppendLine(string.Format("<language>{0}</language>", _attributes.language));
                messagemArquivoLog.AppendLine(string.Format("<trace>{0}</trace>", _attributes.trace));
                messagemArquivoLog.AppendLine(string.Format("<ISO_language>{0}</ISO_language>", _attributes.ISO_language));
                messagemArquivoLog.AppendLine(string.Format("<own_codepage>{0}</own_codepage>", _attributes.own_codepage));
                messagemArquivoLog.AppendLine(string.Format("<partner_codepage>{0}</partner_codepage>", _attributes.partner_codepage));
                messagemArquivoLog.AppendLine(string.Format("<rfc_role>{0}</rfc_role>", _attributes.rfc_role));
                messagemArquivoLog.AppendLine(string.Format("<own_type>{0}</own_type>", _attributes.own_type));
                messagemArquivoLog.AppendLine(string.Format("<own_rel>{0}</own_rel>", _attributes.own_rel));
                messagemArquivoLog.AppendLine(string.Format("<partner_type>{0}</partner_type>", _attributes.partner_type));
                messagemArquivoLog.AppendLine(string.Format("<partner_rel>{0}</partner_rel>", _attributes.partner_rel));
                messagemArquivoLog.AppendLine(string.Format("<kernel_rel>{0}</kernel_rel>", _attributes.kernel_rel));
                messagemArquivoLog.AppendLine(string.Format("<CPIC_convid>{0}</CPIC_convid>", _attributes.CPIC_convid));
                messagemArquivoLog.AppendLine(string.Format("<password_state>{0}</password_state>", _attributes.password_state));
                messagemArquivoLog.AppendLine(string.Format("<own_codepage_pcs>{0}</own_codepage_pcs>", _attributes.own_codepage_pcs));
                messagemArquivoLog.AppendLine(string.Format("<pcs>{0}</pcs>", _attributes.pcs));
                messagemArquivoLog.AppendLine(string.Format("<real_partner_codepage>{0}</real_partner_codepage>", _attributes.real_partner_codepage));
                messagemArquivoLog.AppendLine(string.Format("<progname>{0}</progname>", _attributes.progname));
                messagemArquivoLog.AppendLine(string.Format("<reserved>{0}</reserved>", _attributes.reserved));
            }

            try
            {
                if (!string.IsNullOrEmpty(nomearquivoTemp))
                {
                    using (StreamWriter backupFile = new StreamWriter(nomearquivoTemp))
                    {
                        backupFile.WriteLine(messagemArquivoLog.ToString());
                    }
                }
            }
            catch (Exception)
            {
                ETLUtils.ETLWriteEventLogTask("PW.ETL", messagemArquivoLog.ToString(), EventLogEntryType.Error, _taskId);
            }

        }

        #endregion

        #region constructors
        /// <summary>
        /// Defaults only: protocol RFC, client "800", SAP timeout 5 and empty logon fields, which
        /// must be filled before Open() can build a logon string.
        /// </summary>
        public R3Connection()
        {
            _attributes = new RFC_ATTRIBUTES();
            _errorInfo = new RFC_ERROR_INFO_EX();
            RFCHandle = 0;
            _useGui = false;

            // ConnectionPooling defaults to false
            _connectionPooling = false;

            // R3Connection Clients communication info (must be overwriten!)
            _host = string.Empty;
            _systemNumber = 0;
            _messageServer = string.Empty;
            _sid = string.Empty;
            _logonGroup = string.Empty;

            // default logon information
            _userName = string.Empty;
            _password = string.Empty;
            _client = "800";
            _language = string.Empty;

            // default tracelevel
            _logging = false;

            // default integer type
            _integerType = 0;

            // default protocol is RFC
            _protocol = ClientProtocol.RFC;

            // default URL of webservice for HttpSoap communication (must be overwriten!)
            _httpUrl = "http://_YourHost_:_YourPort_/sap/bc/soap/rfc";

            // no proxy is used by default
            _httpProxy = string.Empty;

            // proxy credentials are not set by default
            _httpProxyUserName = string.Empty;
            _httpProxyPassword = string.Empty;

            // default HTTP timeout is 100s
            _httpTimeout = 100000;

            // default is non-Unicode
            _isUnicode = false;

            // no connection string per default
            _connectionString = string.Empty;

            // default dynamic ABAP function module name
            _dynamicABAPCustomFunction = "RFC_ABAP_INSTALL_AND_RUN";

            // not busy initially
            _isBusy = false;

            // multithreading environment is not expected by default
            _multithreadingEnvironment = false;

            _timeOutSAP = 5;
        }

        /// <summary>
        /// Stores the given connection string, so Open() uses it as is instead of building one from
        /// the logon properties.
        /// </summary>
        public R3Connection(string ConnectionString, int timeOutSAP, string taskId)
        {
            _taskId = taskId;
            _attributes = new RFC_ATTRIBUTES();
            _errorInfo = new RFC_ERROR_INFO_EX();
            RFCHandle = 0;
            _useGui = false;

            // ConnectionPooling defaults to false
            _connectionPooling = false;

            // R3Connection Clients communication info (must be overwriten!)
            _host = string.Empty;
            _systemNumber = 0;
            _messageServer = string.Empty;
            _sid = string.Empty;
            _logonGroup = string.Empty;

            // default logon information
            _userName = string.Empty;
            _password = string.Empty;
            _client = "800";
            _language = string.Empty;

            // default tracelevel
            _logging = false;

            // default integer type
            _integerType = 0;

            // default protocol is RFC
            _protocol = ClientProtocol.RFC;

            // default URL of webservice for HttpSoap communication (must be overwriten!)
            _httpUrl = "http://_YourHost_:_YourPort_/sap/bc/soap/rfc";

            // no proxy is used by default
            _httpProxy = string.Empty;

            // proxy credentials are not set by default
            _httpProxyUserName = string.Empty;
            _httpProxyPassword = string.Empty;

            // default HTTP timeout is 100s
            _httpTimeout = 100000;

            // default is non-Unicode
            _isUnicode = false;

            // no connection string per default
            _connectionString = string.Empty;

            // default dynamic ABAP function module name
            _dynamicABAPCustomFunction = "RFC_ABAP_INSTALL_AND_RUN";

            // not busy initially
            _isBusy = false;

            // multithreading environment is not expected by default
            _multithreadingEnvironment = false;
            _connectionString = ConnectionString;
            _timeOutSAP = timeOutSAP;
        }


        /// <summary>
        /// Switches Protocol to HttpSoap; with that protocol the open methods shown here either do
        /// nothing (Open()) or throw (Open(string)), and Close and Ping skip the native library.
        /// </summary>
        public R3Connection(string HTTPUrl, string User, string Pass, string Language, string Client)
        {

            _attributes = new RFC_ATTRIBUTES();
            _errorInfo = new RFC_ERROR_INFO_EX();
            RFCHandle = 0;
            _useGui = false;

            // ConnectionPooling defaults to false
            _connectionPooling = false;

            // R3Connection Clients communication info (must be overwriten!)
            _host = string.Empty;
            _systemNumber = 0;
            _messageServer = string.Empty;
            _sid = string.Empty;
            _logonGroup = string.Empty;

            // default logon information
            _userName = string.Empty;
            _password = string.Empty;
            _client = "800";
            _language = string.Empty;

            // default tracelevel
            _logging = false;

            // default integer type
            _integerType = 0;

            // default protocol is RFC
            _protocol = ClientProtocol.RFC;

            // default URL of webservice for HttpSoap communication (must be overwriten!)
            _httpUrl = "http://_YourHost_:_YourPort_/sap/bc/soap/rfc";

            // no proxy is used by default
            _httpProxy = string.Empty;

            // proxy credentials are not set by default
            _httpProxyUserName = string.Empty;
            _httpProxyPassword = string.Empty;

            // default HTTP timeout is 100s
            _httpTimeout = 100000;

            // default is non-Unicode
            _isUnicode = false;

            // no connection string per default
            _connectionString = string.Empty;

            // default dynamic ABAP function module name
            _dynamicABAPCustomFunction = "RFC_ABAP_INSTALL_AND_RUN";

            // not busy initially
            _isBusy = false;

            // multithreading environment is not expected by default
            _multithreadingEnvironment = false;

            HttpUrl = HTTPUrl;
            _systemNumber = SystemNumber;
            _userName = User;
            _language = Language;
            _client = Client;
            _password = Pass;
            Protocol = ClientProtocol.HttpSoap;
            _timeOutSAP = 5;
        }


        /// <summary>
        /// Sets a direct application-server logon; Open() later builds an ASHOST/SYSNR string from
        /// these values.
        /// </summary>
        public R3Connection(string Host, int SystemNumber, string User, string Pass, string Language, string Client)
        {
            _attributes = new RFC_ATTRIBUTES();
            _errorInfo = new RFC_ERROR_INFO_EX();
            RFCHandle = 0;
            _useGui = false;

            // ConnectionPooling defaults to false
            _connectionPooling = false;

            // R3Connection Clients communication info (must be overwriten!)
            _host = string.Empty;
            _systemNumber = 0;
            _messageServer = string.Empty;
            _sid = string.Empty;
            _logonGroup = string.Empty;

            // default logon information
            _userName = string.Empty;
            _password = string.Empty;
            _client = "800";
            _language = string.Empty;

            // default tracelevel
            _logging = false;

            // default integer type
            _integerType = 0;

            // default protocol is RFC
            _protocol = ClientProtocol.RFC;

            // default URL of webservice for HttpSoap communication (must be overwriten!)
            _httpUrl = "http://_YourHost_:_YourPort_/sap/bc/soap/rfc";

            // no proxy is used by default
            _httpProxy = string.Empty;

            // proxy credentials are not set by default
            _httpProxyUserName = string.Empty;
            _httpProxyPassword = string.Empty;

            // default HTTP timeout is 100s
            _httpTimeout = 100000;

            // default is non-Unicode
            _isUnicode = false;

            // no connection string per default
            _connectionString = string.Empty;

            // default dynamic ABAP function module name
            _dynamicABAPCustomFunction = "RFC_ABAP_INSTALL_AND_RUN";

            // not busy initially
            _isBusy = false;

            // multithreading environment is not expected by default
            _multithreadingEnvironment = false;

            _host = Host;
            _systemNumber = SystemNumber;
            _userName = User;
            _language = Language;
            _client = Client;
            _password = Pass;
            _timeOutSAP = 5;
        }
        #endregion

        #region methods
        /// <summary>
        /// Probes whether the native RFC library can be called by asking it for its last error. Any
        /// exception, for example when the library cannot be loaded, is written with its stack
        /// traces to the event log and turns into false.
        /// </summary>
        public static bool CallLibRFCConnectorDll()
        {
            string msg = string.Empty;

            bool ret = false;
            try
            {
                RFC_ERROR_INFO_EX errorInfo = new RFC_ERROR_INFO_EX();
                InteropFunctions.RfcLastErrorEx(ref errorInfo);

                return true;
            }
            catch (Exception ex)
            {
                msg = string.Format("Erro ao testar as Dlls da LibRFCConnector: {0} - StackTrace: {1}.",
                    ex.Message, ex.StackTrace);

                if (ex.InnerException != null)
                    msg += string.Format(
                    "InnerException: {0} - StackTrace: {1}.", ex.InnerException.Message, ex.InnerException.StackTrace);

                ETLUtils.ETLWriteEventLog("PW.ETL", msg, EventLogEntryType.Error);

                ret = false;
            }
            return ret;
        }

        /// <summary>
        /// For RFC only: drops this instance's handle and sets it to 0. With pooling on, the native
        /// connection is kept open when another pooled instance with the same connection string
        /// holds a handle that still answers a ping; otherwise RfcClose is called. Errors are
        /// wrapped in ERPException.
        /// </summary>
        public void Close()
        {
            if (Protocol == ClientProtocol.RFC)
            {
                try
                {
                    if (RFCHandle > 0)
                    {
                        if (_connectionPooling)
                        {
                            // confirm no other connection object for this handle 
                            lock (_connections)
                            for (int i = 0; i < _connections.Count; i++)
                            {
                                R3Connection cidx = (R3Connection)_connections[i];
                                if (cidx.ConnectionString.Equals(ConnectionString) && (cidx != this) && (cidx.RFCHandle > 0))
                                {
                                    if (cidx.Ping())
                                    {
                                        // other connection found, no need to close ... abandon
                                        _connections.Remove(this);
                                        RFCHandle = 0;
                                        return;
                                    }
                                }
                            }
                        }
                        InteropFunctions.RfcClose(RFCHandle);
                    }
                    RFCHandle = 0;
                }
                catch (Exception ex)
                {
                    throw new Zallavel.Software.ETL.EXT.Common.Extracao.ERPException("Erro ao tentar fechar a conexão RFC ...", ex);
                }
            }
        }

        public RFCFunction CreateFunction(string Name)
        {
            // Upper-casing happens before both the function object and the interface lookup, so
            // "rfc_ping" and "RFC_PING" give the same result.
            Name = Name.ToUpper();
            RFCFunction tmp = new RFCFunction(this, Name, _timeOutSAP, _taskId);

            // The lookup runs a remote call, so the connection must already be open; without debug
            // no interface file is written.
            AddParametersAndTablesToUndefinedFunctionObject(ref tmp, Name, false);

            return tmp;
        }

        public RFCFunction CreateFunction(string Name, bool debug)
        {
            // Same as the overload above, except that debug mode writes the interface rows to a
            // temporary file.
            _debug = debug;

            Name = Name.ToUpper();
            RFCFunction tmp = new RFCFunction(this, Name, _timeOutSAP, _taskId);

            AddParametersAndTablesToUndefinedFunctionObject(ref tmp, Name, debug);

            return tmp;
        }

        public void Open()
        {
            // Three retries, each used only for timeout messages, mean at most four attempts with
            // two seconds between them.
            InternalOpen(true, 3);
        }

        /// <summary>
        /// Opens without load balancing. A failure is retried only when its upper-cased message
        /// contains one of the timeout spellings, after a two-second pause and with one fewer retry
        /// left. For example, tentativas 3 gives attempts at 3, 2, 1 and 0, and the last failure is
        /// logged and thrown. Other exceptions are wrapped first, keeping their message so the
        /// check still sees it.
        /// </summary>
        public void InternalOpen(bool retry, int tentativas)
        {
            ERPException ex = null;
            try
            {
                InternalOpen(false);
            }
            catch (ERPException erpEx)
            {
                ex = erpEx;
            }
            catch (Exception general)
            {
                ex = new ERPException(string.Format("Erro: '{0}' - StackTrace: '{1}'", general.Message + Environment.NewLine, general.StackTrace));
            }
            finally
            {
                if (ex != null)
                {
                    if ((retry) && (tentativas > 0) &&
                        ((ex.Message.ToUpper().Contains("TIMEOUT")) ||
                        (ex.Message.ToUpper().Contains("TIME OUT")) ||
                        (ex.Message.ToUpper().Contains("TIME_OUT")) ||
                        (ex.Message.ToUpper().Contains("TIMEDOUT")) ||
                        (ex.Message.ToUpper().Contains("TIMED OUT")) ||
                        (ex.Message.ToUpper().Contains("TIMED_OUT"))
                        )
                        )
                    {

                        ETLUtils.ETLWriteEventLogTask("PW.ETL", string.Format("Falha ao abrir conexão com o SAP. Tentativas restantes: '{0}' - Erro:'{1}'", tentativas, ex.Message), EventLogEntryType.Error, _taskId);
                        System.Threading.Thread.Sleep(2000);
                        InternalOpen(retry, tentativas - 1);
                    }
                    else
                    {
                        ETLUtils.ETLWriteEventLogTask("PW.ETL", string.Format("Falha ao abrir conexão com o SAP. Erro:'{0}'", ex.Message), EventLogEntryType.Error, _taskId);
                        throw ex;
                    }
                }
            }
        }

        public void Open(bool UseLoadBalancing)
        {
            // Unlike Open(), this path retries on any error, including missing logon fields, after
            // logging every failure.
            InternalOpen(UseLoadBalancing, true, 3);
        }

        /// <summary>
        /// Logs each failure with the retries left, then retries whatever the message; with 3
        /// retries it makes up to four attempts and throws the last error.
        /// </summary>
        private void InternalOpen(bool UseLoadBalancing, bool retry, int tentativas)
        {
            ERPException ex = null;
            try
            {
                InternalOpen(UseLoadBalancing);
            }
            catch (ERPException erpEx)
            {
                ex = erpEx;
            }
            catch (Exception general)
            {
                ex = new ERPException(string.Format("Erro: '{0}' - StackTrace: '{1}'", general.Message + Environment.NewLine, general.StackTrace));
            }
            finally
            {
                if (ex != null)
                {
                    ETLUtils.ETLWriteEventLogTask("PW.ETL", string.Format("Falha ao abrir conexão com o SAP. Tentativas restantes: '{0}' - Erro:'{1}'", tentativas, ex.Message), EventLogEntryType.Error, _taskId);

                    if ((retry) && (tentativas > 0))
                    {
                        System.Threading.Thread.Sleep(2000);
                        InternalOpen(UseLoadBalancing, retry, tentativas - 1);
                    }
                    else
                        throw ex;
                }
            }
        }

        /// <summary>
        /// For RFC only. A preset ConnectionString wins; otherwise a logon string is built from the
        /// properties and every required field must be non-blank, or an ERPException is thrown.
        /// With HttpSoap, this method does nothing.
        /// </summary>
        private void InternalOpen(bool UseLoadBalancing)
        {
            if (Protocol == ClientProtocol.RFC)
            {
                if (_connectionString.Trim().Equals(string.Empty))
                {
                    string conn = string.Empty;

					if (!UseLoadBalancing)
					{
                        if (!_userName.Trim().Equals(string.Empty) &&
                            !_password.Trim().Equals(string.Empty) &&
                            !Language.Trim().Equals(string.Empty) &&
                            !_client.Trim().Equals(string.Empty) &&
                            !_host.Trim().Equals(string.Empty)
                            )
                        {
                            // SystemNumber is an int, so system "00" is written as SYSNR=0.
                            conn = "USER=" + _userName + " PASSWD=" + _password + " LANG=" + Language + " CLIENT=" + _client + " SYSNR=" + _systemNumber + " ASHOST=" + _host;
						}
						else
						{
							throw new Zallavel.Software.ETL.EXT.Common.Extracao.ERPException("Nem todas as propriedades de logon estão definidas corretamente");
						}
					}
					else
					{
						if (!_userName.Trim().Equals(string.Empty) &&
							!_password.Trim().Equals(string.Empty) &&
							!Language.Trim().Equals(string.Empty) &&
							!_client.Trim().Equals(string.Empty) &&
							!_messageServer.Trim().Equals(string.Empty) &&
							!_sid.Trim().Equals(string.Empty) &&
							!_logonGroup.Trim().Equals(string.Empty)
						)
						{
                            // Load balancing swaps ASHOST and SYSNR for MSHOST, R3NAME and GROUP,
                            // which need the message server, SID and logon group.
                            conn = "USER=" + _userName + " PASSWD=" + _password + " LANG=" + Language + " CLIENT=" + _client + " MSHOST=" + _messageServer + " R3NAME=" + _sid + " GROUP=" + _logonGroup;

						}
						else
						{
							throw new Zallavel.Software.ETL.EXT.Common.Extracao.ERPException("Nem todas as propriedades de logon estão definidas corretamente");					
						}
					}

					// GUI and trace options are added only to built strings, never to a preset
					// connection string.
					if (_useGui)
					{
                        conn += " USE_SAPGUI=1 ";
					}

					if (_logging)
					{
                        conn += " TRACE=1 ";
					}

					InternalOpen(conn);
				}
				else
				{
					// After a successful open the used string is stored in ConnectionString, so
					// later Open() calls reuse it and ignore later changes to the logon
					// properties.
					InternalOpen(_connectionString);
				}
			}
		}


		/// <summary>
		///  Opens a connection using a connection string.
		/// </summary>
		/// <param name="ConnectionString">The connection string.</param>
		public void Open(string ConnectionString)
		{
			// Same timeout-only retry policy as Open(), with up to four attempts.
			InternalOpen(ConnectionString, true, 3);
		}

		/// <summary>
		/// Logs every failure, then retries after two seconds only when the message mentions a
		/// timeout and retries remain; otherwise it throws the error.
		/// </summary>
		private void InternalOpen(string ConnectionString, bool retry, int tentativas)
		{
			ERPException ex = null;
			try
			{
				InternalOpen(ConnectionString);
			}
			catch (ERPException erpEx)
			{
				ex = erpEx;
			}
			catch (Exception general)
			{
				ex = new ERPException(string.Format("Erro: '{0}' - StackTrace: '{1}'", general.Message + Environment.NewLine, general.StackTrace));
			}
			finally
			{
				if (ex != null)
				{
					ETLUtils.ETLWriteEventLogTask("PW.ETL", string.Format("Falha ao abrir conexão com o SAP. Tentativas restantes: '{0}' - Erro:'{1}'", tentativas, ex.Message), EventLogEntryType.Error, _taskId);
					if ((retry) && (tentativas > 0) &&
						((ex.Message.ToUpper().Contains("TIMEOUT")) ||
						 (ex.Message.ToUpper().Contains("TIME OUT")) ||
						  (ex.Message.ToUpper().Contains("TIME_OUT")) ||
						  (ex.Message.ToUpper().Contains("TIMEDOUT")) ||
						  (ex.Message.ToUpper().Contains("TIMED OUT")) ||
						  (ex.Message.ToUpper().Contains("TIMED_OUT"))
						  )
						)
					{
						System.Threading.Thread.Sleep(2000);
						InternalOpen(ConnectionString, retry, tentativas - 1);
					}
					else
						throw ex;
				}
			}
		}

		/// <summary>
		/// Opens or reuses a handle, then sets up this connection for the partner system: its code
		/// page, encoding, language, client and integer type. The last step registers the instance
		/// in the pool when pooling is on.
		/// </summary>
		private void InternalOpen(string ConnectionString)
		{
			if (Protocol == ClientProtocol.HttpSoap)
			{
				throw new Zallavel.Software.ETL.EXT.Common.Extracao.ERPException("Falha: não use uma seqüência de conexão enquanto ClientProtocol estiver definido como HttpSoap");
			}

			int oldHandle = 0;

			if (_connectionPooling)
			{
				// When several pooled instances match, the last one in the list that answers a
				// ping supplies the handle.
				lock (_connections)
				for (int i = 0; i < _connections.Count; i++)
				{
					R3Connection cidx = (R3Connection)_connections[i];
					if (cidx.ConnectionString.Equals(ConnectionString) && (cidx != this) && (cidx.RFCHandle > 0))
					{
						if (cidx.Ping())
						{
							oldHandle = cidx.RFCHandle;
						}
					}
				}
			}

			if (oldHandle == 0)
			{
				// A zero handle means the native open failed, and its error info gives the
				// exception text.
				RFCHandle = InteropFunctions.RfcOpenEx(ConnectionString, ref _errorInfo);
				if (RFCHandle == 0)
				{
					throw new Zallavel.Software.ETL.EXT.Common.Extracao.ERPException(_errorInfo.message);
				}

				// A string containing GETSSO2 returns right after opening, which skips the
				// attributes, code page, system info and pool registration below.
				if (ConnectionString.IndexOf("GETSSO2") >= 0)
				{
					return;
				}
			}
			else
			{
				RFCHandle = oldHandle;
			}

			InteropFunctions.RfcGetAttributes(RFCHandle, ref _attributes);

			// The real partner code page is preferred when the library reports one; otherwise the
			// nominal partner code page is used.
			if (_attributes.real_partner_codepage.Length > 0)
			{
				SetCodepage(_attributes.real_partner_codepage);
			}
			else
			{
				SetCodepage(_attributes.partner_codepage);
			}

			// Converts._encoding is static, so the connection opened last sets the encoding for
			// all conversions.
			Converts._encoding = _encoding;

			// Language and client are overwritten with the values the server reports.
			Language = _attributes.language;
            _client = _attributes.client;

			using (RFCFunction rfcsi = RFCStandardFunction.GetSystemInfoFunction(_isUnicode))
			{
				rfcsi.Connection = this;

				try
				{
					rfcsi.Execute();
				}
				catch (Exception exp)
				{
					throw new Zallavel.Software.ETL.EXT.Common.Extracao.ERPException("Erro ao recuperar informações sobre conexão RFC", exp);
				}

				// RFCStructure.IntegerType is static too, so it follows the connection opened
				// last.
				if (rfcsi.Imports["RFCSI_EXPORT"].ToStructure()["RFCINTTYP"].ToString() == "LIT")
				{
					_integerType = 1;
					RFCStructure.IntegerType = 1;
				}
				else
				{
					_integerType = 2;
					RFCStructure.IntegerType = 2;
				}
			}

			// The pool check reads the list without a lock; the add itself is locked and happens
			// only with pooling on.
			if (!_connections.Contains(this))
			{
				this.ConnectionString = ConnectionString;
				if (_connectionPooling) lock (_connections) _connections.Add(this);
			}
		}

		/// <summary>
		/// For RFC only: sends RFC_PING on the current handle with an empty parameter space and
		/// returns true only on RFC_OK. Any exception, including a failed allocation, turns into
		/// false, and HttpSoap always gives false, so pooling treats such connections as dead.
		/// </summary>
		public bool Ping()
		{
			if (Protocol == ClientProtocol.RFC)
			{

				try
				{
					// Must be thread-syncronized!
					// multiple concurrent calls with the same mConnectionID
					// can cause that the SAP liabrary crashes
					if (_multithreadingEnvironment)
					{
						Monitor.Enter(this);
					}

					int tHandle = InteropFunctions.RfcAllocParamSpace(0, 0, 0);
					if (tHandle == 0)
					{
						throw new Exception("unable to allocate ParamSpace");
					}

					StringBuilder error = new StringBuilder(50);
					int result = InteropFunctions.RfcCallReceiveExt(RFCHandle, tHandle, "RFC_PING", error);
					// The parameter space is freed before the result is checked.
					InteropFunctions.RfcFreeParamSpace(tHandle);
					_isBusy = false;
					return result == (int)RFC_RC.RFC_OK;

				}
				catch
				{
				}
				finally
				{
					if (_multithreadingEnvironment)
					{
						Monitor.Exit(this);
					}
				}
				return false;
			}
			else
				return false;
		}

		/// <summary>
		/// Sets only the static encoding used by Converts; this instance's IsUnicode and its own
		/// encoding stay as they were, and the next open overwrites the value.
		/// </summary>
		public void SetEncoding(System.Text.Encoding enc)
		{
			Converts._encoding = enc;
		}

		#endregion

		#region properties

		/// <summary>
		/// Client of logging SAP system '000'-'999'
		/// </summary>
		public string Client
		{
			// Replaced by the client reported by the server after each successful open.
			get
			{
				return _client;
			}
			set
			{
				_client = value;
			}
		}

		/// <summary>
		/// Gets or sets whether connection pooling is desired or not
		/// </summary>		
		public bool ConnectionPooling
		{
			// Must be set before opening for the instance to join the pool; Close reads it to
			// decide whether to look for another holder of the handle.
			get
			{
				return _connectionPooling;
			}
			set
			{
				_connectionPooling = value;
			}
		}

		/// <summary>
		/// Connection string: SAP libaiary style
		/// </summary>
		public string ConnectionString
		{
			get
			{
				return _connectionString;
			}
			// The open methods write the string they used here, so a value from the logon
			// properties stays in place and takes priority on later opens.
			set
			{
				_connectionString = value;
			}
		}

		/// <summary>
		/// Function name of dynamic ABAP function module
		/// </summary>
		public string DynamicABAPCustomFunction
		{
			get
			{
				return _dynamicABAPCustomFunction;
			}
			set
			{
				// Stored trimmed and upper-cased, so " rfc_x " becomes "RFC_X".
				_dynamicABAPCustomFunction = value.Trim().ToUpper();
			}
		}

		/// <summary>
		/// Host of logging SAP system (Mandatory)
		/// </summary>
		public string Host
		{
			get
			{
				return _host;
			}
			set
			{
				// Used only when a logon string is built without load balancing.
				_host = value;
			}
		}

		/// <summary>
		/// Web proxy (<computer name>:<port number>)
		/// </summary>
		public string HttpProxy
		{
			get
			{
				return _httpProxy;
			}
			set
			{
				_httpProxy = value;
			}
		}

		/// <summary>
		/// Password for web proxy authentication
		/// </summary>
		public string HttpProxyPassword
		{
			get
			{
				return _httpProxyPassword;
			}
			set
			{
				_httpProxyPassword = value;
			}
		}

		/// <summary>
		/// Logon user for web proxy authentication
		/// </summary>
		public string HttpProxyUserName
		{
			get
			{
				return _httpProxyUserName;
			}
			set
			{
				_httpProxyUserName = value;
			}
		}

		/// <summary>
		/// Timeout for HttpSoap communication with R/3
		/// </summary>
		public int HttpTimeout
		{
			get
			{
				return _httpTimeout;
			}
			set
			{
				_httpTimeout = value;
			}
		}

		/// <summary>
		/// URL of webservice for HttpSoap communication with R/3, e.g. <c>http://myhost:8090/sap/bc/soap/rfc</c>
		/// </summary>
		public string HttpUrl
		{
			get
			{
				return _httpUrl;
			}
			set
			{
				_httpUrl = value;
			}
		}

		/// <summary>
		/// Integer type of connected system.
		/// (zero means: determination not yet done).
		/// </summary>
		public int IntegerType
		{
			get
			{
				// 1 or 2 after a successful open, depending on the RFCINTTYP value.
				return _integerType;
			}
		}

		/// <summary>
		/// Is true when connection is busy.
		/// </summary>
		public bool IsBusy
		{
			get
			{
				return _isBusy;
			}
		}

		/// <summary>
		/// Is true when the connection is working in Unicode mode.
		/// </summary>
		public bool IsUnicode
		{
			get
			{
				return _isUnicode;
			}
		}

		/// <summary>
		/// Language of logging SAP system. Must be one of the following: "EN", "DE", "FR", "ES", "RU", "PT", "IS", "FI", "NO", "SV", "JA", "KO", "TH", "ZF", "ZH", "ZS", "ZT", "HE", "AR", "PL", "TR" 
		/// </summary>
		public string Language
		{
			get
			{
				return _language;
			}
			set
			{
				// Required to build a logon string, but replaced by the server's reported language
				// after each successful open.
				_language = value;
			}
		}

		/// <summary>
		/// Gets or sets whether RFC rfc_tracing are turned on or not
		/// </summary>		
		public bool Logging
		{
			get
			{
				return _logging;
			}
			set
			{
				// Adds TRACE=1 only to logon strings built from the properties.
				_logging = value;
			}
		}

		/// <summary>
		/// Logon group for using the SAP load balancing feature
		/// </summary>
		public string LogonGroup
		{
			get
			{
				return _logonGroup;
			}
			set
			{
				// Message server, logon group and SID are all required, and used only, when
				// opening with load balancing.
				_logonGroup = value;
			}
		}

		/// <summary>
		/// Message server for using the SAP load balancing feature
		/// </summary>
		public string MessageServer
		{
			get
			{
				return _messageServer;
			}
			set
			{
				_messageServer = value;
			}
		}

		/// <summary>
		/// Is true when running in an mutithreading environment.
		/// Set this to true if you want thread synchronization.
		/// </summary>
		public bool MultithreadingEnvironment
		{
			get
			{
				return _multithreadingEnvironment;
			}
			set
			{
				// Only Ping takes a lock when this is true; the other methods do not.
				_multithreadingEnvironment = value;
			}
		}

		/// <summary>
		/// Password in logging SAP system 
		/// </summary>

		public string Password
		{
			get
			{
				return _password;
			}
			set
			{
				_password = value;
			}
		}

		/// <summary>
		/// RFC or HttpSoap
		/// </summary>
		public ClientProtocol Protocol
		{
			get
			{
				return _protocol;
			}
			set
			{
				// HttpSoap makes Open(string) throw, and makes Open(), Close and Ping skip the
				// native library.
				_protocol = value;
			}
		}

		/// <summary>
		/// System identification (SID) for using the SAP load balancing feature
		/// </summary>
		public string SID
		{
			get
			{
				return _sid;
			}
			set
			{
				_sid = value;
			}
		}

		/// <summary>
		/// System number: '00'-'99'  (Mandatory)
		/// </summary>		
		public int SystemNumber
		{
			get
			{
				return _systemNumber;
			}
			set
			{
				// Stored as a number, so it is written into the logon string without leading
				// zeros.
				_systemNumber = value;
			}
		}

		/// <summary>
		/// Gets or sets whether SAP GUI will be used instead of the RFC Library
		/// </summary>		
		public bool UseGui
		{
			get
			{
				return _useGui;
			}
			set
			{
				// Adds USE_SAPGUI=1 only to logon strings built from the properties.
				_useGui = value;
			}
		}

		/// <summary>
		/// User in logging SAP system (Mandatory)
		/// </summary>
		public string UserName
		{
			get
			{
				return _userName;
			}
			set
			{
				_userName = value;
			}
		}

		#endregion
	}
}
