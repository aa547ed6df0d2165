using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;
using ICSharpCode.SharpZipLib.Zip;
using Zallavel.Software.ETL.EXT.Common.Extracao;
using Zallavel.Software.ETL.EXT.Common.SAPConnector30;
using Zallavel.Software.ETL.EXT.Common.SAPClasses;
using Zallavel.Software.ETL.EXT.Common.Connectors.WebService;
using Zallavel.Software.Framework.BaseClasses;
using Zallavel.Software.Framework.Server.BaseClasses;
using System.Web.Services.Description;
using System.Net;
using System.Security.Cryptography.X509Certificates;

namespace Zallavel.Software.ETL.EXT.Servers.Extracao {
    /// <summary>
    /// 
    /// class ExtracaoObject
    /// </summary>
    [ZallavelBusinessObject(typeof(ExtracaoObject))]
    public partial class ExtracaoObject : BusinessServer, IETLServer, IETLExternalMetods {

        /// <summary>
        /// This timeout is passed to every R3Connection the instance opens. It is read once per
        /// instance and falls back to 5 when the parameter is missing, zero or negative.
        /// </summary>
        private int _timeOutSap;

        /// <summary>
        /// Each construction queries the framework database for the SAP timeout, so creating an
        /// instance needs that database to be reachable.
        /// </summary>
        public ExtracaoObject() {
            InitializeComponent();
            GetSAPTimeOutParam();
        }

        public ExtracaoObject(System.ComponentModel.IContainer container) {
            container.Add(this);
            InitializeComponent();
            GetSAPTimeOutParam();
        }

        /// <summary>
        /// 
        /// method GetSAPTimeOutParam
		/// </summary>
        private void GetSAPTimeOutParam() {
            ServerDataAccess sda;
            ConnectionInfo connectionInfo;

            //Se conecta no banco do ETL.
            sda = new ServerDataAccess();
            // Loading the configuration and opening the connection sit outside the try, so a
            // failure here propagates out of the constructor instead of going to the event log.
            connectionInfo = DataUtils.LoadDatabaseConfiguration(EnvironmentInformation.FrameworkConnection);

            //Abre conexao com o banco de dados
            DataUtils.OpenDatabaseConnection(connectionInfo, sda);

            try {
                ParameterList ListParam = new ParameterList();
                //Carrega os parametros adicionais da extração.
                ListParam.AddParameter("ESP_PARAMNAME", Operator.Equal, "ETL_SAP_TIMEOUT");

                // Only the first row named ETL_SAP_TIMEOUT is used, and its ESP_VALUE must be
                // whole-number text for Convert.ToInt32.
                DataTable dtParams = sda.Select("ETL_SCHEDULER_LOG_PARAM", "SELECT ESP_VALUE FROM ETL_SCHEDULER_LOG_PARAM", ListParam);
                if (dtParams != null && dtParams.Rows != null && dtParams.Rows.Count > 0) {
                    _timeOutSap = Convert.ToInt32(dtParams.Rows[0]["ESP_VALUE"].ToString());
                }

                // Covers both a missing row, where the field is still 0, and a stored value of 0
                // or below.
                if (_timeOutSap <= 0) {
                    _timeOutSap = 5;
                }
            } catch (Exception ex) {

                string exMessage = ex.InnerException == null ? ex.Message : string.Format("{0}.{1}{2}.", ex.Message, Environment.NewLine, ex.InnerException.Message);
                string msgError = string.Format("Falha ao Buscar os Parametros de TimeOut para o SAP.{2} - Detalhes: {0}{2}Trace: {1}", exMessage, ex.StackTrace, Environment.NewLine);
                ETLUtils.ETLWriteEventLog("PW.ETL", msgError, EventLogEntryType.Error);

            }finally {
                sda.CloseConnection();
            }            
        }
        /// <summary>
        /// Compacta em um arquivo ZIP os arquivos do diretório da tarefa.
        /// </summary>
        /// <param name="taskId">The id of JobETL.</param>
        /// <param name="directory">The directory of files of the server.</param>
        /// <returns>Array de bytes do arquivo ZIP ou null caso não existam arquivos.</returns>
        public byte[] GetJobFiles(string taskId, string directory) {

            //Montando o caminho onde estão os arquivos

            string dir = directory;
            // Only an empty string falls back to a folder named after taskId under the process
            // working directory. A null directory throws at TrimEnd below.
            if (dir == string.Empty) {
                dir = Path.Combine(Environment.CurrentDirectory, taskId);
            }

            // colocando o separador de pastas de diretório no
            // final da string
            string basePath = dir.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            // busca todos os arquivos da pasta selecionada
            // que recebe as saídas do job
            string[] files = Directory.GetFiles(basePath, "*.*", SearchOption.TopDirectoryOnly);

            // An empty folder yields null rather than an empty archive. Subfolders are never
            // included.
            if (files.Length == 0) {
                return null;
            }

            MemoryStream memoryStream = new MemoryStream();

            // The archive is built entirely in memory, so the whole job folder must fit in RAM.
            using (ZipFile zipFile = new ZipFile(memoryStream)) {
                // basePath is stripped from each entry so the archive stores names relative to the
                // job folder. For example, C:\jobs\42\out.txt is stored as out.txt.
                zipFile.NameTransform = new ZipNameTransform(basePath);
                zipFile.BeginUpdate();

                // CommitUpdate runs in finally, so files added before a failure are still written
                // to the archive before the exception leaves the using block.
                try {

                    //percorrendo a lista de arquivos
                    foreach (string entry in files) {
                        //adiciona o arquivo no arquivo ZIP
                        zipFile.Add(entry);
                    }

                } finally {
                    // Ends the update.
                    zipFile.CommitUpdate();
                }
            }

            // MemoryStream.ToArray still returns the bytes after the stream is closed, so reading
            // them after the ZipFile is disposed is valid.
            return memoryStream.ToArray();
        }

        /// <summary>
        /// Lists every IETLConnector type found in the connector assemblies stored in
        /// PWF_ASM_COMMON. The result can be partial, because an assembly that fails to load or
        /// instantiate is traced and skipped.
        /// </summary>
        public ETLConnectorInfoList GetConnectorsList() {
            ServerDataAccess sda;
            ConnectionInfo connectionInfo;

            //Se conecta no banco do ETL.
            sda = new ServerDataAccess();
            connectionInfo = DataUtils.LoadDatabaseConfiguration(EnvironmentInformation.FrameworkConnection);

            //Abre conexao com o banco de dados
            DataUtils.OpenDatabaseConnection(connectionInfo, sda);

            try {
                ETLConnectorInfoList connectorList = new ETLConnectorInfoList();
                //Monta o nome dos conectores a serem consultados e seus respectivos assemblys
                string connFilter = "Zallavel.Software.ETL.EXT.Common.Connectors.%";

                ParameterList ListParam = new ParameterList();

                //Carrega o filtro do nome dos assemblys dos conectores.
                ListParam.AddParameter("ACM_FILENAME", Operator.Like, connFilter);

                // The trailing % makes this a prefix match on ACM_FILENAME.
                DataTable dtAssemblys = sda.Select("PWF_ASM_COMMON", "SELECT ACM_FILENAME, ACM_IMAGE FROM PWF_ASM_COMMON", ListParam);

                foreach (DataRow row in dtAssemblys.Rows) {
                    // The try covers the whole assembly, so an exception from one type also drops
                    // the types after it in the same assembly.
                    try {
                        //Converte a imagem byte[] para FileInformation
                        FileInformation asmFileInformation = FileInformation.LoadFileInformation((byte[])row["ACM_IMAGE"]);

                        //Carrega o assembly na memória
                        Assembly asm = Assembly.Load(asmFileInformation.AssemblyStream);
                        Type[] eTypes = asm.GetTypes();
                        foreach (Type eType in eTypes) {
                            // Interfaces are matched by simple name only, not by full name.
                            Type is_ETLConnectorInterface = eType.GetInterface(typeof(IETLConnector).Name);
                            if (is_ETLConnectorInterface != null) {

                                //Passo obrigatorio para capturar a decrição do conector, que está na classe base(BUG, faz), com o objeto criado a descrição deixa de ser nula
                                object Instance_ETLConnector = asm.CreateInstance(eType.FullName);
                                // CreateInstance uses the public parameterless constructor. A type
                                // without one throws MissingMethodException, which ends up as a
                                // trace entry. The key stored is the assembly full name plus the
                                // type full name.
                                connectorList.AddConnectorInfo(eType.Assembly.FullName, eType.FullName, (Instance_ETLConnector as IETLConnector).GetConnectorDescription());
                            }
                        }
                    } catch (Exception e) {
                        TraceServer.Trace(ApplicationParams, Zallavel.Software.Framework.BaseClasses.Utils.TraceLevels.Logon, "PW.ETL", string.Format("Erro ao carregar assembly ({0}): {1}", row["ACM_FILENAME"], e.Message), e.StackTrace);
                    }
                }
                return connectorList;

            }finally {
                sda.CloseConnection();
            }
        }

        /// <summary>
        /// A formula that fails to compile is not an exception: Compile returns false and the
        /// compiler messages come back in errorCode. Only failures around compilation are rethrown,
        /// as a plain Exception whose message carries the original message and stack trace.
        /// </summary>
        public bool CompileFormula(string formulaCode, out string finalCode, out string errorCode, string sessionId) {
            base.InitSession(sessionId);

            ETLTranformationFormula f = new ETLTranformationFormula(formulaCode);

            bool result;
            try {
                f.FrameServer = (Zallavel.Software.Framework.BaseInterfaces.IFrameworkServer)Zallavel.Software.Framework.BaseClasses.Activator.GetObject(typeof(Zallavel.Software.Framework.BaseInterfaces.IFrameworkServer), Utils.GetServiceAddress(FrameworkHost, "ZallavelFramework.soap"));

                result = f.Compile();
                finalCode = f.FullCode;
                errorCode = f.Errors;
                return result;
            }catch (Exception ex) {
                string exMessage = ex.InnerException == null ? ex.Message : string.Format("{0}.{1}{2}.", ex.Message, Environment.NewLine, ex.InnerException.Message);
                string msgError = string.Format("Falha ao compilar fórmula.{2}Detalhes: {0}{2}Trace: {1}", exMessage, ex.StackTrace, Environment.NewLine);

                throw new Exception(msgError);
            }

        }

        /// <summary>
        /// This method is used to get a DataTable from a SqlDataReader
        /// and is this schema is represented in the SQL schema of the
        /// client.
        /// </summary>
        /// <param name="ReaderSchemaTable">The DataTable corresponding to the SQL schema of the client.</param>
        /// <returns>It returns a DataTable.</returns>
        protected DataTable GetReaderTable(DataTable ReaderSchemaTable) {
            DataTable table = new DataTable();

            foreach (DataRow row in ReaderSchemaTable.Rows) {
                string columnName = Convert.ToString(row["ColumnName"]); 

                // When a result repeats a column name, such as two ID columns from a join, only
                // the first is kept. InternalSelect then fills it from the first reader column of
                // that name.
                if (!table.Columns.Contains(columnName)) {
                    Type columnType = (Type)row["DataType"];
                    DataColumn col = new DataColumn(columnName, columnType);
                    table.Columns.Add(col);
                }
            }

            return table;
        }

        protected DataTable InternalSelect(ServerDataAccess sda, string sqlQuery, bool structOnly) {

            using (DbCommand cmd = sda.CreateCommand(sqlQuery)) {

                // CommandBehavior.CloseConnection ties the connection's lifetime to the reader.
                // This is why the Select overloads that call this method never close sda
                // themselves, in either mode.
                using (DbDataReader dr = cmd.ExecuteReader(CommandBehavior.CloseConnection)) {
                    //Pega o schema da table que representa o banco de dados do cliente.
                    DataTable dtResult = GetReaderTable(dr.GetSchemaTable());

                    //Fecha o reader somente para pegar o schema criado acima.
                    if (structOnly) {
                        dr.Close();
                    } else {
                        try {
                            //Pega os dados esperados pelo SELECT.
                            if (dr.HasRows) {
                                while (dr.Read()) {
                                    DataRow row = dtResult.NewRow();
                                    //Atribuindo as colunas aos valores selecionados do banco de dados do client.
                                    foreach (DataColumn dColumn in dtResult.Columns) {
                                        // Values are copied by column name, so DBNull from the
                                        // database stays DBNull in the row.
                                        row[dColumn.ColumnName] = dr[dColumn.ColumnName];
                                    }
                                    dtResult.Rows.Add(row);
                                }
                            }
                        } finally {
                            dr.Close();
                        }
                    }
                    // A DataTable with an empty TableName cannot be serialized as XML. The
                    // fallback name keeps the result transferable.
                    if (dtResult.TableName == string.Empty) dtResult.TableName = "dtResult";
                    return dtResult;
                }
            }
        }

        public DataTable Select(ETLDatabaseType dbType, string connectionString, string selectCommand) {

            // The conversion goes through the integer value, so ETLDatabaseType and DatabaseType
            // must keep the same number for each database.
            DatabaseType dbtype = (DatabaseType)Convert.ToInt32(dbType);

            return Select(dbtype, connectionString, selectCommand);
        }

        private DataTable Select(DatabaseType dbType, string connectionString, string selectCommand) {

            ServerDataAccess sda;
            sda = new ServerDataAccess();

            DataUtils.OpenDatabaseConnection(dbType, connectionString, sda);

            // The connection opened here is closed by InternalSelect when its reader closes.
            DataTable dataTable = InternalSelect(sda, selectCommand, false);
            return dataTable;
        }
        /// <summary>
        /// This method is used to get the a DataTable with the result of a query.
        /// </summary>
        /// <param name="connectionFile">The connection file of database, which will be utilized to connect on database.</param>
        /// <param name="selectCommand">The query command.</param>
        /// <remarks>This method is used by "ServerUtils.SelectDatabase".</remarks>
        /// <returns> A DataTable with the result of the query.</returns>
        public DataTable Select(string connectionFile, string selectCommand) {
            return Select(connectionFile, selectCommand, false);
        }
        /// <summary> 
        /// This method is used to get the DataTable structure of the query.
        /// </summary>
        /// <param name="connectionFile">The connection file of database, which will be utilized to connect on database.</param>
        /// <param name="selectCommand">The query command.</param>
        /// <remarks>This method is used by "ServerUtils.SelectDatabaseStructure".</remarks>
        /// <returns> The DataTable containing the structure of results of the query.</returns>
        public DataTable Select(string connectionFile, string selectCommand, bool structOnly) {
            ServerDataAccess sda;
            sda = new ServerDataAccess();
            ConnectionInfo connectionInfo;

            // The connection name is always lowered before LoadDatabaseConfiguration receives it,
            // here and in the methods below.
            connectionInfo = DataUtils.LoadDatabaseConfiguration(connectionFile.ToLower());

            DataUtils.OpenDatabaseConnection(connectionInfo, sda);
            return InternalSelect(sda, selectCommand, structOnly);
        }
        /// <summary>
        ///  Test connection with database.
        /// </summary>
        /// <param name="connectionFile">The connection file of database, which will be utilized to connect on database.</param>
        /// <remarks>This method is used by "ServerUtils.TestDatabaseConnection".</remarks>
        /// <returns>True caso a conexão seja aberta com sucesso.</returns>

        public bool TestDatabaseConnection(string connectionFile) {
            bool success = false;
            ServerDataAccess sda;
            sda = new ServerDataAccess();
            ConnectionInfo connectionInfo;

            connectionInfo = DataUtils.LoadDatabaseConfiguration(connectionFile.ToLower());

            DataUtils.OpenDatabaseConnection(connectionInfo, sda);
            // Returns false only when OpenDatabaseConnection returns without connecting. If
            // opening throws, the exception reaches the caller.
            if (sda.Connected) {
                success = true;
                sda.CloseConnection();
            }
            return success;
        }
        /// <summary>
        ///  Recupera o tipo da conexão, chama TAG "dbType" no XML
        /// </summary>
        /// <param name="connectionFile">The connection file of database, which will be utilized to connect on database.</param>
        /// <returns>Tipo de conexão do banco no Client.</returns>

        public string GetDatabaseTypeFromConnection(string connectionFile) {

            ConnectionInfo connectionInfo = DataUtils.LoadDatabaseConfiguration(connectionFile.ToLower());

            return connectionInfo.DatabaseType.ToString();
        }
        /// <summary>
        ///  Recupera o nome da conexão
        /// </summary>
        /// <param name="connectionFile">The connection file of database, which will be utilized to connect on database.</param>
        /// <returns>Nome da conexão do banco no Client.</returns>
        public string GetDatabaseNameFromConnection(string connectionFile) {

            ConnectionInfo connectionInfo = DataUtils.LoadDatabaseConfiguration(connectionFile.ToLower());

            // Only SQL Server and Oracle have a name; every other type yields an empty string.
            switch (connectionInfo.DatabaseType) {
                case DatabaseType.Mssql:
                    return connectionInfo.DatabaseName;
                case DatabaseType.Oracle:
                    // For Oracle, an empty database name falls back to the user name, which in
                    // Oracle is also the user's own schema.
                    if (connectionInfo.DatabaseName == string.Empty) return connectionInfo.Username;
                    return connectionInfo.DatabaseName;
                default:
                    return string.Empty;
            }
        }
        /// <summary>
        ///  Recupera a estrutura da tabela
        /// </summary>
        /// <param name="connectionFile">The connection file of database, which will be utilized to connect on database.</param>
        /// <param name="schemaName">Shema name of table.</param>
        /// <returns>Estrutura da tabela.</returns>
        public DataTable GetDatabaseSchema(string connectionFile, string schemaName) {
            // Lists the tables of the connection and, except for ODBC, its views, merged into one
            // table sorted by TABLE_NAME.
            ServerDataAccess sda;
            sda = new ServerDataAccess();
            ConnectionInfo connectionInfo;

            connectionInfo = DataUtils.LoadDatabaseConfiguration(connectionFile.ToLower());

            DataUtils.OpenDatabaseConnection(connectionInfo, sda);

            string[] tableFilter;
            string[] viewFilter;
            string viewColumnSchemaAux = "TABLE_NAME";


            // Each array is the restriction list for ADO.NET GetSchema, where a null entry means
            // no filter at that position. The all-null arrays for SQL Server and MySQL therefore
            // return every table and view the login can see.
            switch (connectionInfo.DatabaseType) {
                case DatabaseType.Mssql:
                    tableFilter = new string[4];
                    viewFilter = new string[3];
                    break;

                case DatabaseType.MySql:
                    tableFilter = new string[3];
                    viewFilter = (string[])tableFilter.Clone();
                    break;

                case DatabaseType.Oracle:
                    string oSchema = connectionInfo.Username;
                    if (connectionInfo.DatabaseName != string.Empty) {
                        oSchema = connectionInfo.DatabaseName;
                    }
                    if (schemaName != string.Empty) {
                        oSchema = schemaName;
                    }
                    // Schema precedence is schemaName, then DatabaseName, then the user name. It
                    // is uppercased because Oracle stores unquoted identifiers in upper case, so
                    // schemaName 'hr' filters on owner 'HR'.
                    tableFilter = new string[] { oSchema.ToUpper(), null };
                    viewFilter = (string[])tableFilter.Clone();
                    // Oracle's Views collection holds the view name in VIEW_NAME instead of
                    // TABLE_NAME.
                    viewColumnSchemaAux = "VIEW_NAME";

                    break;

                case DatabaseType.ODBC:
                    // ODBC filters only on the second position, using the connection's user name.
                    tableFilter = new string[] { null, connectionInfo.Username, null, null };
                    viewFilter = (string[])tableFilter.Clone();
                    break;
                default:
                    tableFilter = new string[2];
                    viewFilter = (string[])tableFilter.Clone();
                    break;
            }

            DataTable allSchemasTable = sda.Connection.GetSchema("Tables", tableFilter);
            if (connectionInfo.DatabaseType != DatabaseType.ODBC) {

                try {
                    // Added view rows fill only TABLE_NAME, and their other columns stay DBNull.
                    // Any failure while reading views is swallowed, so the result then holds
                    // tables only.
                    DataTable viewSchemasTable = sda.Connection.GetSchema("Views", viewFilter);

                    foreach (DataRow viewRow in viewSchemasTable.Rows) {
                        DataRow row = allSchemasTable.NewRow();
                        row["TABLE_NAME"] = viewRow[viewColumnSchemaAux];
                        allSchemasTable.Rows.Add(row);
                    }
                } catch { }
            }
            sda.CloseConnection();

            // ToTable on the sorted view returns a new table in sorted order.
            allSchemasTable.DefaultView.Sort = "TABLE_NAME";
            return allSchemasTable.DefaultView.ToTable();
        }
        /// <summary>
        ///  Recupera a estrutura da tabela
        /// </summary>
        /// <param name="tableName">Nome da Table.</param>
        /// <returns>DataTable da tabela.</returns>
        public DataTable GetTableStructure(string tableName) {


            ServerDataAccess sda;
            sda = new ServerDataAccess();

            ConnectionInfo connectionInfo = DataUtils.LoadDatabaseConfiguration(EnvironmentInformation.FrameworkConnection);
            DataUtils.OpenDatabaseConnection(connectionInfo, sda);
            try {
                return sda.GetTableStructure(tableName);
            } finally {
                sda.CloseConnection();
            }
        }
        /// <summary>
        ///  Recupera dados de uma determinada tabela
        /// </summary>
        /// <param name="connectionFile">The connection file of database, which will be utilized to connect on database.</param>
        /// <param name="tableName">Nome da Table.</param>
        /// <param name="schemaName">Shema name of table.</param>
        /// <returns>DataTable dados da tabela.</returns>
        public DataTable GetTableSchema(string connectionFile, string tableName, string schemaName) {
            ServerDataAccess sda;
            sda = new ServerDataAccess();
            ConnectionInfo connectionInfo;

            connectionInfo = DataUtils.LoadDatabaseConfiguration(connectionFile.ToLower());

            DataUtils.OpenDatabaseConnection(connectionInfo, sda);

            string[] filters;

            // Oracle restrictions are owner, table and column. The other providers put the table
            // name in third position, after catalog and schema, with null meaning no filter.
            if (connectionInfo.DatabaseType == DatabaseType.Oracle) {
                string oSchema = connectionInfo.Username;
                if (connectionInfo.DatabaseName != string.Empty) {
                    oSchema = connectionInfo.DatabaseName;
                }
                if (schemaName != string.Empty) {
                    oSchema = schemaName;
                }
                filters = new string[] { oSchema.ToUpper(), tableName, null };
            } else {
                filters = new string[] { null, null, tableName };

            }

            DataTable allSchemasTable = sda.Connection.GetSchema("Columns", filters);
            sda.CloseConnection();

            //if necessário para remoção desnecessária da coluna REMARKS gera conflito ao momento do mapeamento do campo em tela, a mesma aparece como nova opção.

            if (allSchemasTable.Columns.Contains("REMARKS")) allSchemasTable.Columns.Remove("REMARKS");

            // Sorting needs both TABLE_NAME and COLUMN_NAME in the provider's Columns collection.
            // DataView.Sort throws if either is missing.
            allSchemasTable.DefaultView.Sort = "TABLE_NAME, COLUMN_NAME";

            return allSchemasTable.DefaultView.ToTable();

        }

        /// <summary>
        /// Recupera os usuários de determinado banco de dados  
        /// </summary>
        /// <param name="connectionFile">The connection file of database, which will be utilized to connect on database.</param>
        /// <returns>DataTable contendo informações se usuários de determinado banco de dados.</returns>
        public DataTable GetSchemas(string connectionFile) {

            ServerDataAccess sda;
            sda = new ServerDataAccess();
            ConnectionInfo connectionInfo;

            connectionInfo = DataUtils.LoadDatabaseConfiguration(connectionFile.ToLower());

            DataUtils.OpenDatabaseConnection(connectionInfo, sda);
            DataTable allSchemasTable = sda.Connection.GetSchema("Users");
            sda.CloseConnection();
            return allSchemasTable;
        }


        /// <summary>
        /// Pesquisa as funções do SAP de acordo com o parametro de busca
        /// </summary>
        /// <param name="SAPConnectionString">Parâmetros de conexão com o SAP.</param>
        /// <param name="searchStr">Nome da função a ser pesquisada.</param>
        /// <returns>DataTable contendo as funções pesquisadas.</returns>
        public DataTable SearchSAPRFC(string SAPConnectionString, string searchStr) {
            DataTable dtFunctions = new DataTable("FUNCTIONS");
            // The connection string picks the client. Containing LOADBALANCE selects
            // SapConnection; otherwise R3Connection is used with _timeOutSap. String.Contains is
            // case-sensitive, so 'loadbalance' does not count.
            bool loadBalance = SAPConnectionString.Contains("LOADBALANCE");

            try {
                //Cria uma tabela de funções que foram pesquisadas
                if (loadBalance) {
                    // Both branches must return FUNCNAME and STEXT columns, so callers always see
                    // the same shape.
                    dtFunctions.Columns.Add("FUNCNAME", typeof(string));
                    dtFunctions.Columns.Add("STEXT", typeof(string));

                    SapConnection cn = new SapConnection(SAPConnectionString);

                    using (cn) {
                        cn.Open(string.Empty);
                        // Cria um novo comando para efetuar a busca das funções
                        try {
                            SapSession session = new SapSession(cn);
                            SapCommand cmd = new SapCommand("RFC_FUNCTION_SEARCH", cn);

                            cmd.Parameters.Add("FUNCNAME", this.AdjustSAPSearch(searchStr));
                            session.StartSession();
                            DataSet rs = cmd.ExecuteDataSet();
                            session.EndSession();

                            //Pega as funções retornadas do comando
                            if (rs.Tables.Count != 0) {
                                DataTable dtTemp = rs.Tables["FUNCTIONS"];
                                foreach (DataRow rowTemp in dtTemp.Rows) {
                                    DataRow row = dtFunctions.NewRow();
                                    row["FUNCNAME"] = rowTemp["FUNCNAME"];
                                    row["STEXT"] = rowTemp["STEXT"];
                                    dtFunctions.Rows.Add(row);
                                }
                            }
                        } finally {
                            cn.Dispose();
                        }
                    }
                } else {
                    //Abre uma nova conexão com o Erp
                    R3Connection con = new R3Connection(SAPConnectionString, _timeOutSap, string.Empty);
                    con.Open();
                    try {
                        //Invoca a RFC do SAP que pesquisa funções
                        RFCFunction rfcRFCSearch = con.CreateFunction("Rfc_Function_Search");
                        rfcRFCSearch.Exports["FUNCNAME"].ParamValue = AdjustSAPSearch(searchStr);
                        rfcRFCSearch.Execute();

                        //Pega a tabela das funções chamada "Functions"
                        dtFunctions = rfcRFCSearch.Tables["Functions"].ToADOTable(new string[] { "FUNCNAME", "STEXT" });
                    } finally {
                        con.Close();
                    }

                }
            } catch (ERPException ex) {
                // SAP reports a search with no hits as an error containing NO_FUNCTION_FOUND. It
                // is turned into an empty two-column table, so the caller does not see an error.
                if (ex.Message.Contains("NO_FUNCTION_FOUND")) {
                    dtFunctions = new DataTable();
                    dtFunctions.Columns.Add("FUNCNAME", typeof(string));
                    dtFunctions.Columns.Add("STEXT", typeof(string));
                } else {
                    //exibe a mensagem de erro do ERP
                    throw new ApplicationException(string.Format("O ERP retornou a seguinte mensagem de erro: {0}", ex.Message));
                }
            } catch (Exception ex) {
                // Every other failure is rethrown as ApplicationException carrying only the
                // message, without the original exception as inner.
                throw new ApplicationException(string.Format("Ocorreu o seguinte erro ao pesquisar as funções: {0}", ex.Message));
            }

            return dtFunctions;
        }

        /// <summary>
        ///  Ajusta a string para que a pesquisa das RFCs possa trazer dados precisos.
        /// </summary>
        /// <param name="value">Nome da RFC a ser pesquisada.</param>
        /// <returns>String com adição de asterisco caso ele não esteja presente em uma das extremidades.</returns>
        private string AdjustSAPSearch(string value) {

            // SAP function search uses * as its wildcard. 'Z_READ' becomes 'Z_READ*' for a prefix
            // search, 'Z%READ%' becomes 'Z*READ*', and '*READ' is left as is. Null and empty pass
            // through unchanged.
            if (!string.IsNullOrEmpty(value)) {
                if (value.Contains("%")) {
                    value = value.Replace('%', '*');
                } else {
                    if (!value.Contains("*")) {
                        value += "*";
                    }
                }
            }
            return value;
        }

        /// <summary>
        /// Testa a conexão com o Erp
        /// </summary>
        /// <param name="SAPConnectionString">Parâmetros de conexão com o SAP</param>
        /// <returns>Booleano True em caso de sucesso na conexão.</returns>
        public bool TestConnectionSAPRFC(string SAPConnectionString) {
            // This never returns false. Success yields true and any failure surfaces as an
            // exception: wrapped in ApplicationException for load balancing, unwrapped for
            // R3Connection.
            bool result = false;

            //Caso o parametro seja do tipo LoadBalance
            bool loadBalance = SAPConnectionString.Contains("LOADBALANCE");
            if (loadBalance) {
                //Abre uma nova conexão com o Erp
                SapConnection con = new SapConnection(SAPConnectionString);
                try {
                    using (con) {
                        con.Open(string.Empty);
                        result = true;
                        con.Dispose();
                    }
                } catch (Exception ex) {
                    throw new ApplicationException(string.Format("Ocorreu o seguinte erro ao testar a conexão com o SAP: {0}", ex.Message));
                } finally {
                    con.Dispose();
                }
            } else {

                //Abre uma nova conexão com o Erp
                using (R3Connection con = new R3Connection(SAPConnectionString, _timeOutSap, string.Empty)) {

                    try {
                        con.Open();
                        result = true;
                    } finally {
                        con.Close();
                    }

                }
            }
            return result;
        }

        /// <summary>
        /// Recupera as informações da tag XML detalheLog
        /// </summary>
        /// <param name="SCD_TASKID">Identificador da tarefa gerada pelo Job </param>
        /// <param name="sessionID">Sessão do server atual</param>
        /// <returns>Dataset contendo informações de log das etapas realizaas</returns>
        public ETLLogDetailDataSet GetLoadDetail(string SCD_TASKID, string sessionID) {
            InitSession(sessionID);

            ETLLogDetailDataSet loadDetailDataSet = new ETLLogDetailDataSet();

            // Cleared first so a filter left by an earlier call on the same business object is not
            // combined with this task's filter.
            boETLSchedulerJobLog.ParameterList.Clear();
            boETLSchedulerJobLog.ParameterList.AddParameter("SCD_TASKID", Operator.Equal, SCD_TASKID);

            loadDetailDataSet.Merge(boETLSchedulerJobLog.GetRecords());

            return loadDetailDataSet;

        }
        /// <summary>
        /// Recupera as informações de erros/Observações da tarefa iniciada
        /// </summary>
        /// <param name="SCD_TASKID">Identificador da tarefa gerada pelo Job </param>
        /// <param name="sessionID">Sessão do server atual</param>
        /// <returns>Dataset contendo informações de erro/observações</returns>
        public ETLLogErrosDataSet GetLoadErros(string SCD_TASKID, string sessionID) {
            InitSession(sessionID);

            ETLLogErrosDataSet loadErrosDataSet = new ETLLogErrosDataSet();

            boETLSchedulerJobErrosLog.ParameterList.Clear();
            boETLSchedulerJobErrosLog.ParameterList.AddParameter("SCD_TASKID", Operator.Equal, SCD_TASKID);

            loadErrosDataSet.Merge(boETLSchedulerJobErrosLog.GetRecords());

            return loadErrosDataSet;
        }



        /// <summary>
        /// Runs functionName without setting any input and reads its VERSAO import parameter. It
        /// returns '1.0' when the function has no such parameter, and the last one wins if several
        /// appear.
        /// </summary>
        public string GetVersionMapSAP(string SAPConnectionString, string functionName) {

            string retVersionMap = "1.0";

            using (R3Connection con = new R3Connection(SAPConnectionString, _timeOutSap, string.Empty)) {
                //Abre uma nova conexão com o Erp
                con.Open();
                try {
                    using (RFCFunction fn = con.CreateFunction(functionName)) {
                        fn.Execute();
                        foreach (RFCParameter expVersao in fn.Imports) {
                            if (expVersao.Name == "VERSAO") {
                                retVersionMap = expVersao.ParamValue.ToString();
                            }
                        }

                    }
                } finally {
                    con.Close();
                }
            }
            return retVersionMap;
        }

        /// <summary>
        /// Descobre os campos de uma RFC
        /// </summary>
        /// <param name="SAPConnectionString">string com as informações do sistema remoto</param>
        /// <param name="functionName">string com o nome da RFC no sistema remoto</param>
        /// <returns>DataTable com os campos da RFC</returns>
        public DataTable GetSAPRFCFields(string SAPConnectionString, string functionName) {
            // Each row is (table, field, false, type, length), matching the column order of
            // GetConnectorFieldsTable. The third value is always false here.
            DataTable dtFunctions = ETLDataUtils.GetConnectorFieldsTable();
            bool loadBalance = SAPConnectionString.Contains("LOADBALANCE");

            if (loadBalance) {
                SapConnection cn = new SapConnection(SAPConnectionString);

                try {
                    using (cn) {
                        cn.Open(string.Empty);

                        SapSession session = new SapSession(cn);
                        SapCommand cmd = new SapCommand(functionName, cn);

                        session.StartSession();
                        //busca os parametros da função
                        dtFunctions = cmd.GetParamsFunction();

                        // In this branch dtFunctions comes from GetParamsFunction. The rows added
                        // below assume the same five-column layout.
                        DataSet rsFunctions = cmd.ExecuteDataSet();
                        session.EndSession();

                        if (rsFunctions.Tables.Count != 0) {
                            foreach (DataTable dtTable in rsFunctions.Tables) {
                                foreach (DataColumn dcTable in dtTable.Columns) {
                                    dtFunctions.Rows.Add(new object[] { dtTable.TableName, dcTable.ColumnName, false, dcTable.DataType.ToString(), dcTable.MaxLength });
                                }
                            }
                        }
                        cn.Dispose();
                    }
                } catch (Exception ex) {
                    throw new ApplicationException(string.Format("Ocorreu o seguinte erro ao os campos das tabelas da função: {0} - {1}", functionName, ex.Message));
                } finally {
                    cn.Dispose();
                }
            } else {
                //Busca funções de acordo com o tipo de conexão informada
                using (R3Connection con = new R3Connection(SAPConnectionString, _timeOutSap, string.Empty)) {
                    con.Open();
                    try {
                        //Abre uma nova conexão com o Erp
                        using (RFCFunction fn = con.CreateFunction(functionName)) {

                            //Pega os parametros de entrada e atualiza a tabela dtFunctions criado acima
                            foreach (RFCParameter item in fn.Exports) {
                                // Export parameters have no table of their own, so they are
                                // grouped under the fixed label 'Parâmetros da função' in the
                                // table column.
                                dtFunctions.Rows.Add(new object[] { "Parâmetros da função", item.Name, false, item.Type.ToString(), item.Length });
                            }

                            //Pega as colunas de cada tabela e atualiza a tabela dtFunctions criado acima
                            foreach (RFCTable rfcTable in fn.Tables) {
                                foreach (RFCTableColumn rfcCol in rfcTable.Columns) {
                                    dtFunctions.Rows.Add(new object[] { rfcTable.Name, rfcCol.Name, false, rfcCol.Type.ToString(), rfcCol.Length });
                                }
                            }
                        }
                    } finally {
                        con.Close();
                    }
                }
            }

            return dtFunctions;
        }

        public List<string> GetServerConnections() {
            List<string> listConnectionName = new List<string>();

            // Returns connection names without the .xml extension from the top level of the
            // connections folder, sorted with the default culture-aware string comparison.
            foreach (string fileName in Directory.GetFiles(Utils.GetConnectionsDirectory(), "*.xml", SearchOption.TopDirectoryOnly))
                listConnectionName.Add(Path.GetFileNameWithoutExtension(fileName));

            // ordena a lista por ordem alfabética
            listConnectionName.Sort();

            return listConnectionName;
        }

        public string GetFrameworkConnection() {
            return EnvironmentInformation.FrameworkConnection;
        }

        public DriveInfo[] GetDriversServer(string sessionID) {
            InitSession(sessionID);

            DriveInfo[] allDrivers = null;
            // variável com o endereço do servidor
            string host = FrameworkHost.Substring(0, FrameworkHost.IndexOf(':')).ToUpper();

            // The host above expects FrameworkHost as host:port and keeps the part before the
            // first ':' for messages, so 'srv01:8080' gives 'SRV01'. A value without ':' makes
            // Substring throw ArgumentOutOfRangeException. The same expression is used by the file
            // methods below.
            try {
                allDrivers = DriveInfo.GetDrives();
                return allDrivers;
            } catch (UnauthorizedAccessException ex) {
                ETLUtils.ETLWriteEventLog("PW.ETL", ex.Message, EventLogEntryType.Error);
                throw new ApplicationException(string.Format("Não foi possível listar os diretórios do servidor: {0}." + Environment.NewLine + "Acesso Negado", host), ex);
            } catch (Exception ex) {
                ETLUtils.ETLWriteEventLog("PW.ETL", ex.Message, EventLogEntryType.Error);
                throw new ApplicationException(string.Format("Não foi possível listar os diretórios do servidor: {0}.", host), ex);
            }
        }

        /// <summary>
        /// Returns the subfolders of folderSelected, or null when the folder does not exist.
        /// </summary>
        public DirectoryInfo[] GetFoldersServer(string folderSelected, string sessionID) {
            InitSession(sessionID);
            //variável com o endereço do diretório na aplicação onde será feita o tratamento
            DirectoryInfo dirServer = null;
            //variável que irá receber todos os diretórios a partir do caminho indicado
            DirectoryInfo[] allFolders = null;
            //variável com o endereço do servidor
            string host = FrameworkHost.Substring(0, FrameworkHost.IndexOf(':')).ToUpper();
            try {
                //Caso o diretório já existir será carregado o caminho informado
                if (Directory.Exists(folderSelected)) {
                    // CreateDirectory on an existing folder creates nothing and just returns its
                    // DirectoryInfo.
                    dirServer = Directory.CreateDirectory(folderSelected);
                    allFolders = dirServer.GetDirectories();
                }
            } catch (UnauthorizedAccessException ex) {
                ETLUtils.ETLWriteEventLog("PW.ETL", ex.Message, EventLogEntryType.Error);
                // An error on a path whose full name ends in a backslash, such as a drive root
                // C:\, is only logged and null is returned. Any other path rethrows.
                if (dirServer == null || !dirServer.FullName.EndsWith(@"\")) throw new ApplicationException(string.Format("Acesso negado ao diretório selecionado." + Environment.NewLine + "Servidor: {0}", host), ex);
            } catch (Exception ex) {
                ETLUtils.ETLWriteEventLog("PW.ETL", ex.Message, EventLogEntryType.Error);
                //caso o diretório o parametro informado pelo usuário, não lança erro e retorna os discos físicos. 
                if (dirServer == null || !dirServer.FullName.EndsWith(@"\")) throw new ApplicationException(string.Format("Ocorreu um problema ao tentar acessar este diretório no servidor: {0}", host), ex);

            }
            return allFolders;
        }
        public bool ValidatePath(string path) {
            bool existsPath = Directory.Exists(path);

            return existsPath;
        }

        /// <summary>
        /// Collects top-level .txt files, then .1, then .bad, in that order. aux receives a count,
        /// a header line and each path for display. A missing folder yields an empty list.
        /// </summary>
        public List<string> GetFilesServer(string dirServidor, out List<string> aux, string sessionID) {
            InitSession(sessionID);
            //Variável que irá receber todos os arquivos encontrados para serem animados no frame da aplicação.
            List<string> arquivos = new List<string>();
            //variável com o endereço do servidor
            string host = FrameworkHost.Substring(0, FrameworkHost.IndexOf(':')).ToUpper();
            //Informações do Log para animados no frame da aplicação.
            aux = new List<string>();

            try {
                //Caso o diretório já existir será carregado o caminho informado
                if (Directory.Exists(dirServidor)) {
                    //Busca todos os arquivos da pasta selecionada
                    //que recebe as entradas do job
                    string[] arquivosTxt = Directory.GetFiles(dirServidor, "*.txt", SearchOption.TopDirectoryOnly);
                    string[] arquivos1 = Directory.GetFiles(dirServidor, "*.1", SearchOption.TopDirectoryOnly);
                    string[] arquivosBad = Directory.GetFiles(dirServidor, "*.bad", SearchOption.TopDirectoryOnly);

                    //Adiciona os arquivos .txt, na lista de retorno
                    foreach (string arquivoTxt in arquivosTxt) arquivos.Add(arquivoTxt);
                    //Adiciona os arquivos .1, na lista de retorno
                    foreach (string arquivo1 in arquivos1) arquivos.Add(arquivo1);
                    //Adiciona os arquivos .bad, na lista de retorno
                    foreach (string arquivoBad in arquivosBad) arquivos.Add(arquivoBad);
                    //Adiciona ao log de animação, quantos arquivos foram encontrados no diretório.
                    aux.Add("Arquivos encontrados no Server: " + arquivos.Count);
                    //Adiciona ao log de animação, mensagem de "Lista de Arquivos: "
                    aux.Add("Lista de Arquivos: ");
                    foreach (string arq in arquivos) {
                        aux.Add(arq);
                    }
                }
            } catch (UnauthorizedAccessException ex) {
                ETLUtils.ETLWriteEventLog("PW.ETL", ex.Message, EventLogEntryType.Error);
                //caso o diretório o parametro informado pelo usuário, não lança erro e retorna os discos físicos. 
                if (dirServidor != null && !dirServidor.EndsWith(@"\")) {
                    aux.Add("Erro: " + String.Format("Acesso negado ao diretório selecionado." + Environment.NewLine + "Servidor: {0}", host));
                    throw new ApplicationException(string.Format("Acesso negado ao diretório selecionado." + Environment.NewLine + "Servidor: {0}", host), ex);
                } else {
                    aux.Add("Erro: " + ex.Message);
                }
            } catch (Exception ex) {
                ETLUtils.ETLWriteEventLog("PW.ETL", ex.Message, EventLogEntryType.Error);
                //caso o diretório o parametro informado pelo usuário, não lança erro e retorna os discos físicos. 
                if (dirServidor != null && !dirServidor.EndsWith(@"\")) {
                    aux.Add("Erro: " + String.Format("Ocorreu um problema ao tentar acessar este diretório no servidor: {0}. Erro: {1}", host, ex.Message));
                    throw new ApplicationException(string.Format("Ocorreu um problema ao tentar acessar este diretório no servidor: {0}", host), ex);
                } else {
                    aux.Add("Erro: " + ex.Message);
                }
            }
            return arquivos;
        }

        public List<string> SplitFilesServer(string arquivoGrande, out List<string> aux, string sessionID) {

            // 1. Se o tamanho do arquivo for menor ou igual a 50MB, retorna o arquivo original.
            // 2. Caso contrário, particiona o arquivo em arquivos temporários com a mesma quantidade de linhas.
            //                   ex: (C:\NomeOriginal_TEMP-1.txtTemp,...,C:\NomeOriginal_TEMP-N.txtTemp)

            long maxBuffer = 52428800;  //em bytes.

            // maxBuffer above is 50 * 1024 * 1024 = 52,428,800 bytes. A file of exactly that size
            // is not split.
            string fileNovo = string.Empty;
            List<string> arquivosTemporarios = new List<string>();
            aux = new List<string>();

            InitSession(sessionID);

            try {
                string host = FrameworkHost.Substring(0, FrameworkHost.IndexOf(':')).ToUpper();

                string strExt = Path.GetExtension(arquivoGrande);
                // Each part keeps the folder and file name, adds '_TEMP-{0}', then the old
                // extension plus 'Temp'. For example, C:\in\data.txt gives
                // C:\in\data_TEMP-1.txtTemp, C:\in\data_TEMP-2.txtTemp and so on. The path later
                // serves as a String.Format pattern, so a '{' or '}' in it makes String.Format
                // throw. That failure lands in the fallback below.
                fileNovo = Path.Combine(Path.GetDirectoryName(arquivoGrande), Path.GetFileNameWithoutExtension(arquivoGrande)) + "_TEMP-{0}" + strExt + "Temp";

                StreamWriter sw = null;

                try {
                    long tFile = new System.IO.FileInfo(arquivoGrande).Length;

                    // Files up to the limit come back as the single original path, and no part
                    // files are created.
                    if (tFile <= maxBuffer) {
                        aux.Add(String.Format("Tamanho do Arquivo: {0} bytes", tFile));
                        arquivosTemporarios.Add(arquivoGrande);
                        return arquivosTemporarios;
                    }

                    aux.Add(String.Format("Tamanho do Arquivo: {0} bytes, ele será particionado", tFile));

                    int i = 1;
                    sw = new StreamWriter(String.Format(fileNovo, i));
                    arquivosTemporarios.Add(String.Format(fileNovo, i));

                    // The file is read in full once here to count its lines, and read a second
                    // time, streamed, to write the parts.
                    long tLine = File.ReadAllLines(arquivoGrande).Length;

                    double v = (double)tFile / maxBuffer; // 36 / 15
                    double CeilingValue = Math.Ceiling(v); // Arredonda os valores para o proximo inteiro 2,3 --> 3. 3.3 --> 4.

                    // Lines per part are the total lines divided by the number of 50 MB blocks,
                    // where the block count is rounded up and the line count rounded down. For
                    // example, 120 MB is 2.4 blocks, so 3. With 1,000,001 lines each part gets
                    // 333,333 lines, and the 2 lines left over go into a fourth part. Parts are
                    // cut by line count, not by bytes, so a part can be larger than 50 MB when
                    // line lengths vary.
                    long currentlyLine = tLine / Convert.ToInt32(CeilingValue);

                    long counter = 0;
                    foreach (string line in File.ReadLines(arquivoGrande)) {

                        //i--> indica a quantidade de arquivos gerados
                        //counter --> Contador que controla o ponteiro de tamanho, dos arquivos.

                        if (counter >= currentlyLine) {
                            // The current writer is disposed before the next part is opened, so
                            // its content is flushed and its file handle released.
                            counter = 0;    //zera o contador.
                            i++;            //incrementa a quantidade de arquivos gerados.
                            sw.Dispose();   //grava o conteúdo no arquivo fisico.

                            sw = new StreamWriter(String.Format(fileNovo, i));
                            arquivosTemporarios.Add(String.Format(fileNovo, i));
                        }

                        sw.WriteLine(line);
                        counter++;
                    }

                    aux.Add("Arquivos temporários gerados: " + arquivosTemporarios.Count);

                    // VERIFICANDO OS ARQUIVOS GERADOS!
                    List<string> arquivosExcluidos = new List<string>();
                    // Each part is checked to still exist after writing. A missing part counts as
                    // a failure and triggers the fallback.
                    foreach (String var in arquivosTemporarios) {
                        aux.Add(String.Format("Validando arquivo temporário '{0}' no servidor...", var));
                        if (!File.Exists(var))
                            arquivosExcluidos.Add(var);
                        else
                            aux.Add("Arquivo temporário validado com sucesso.");
                    }

                    if (arquivosExcluidos.Count > 0) {
                        aux.Add("Falha ao gerar arquivos temporários. Os arquivos temporários não foram gravados corretamente ou foram excluidos.");
                        aux.Add("Verifique as permissoes na Pasta do Servidor.");
                        throw new Exception("Falha ao gerar arquivos temporários.");
                    }

                    aux.Add("Arquivos temporários gerados: " + arquivosTemporarios.Count);

                    return arquivosTemporarios;
                } catch (Exception) {
                    if (sw != null)
                        sw.Dispose();
                    if (arquivosTemporarios.Count > 0) {
                        foreach (var file in arquivosTemporarios) {
                            try {
                                File.Delete(file);
                            } catch (Exception) {
                                //do nothing
                            }
                        }
                    }
                    arquivosTemporarios = new List<string>();
                    arquivosTemporarios.Add(arquivoGrande);
                    return arquivosTemporarios;

                } finally {
                    //libera o arquivo em escrita
                    if (sw != null)
                        sw.Dispose();

                }
            } catch (Exception ex) {
                // Only errors outside the inner try reach here, such as a FrameworkHost without
                // ':'. They are logged and rethrown.
                string msgError = "Erro ao processar o método SplitFilesServer. Erros " + ex.Message;
                if (!string.IsNullOrEmpty(ex.StackTrace)) msgError = msgError + " - StackTrace: " + ex.StackTrace;
                if (ex.InnerException != null) {
                    msgError = msgError + " - InnerException: " + ex.InnerException.Message;
                    if (!string.IsNullOrEmpty(ex.InnerException.StackTrace)) msgError = msgError + " - InnerException-StackTrace: " + ex.InnerException.StackTrace;
                }

                ETLUtils.ETLWriteEventLog("PW.ETL", msgError, EventLogEntryType.Error);
                throw ex;
            }
        }

        public ETLUtilsFileInfoContract GetFileInfoServer(string arquivo, long limitMBFiles, string sessionID) {
            InitSession(sessionID);
            //verifica se o mesmo existe e retorna o tamanho do arquivo
            if (!File.Exists(arquivo))
                throw new Exception(String.Format("Arquivo {0} não encontrado.", arquivo));

            ETLUtilsFileInfoContract fileInfoServer = new ETLUtilsFileInfoContract();
            fileInfoServer.LengthFileServer = new System.IO.FileInfo(arquivo).Length;
            // The block count is the length divided by limitMBFiles, rounded up. The divisor is
            // applied to a byte count, so it acts as a block size in bytes. For example,
            // 10,485,761 bytes with 1,048,576 gives 10 + 1 = 11 blocks. A limitMBFiles of 0 throws
            // DivideByZeroException.
            fileInfoServer.CountBlocksFile = Convert.ToInt32(fileInfoServer.LengthFileServer / limitMBFiles) + (fileInfoServer.LengthFileServer % limitMBFiles > 0 ? 1 : 0);

            return fileInfoServer;
        }

        /// <summary>
        /// Realiza o download dos arquivos
        /// </summary>
        /// <param name="dirServidor">Diretório da onde o arquivo será baixado</param>
        /// <param name="arquivo">string contendo o nome do arquivo com seus arquivos chamados dentro da pasta indicada</param>
        /// <returns>Conteúdo do arquivo ou null em caso de falha.</returns>
        public byte[] DowloadFile(string dirServidor, string arquivo, out List<string> aux, string sessionID) {
            // Returns the whole file in one array. It returns null when the file is missing, or
            // when reading fails for a folder not ending in a backslash. aux collects the messages
            // for display.
            try {
                InitSession(sessionID);

                byte[] buffer = null;

                //variável com o endereço do servidor
                string host = FrameworkHost.Substring(0, FrameworkHost.IndexOf(':')).ToUpper();

                //Informações do Log para animados no frame da aplicação.
                aux = new List<string>();

                try {
                    aux.Add(String.Format("Validando arquivo '{0}' no Servidor...", arquivo));

                    // A missing file is not an error: null is returned with a message in aux.
                    if (!File.Exists(arquivo)) {
                        aux.Add("Arquivo não encontrado" + arquivo);
                        return null;
                    }
                    aux.Add("Arquivo validado com sucesso.");

                    //carrega o arquivo
                    using (FileStream fileRead = new FileStream(arquivo, FileMode.Open)) {
                        //instancia o array de bytes do tamanho do arquivo
                        buffer = new byte[fileRead.Length];
                        //le o arquivo e joga no array de bytes
                        fileRead.Read(buffer, 0, buffer.Length);
                    }



                } catch (UnauthorizedAccessException ex) {
                    string exMessage = ex.InnerException == null ? ex.Message : string.Format("{0}.{1}{2}.", ex.Message, Environment.NewLine, ex.InnerException.Message);
                    string msgError = string.Format("Falha ao executar o Download de Arquivos.{2} - Detalhes: {0}{2}Trace: {1}", exMessage, ex.StackTrace, Environment.NewLine);
                    ETLUtils.ETLWriteEventLog("PW.ETL", msgError, EventLogEntryType.Error);
                    //caso o diretório o parametro informado pelo usuário, não lança erro e retorna os discos físicos.
                    if (dirServidor != null && !dirServidor.EndsWith(@"\")) {
                        aux.Add("Erro: " + String.Format("Acesso negado ao diretório selecionado." + Environment.NewLine + "Servidor: {0}", host));
                        return null;
                    } else {
                        aux.Add("Erro: " + ex.Message);
                    }
                } catch (Exception ex) {
                    string exMessage = ex.InnerException == null ? ex.Message : string.Format("{0}.{1}{2}.", ex.Message, Environment.NewLine, ex.InnerException.Message);
                    string msgError = string.Format("Falha ao executar o Download de Arquivos.{2} - Detalhes: {0}{2}Trace: {1}", exMessage, ex.StackTrace, Environment.NewLine);
                    ETLUtils.ETLWriteEventLog("PW.ETL", msgError, EventLogEntryType.Error);
                    //caso o diretório o parametro informado pelo usuário, não lança erro e retorna os discos físicos.
                    if (dirServidor != null && !dirServidor.EndsWith(@"\")) {
                        aux.Add("Erro: " + String.Format("Ocorreu um problema ao tentar fazer o download do arquivos no servidor: {0} - Erro: {1}.", host, ex.Message));
                        return null;
                    } else {
                        aux.Add("Erro: " + ex.Message);
                    }
                }

                return buffer;
            } catch (Exception ex) {
                string msgError = "Erro ao processar o metodo DowloadFile. Erros " + ex.Message;
                if (!string.IsNullOrEmpty(ex.StackTrace)) msgError = msgError + " - StackTrace: " + ex.StackTrace;
                if (ex.InnerException != null) {
                    msgError = msgError + " - InnerException: " + ex.InnerException.Message;
                    if (!string.IsNullOrEmpty(ex.InnerException.StackTrace)) msgError = msgError + " - InnerException-StackTrace: " + ex.InnerException.StackTrace;
                }

                ETLUtils.ETLWriteEventLog("PW.ETL", msgError, EventLogEntryType.Error);
                throw ex;
            }
        }

        /// <summary>
        /// Novo método utilizado para realizar o download de arquivos em partes, conforme pedido da melhoria.
        /// </summary>
        /// <param name="lengthReadBuffer">Tamanho a ser lido do buffer de arquivo.</param>
        /// <param name="offSet">Offset do início do arquivo.</param>
        /// <param name="dirServidor">Diretório do Servidor para animação de logs.</param>
        /// <param name="arquivo">Nome do arquivo para ser lido e baixado.</param>
        /// <param name="logServer">Informações para animação de Log.</param>
        /// <param name="sessionID">Seção no Servidor.</param>
        /// <returns>Parte do conteúdo do arquivo ou null em caso de falha.</returns>
        public byte[] DownloadFileNew(long lengthReadBuffer, long offSet, string dirServidor, string arquivo, out List<string> logServer, string sessionID) {
            InitSession(sessionID);

            byte[] buffer = null;

            //Informações do Log para animados no frame da aplicação.
            logServer = new List<string>();

            try {

                //variável com o endereço do servidor
                string host = FrameworkHost.Substring(0, FrameworkHost.IndexOf(':')).ToUpper();

                try {

                    logServer.Add(String.Format("Validando arquivo '{0}' no servidor...", arquivo));

                    if (!File.Exists(arquivo)) {
                        logServer.Add(String.Format("Arquivo {0} não encontrado.", arquivo));
                        return null;
                    }
                    logServer.Add("Arquivo validado com sucesso.");

                    //carrega o arquivo
                    using (FileStream fileRead = new FileStream(arquivo, FileMode.Open)) {
                        // Reads at most lengthReadBuffer bytes starting at offSet. The stream was
                        // just opened at position 0, so seeking from Current equals seeking from
                        // the start. An offSet of 0 or below reads from the beginning. The buffer
                        // is shrunk to the bytes actually read, so the last chunk is shorter, and
                        // a read at or past the end returns an empty array.
                        logServer.Add("Lendo o arquivo na origem...");
                        //instancia o array de bytes do tamanho do arquivo
                        buffer = new byte[lengthReadBuffer];

                        //Caso seja maior que zero, é posiciona no início o arquivo, caso contrário ele continua, devido pode ser apenas a interrupção do client.
                        //Servidor permanece aguardando na busca de arquivos.
                        if (offSet > 0)
                            fileRead.Seek(offSet, SeekOrigin.Current);

                        //le o arquivo e joga no array de bytes
                        Array.Resize(ref buffer, fileRead.Read(buffer, 0, buffer.Length));
                    }

                } catch (UnauthorizedAccessException ex) {
                    string exMessage = ex.InnerException == null ? ex.Message : string.Format("{0}.{1}{2}.", ex.Message, Environment.NewLine, ex.InnerException.Message);
                    string msgError = string.Format("Falha ao executar o Download de arquivos com verificação da codificação.{2} - Detalhes: {0}{2}Trace: {1}", exMessage, ex.StackTrace, Environment.NewLine);
                    ETLUtils.ETLWriteEventLog("PW.ETL", msgError, EventLogEntryType.Error);
                    //caso o diretório o parametro informado pelo usuário, não lança erro e retorna os discos físicos.
                    if (dirServidor != null && !dirServidor.EndsWith(@"\")) {
                        logServer.Add("Erro: " + String.Format("Acesso negado ao diretório selecionado." + Environment.NewLine + "Servidor: {0}", host));
                        return null;
                    } else {
                        logServer.Add("Erro: " + ex.Message);
                    }
                } catch (Exception ex) {
                    string exMessage = ex.InnerException == null ? ex.Message : string.Format("{0}.{1}{2}.", ex.Message, Environment.NewLine, ex.InnerException.Message);
                    string msgError = string.Format("Falha ao executar o Download de arquivos com verificação da codificação.{2} - Detalhes: {0}{2}Trace: {1}", exMessage, ex.StackTrace, Environment.NewLine);
                    ETLUtils.ETLWriteEventLog("PW.ETL", msgError, EventLogEntryType.Error);
                    //caso o diretório o parametro informado pelo usuário, não lança erro e retorna os discos físicos.
                    if (dirServidor != null && !dirServidor.EndsWith(@"\")) {
                        logServer.Add("Erro: " + String.Format("Ocorreu um problema ao tentar fazer o novo download do arquivos no servidor: {0} - Erro: {1}.", host, ex.Message));
                        return null;
                    } else {
                        logServer.Add("Erro: " + ex.Message);
                    }
                }

                return buffer;
            } catch (Exception ex) {
                string msgError = "Erro ao processar o método DowloadFileNew. Erros " + ex.Message;
                if (!string.IsNullOrEmpty(ex.StackTrace)) msgError = msgError + " - StackTrace: " + ex.StackTrace;
                if (ex.InnerException != null) {
                    msgError = msgError + " - InnerException: " + ex.InnerException.Message;
                    if (!string.IsNullOrEmpty(ex.InnerException.StackTrace)) msgError = msgError + " - InnerException-StackTrace: " + ex.InnerException.StackTrace;
                }

                ETLUtils.ETLWriteEventLog("PW.ETL", msgError, EventLogEntryType.Error);
                throw ex;
            }

        }


        public bool DeleteFile(string dirServidor, string[] listFiles, out List<string> aux, string sessionID) {
            InitSession(sessionID);

            bool deleted = false;
            //variável com o endereço do servidor
            string host = FrameworkHost.Substring(0, FrameworkHost.IndexOf(':')).ToUpper();

            //Informações do Log para animados no frame da aplicação.
            aux = new List<string>();

            try {

                // Deletion stops at the first file that fails, and the files before it stay
                // deleted. File.Delete does not throw for a file that is already gone.
                foreach (string file in listFiles) {
                    // Efetua a exclusão do arquivo.
                    File.Delete(file);
                }

                deleted = true;

            } catch (UnauthorizedAccessException ex) {
                ETLUtils.ETLWriteEventLog("PW.ETL", ex.Message, EventLogEntryType.Error);
                //caso o diretório o parametro informado pelo usuário, não lança erro e retorna os discos físicos.
                if (dirServidor != null && !dirServidor.EndsWith(@"\")) {
                    aux.Add("Erro: " + String.Format("Acesso negado ao diretório selecionado." + Environment.NewLine + "Servidor: {0}", host));
                    throw new ApplicationException(String.Format("Acesso negado ao diretório selecionado." + Environment.NewLine + "Servidor: {0}", host), ex);
                } else {
                    aux.Add("Erro: " + ex.Message);
                }
            } catch (Exception ex) {
                ETLUtils.ETLWriteEventLog("PW.ETL", ex.Message, EventLogEntryType.Error);
                //caso o diretório o parametro informado pelo usuário, não lança erro e retorna os discos físicos.
                if (dirServidor != null && !dirServidor.EndsWith(@"\")) {
                    aux.Add("Erro: " + String.Format("Ocorreu um problema ao excluir o arquivo no servidor: {0} - Erro: {1}.", host, ex.Message));
                    throw new ApplicationException(String.Format("Ocorreu um problema ao excluir o arquivo no servidor: {0}", host), ex);
                } else {
                    aux.Add("Erro: " + ex.Message);
                }
            }
            // False only when an error occurred for a folder ending in a backslash; other errors
            // are rethrown.
            return deleted;
        }

        public bool UploadFile(byte[] buffer, string filename, string dirServidor, out List<string> aux, string sessionID) {
            try {
                InitSession(sessionID);

                bool upload = false;
                byte[] r = new byte[2048];

                string fileFull = Path.Combine(dirServidor, filename);

                //variável com o endereço do servidor
                string host = FrameworkHost.Substring(0, FrameworkHost.IndexOf(':')).ToUpper();

                //Informações do Log para animados no frame da aplicação.
                aux = new List<string>();

                try {
                    // The existing file is removed first because OpenOrCreate does not truncate.
                    // Without this, a shorter upload would leave the old file's tail in place.
                    if (File.Exists(fileFull)) {
                        File.Delete(fileFull);
                    }

                    using (MemoryStream ms = new MemoryStream(buffer, false)) {
                        using (FileStream fs = File.Open(fileFull, FileMode.OpenOrCreate)) {


                            // Copies in 2,048-byte chunks until Position reaches Length. For
                            // example, 5,000 bytes go in chunks of 2,048, 2,048 and 904. For an
                            // empty buffer Length - 1 is -1, so the loop never runs and an empty
                            // file is created.
                            while (!(ms.Position > ms.Length - 1)) {
                                r = new byte[2048];
                                int atual = ms.Read(r, 0, r.Length);
                                fs.Write(r, 0, atual);
                            }
                        }
                    }

                    aux.Add(String.Format("Validando arquivo '{0}' no Servidor...", fileFull));

                    if (File.Exists(fileFull)) {
                        aux.Add("Arquivo validado com sucesso.");
                        upload = true;
                    } else {
                        aux.Add("Arquivo não encontrado" + fileFull);
                        upload = false;

                    }
                } catch (UnauthorizedAccessException ex) {
                    ETLUtils.ETLWriteEventLog("PW.ETL", ex.Message, EventLogEntryType.Error);
                    //caso o diretório o parametro informado pelo usuário, não lança erro e retorna os discos físicos.
                    if (dirServidor != null && !dirServidor.EndsWith(@"\")) {
                        aux.Add("Erro: " + String.Format("Acesso negado ao diretório selecionado." + Environment.NewLine + "Servidor: {0}", host));
                        return false;
                    } else {
                        aux.Add("Erro: " + ex.Message);
                    }
                } catch (Exception ex) {
                    // For a folder ending in a backslash a general error is only logged, and false
                    // is returned.
                    ETLUtils.ETLWriteEventLog("PW.ETL", ex.Message, EventLogEntryType.Error);
                    //caso o diretório o parametro informado pelo usuário, não lança erro e retorna os discos físicos.
                    if (dirServidor != null && !dirServidor.EndsWith(@"\")) throw new Exception(string.Format("Ocorreu um problema ao tentar salvar o arquivo no servidor: {0}", host), ex);

                }

                return upload;
            } catch (Exception ex) {
                string msgError = "Erro ao processar o metodo UploadFile. Erros " + ex.Message;
                if (!string.IsNullOrEmpty(ex.StackTrace)) msgError = msgError + " - StackTrace: " + ex.StackTrace;
                if (ex.InnerException != null) {
                    msgError = msgError + " - InnerException: " + ex.InnerException.Message;
                    if (!string.IsNullOrEmpty(ex.InnerException.StackTrace)) msgError = msgError + " - InnerException-StackTrace: " + ex.InnerException.StackTrace;
                }

                ETLUtils.ETLWriteEventLog("PW.ETL", msgError, EventLogEntryType.Error);
                throw ex;
            }

        }

        /// <summary>
        /// This is a chunked upload. The first chunk is sent with createFile true to drop any
        /// earlier file. Later chunks, sent with createFile false, are appended in the order they
        /// arrive. For example, chunks of 1 MB, 1 MB and 300 KB rebuild the 2.3 MB file only if
        /// they arrive in that order.
        /// </summary>
        public bool UploadFileNew(byte[] buffer, string filename, string dirServidor, out List<string> log, string sessionID, bool createFile) {
            InitSession(sessionID);

            //Informações do Log para animados no frame da aplicação.
            log = new List<string>();
            bool upload = false;
            try {

                string fileFull = Path.Combine(dirServidor, filename);


                //variável com o endereço do servidor
                string host = FrameworkHost.Substring(0, FrameworkHost.IndexOf(':')).ToUpper();

                try {

                    if (createFile && File.Exists(fileFull)) {
                        File.Delete(fileFull);
                    }

                    //Cria o fileServer para gravação dos arquivos
                    using (FileStream fs = new FileStream(fileFull, FileMode.Append, FileAccess.Write)) {
                        fs.Write(buffer, 0, buffer.Length);
                    }

                    log.Add(String.Format("Validando arquivo '{0}' no servidor...", fileFull));

                    if (File.Exists(fileFull)) {
                        log.Add("Arquivo validado com sucesso.");
                        upload = true;
                    } else {
                        log.Add("Arquivo não encontrado: " + fileFull);
                        upload = false;

                    }
                } catch (UnauthorizedAccessException ex) {
                    ETLUtils.ETLWriteEventLog("PW.ETL", ex.Message, EventLogEntryType.Error);
                    //caso o diretório o parametro informado pelo usuário, não lança erro e retorna os discos físicos.
                    if (dirServidor != null && !dirServidor.EndsWith(@"\")) {
                        log.Add("Erro: " + String.Format("Acesso negado ao diretório selecionado." + Environment.NewLine + "Servidor: {0}", host));
                        return false;
                    } else {
                        log.Add("Erro: " + ex.Message);
                    }
                } catch (Exception ex) {
                    ETLUtils.ETLWriteEventLog("PW.ETL", ex.Message, EventLogEntryType.Error);
                    //caso o diretório o parametro informado pelo usuário, não lança erro e retorna os discos físicos.
                    if (dirServidor != null && !dirServidor.EndsWith(@"\")) throw new Exception(string.Format("Ocorreu um problema ao tentar salvar o arquivo no servidor: {0}", host), ex);

                }

                return upload;
            } catch (Exception ex) {
                string msgError = "Erro ao processar o método UploadFileNew. Erros: " + ex.Message;
                if (!string.IsNullOrEmpty(ex.StackTrace)) msgError = msgError + " - StackTrace: " + ex.StackTrace;
                if (ex.InnerException != null) {
                    msgError = msgError + " - InnerException: " + ex.InnerException.Message;
                    if (!string.IsNullOrEmpty(ex.InnerException.StackTrace)) msgError = msgError + " - InnerException-StackTrace: " + ex.InnerException.StackTrace;
                }

                ETLUtils.ETLWriteEventLog("PW.ETL", msgError, EventLogEntryType.Error);
                throw ex;
            }

        }


        /// <summary>
        /// Recupera Erros da tabela ETL_SHEDULAR_ERROS_LOG
        /// </summary>
        /// <param name="scdId">Identificador do Scd.</param>
        /// <param name="taskId">Identificador de tarefa.</param>
        /// <returns> Datable contendo todos os erros da respectiva tabela. </returns>
        public DataTable GetErros(string scdId, string taskId) {

            ServerDataAccess sda;
            //conexão do banco interno do workflow
            ConnectionInfo connectionInfo;

            sda = new ServerDataAccess();
            connectionInfo = DataUtils.LoadDatabaseConfiguration(EnvironmentInformation.FrameworkConnection);
            DataUtils.OpenDatabaseConnection(connectionInfo, sda);

            DataTable myDataTable = new DataTable();

            try {
                ParameterList myParameterList = new ParameterList();

                // With an scdId, errors are looked up by SCD_ID only; without one, by task ID.
                if (!string.IsNullOrEmpty(scdId)){
                    myParameterList.AddParameter("ETL_SCHEDULER_ERROS_LOG.SCD_ID", Operator.Equal, scdId);
                } else {
                    myParameterList.AddParameter("ETL_SCHEDULER_ERROS_LOG.SCD_TASKID", Operator.Equal, taskId, Condition.Or);
                }

                myDataTable = sda.Select("ETL_SCHEDULER_ERROS_LOG", "SELECT ESE_ORIGEM, ESE_POSSICAO, ESE_ERRO, ESE_DADO_ORIG, SCD_ID\r\n" +
                                                                    "FROM ETL_SCHEDULER_ERROS_LOG \r\n", myParameterList);

                //Verifica se retornou alguma informação na busca pelo Scd_Id
                if (myDataTable == null || (myDataTable != null && !(myDataTable.Rows.Count > 0))) {

                    // When the first lookup finds nothing, it is retried for rows of this task
                    // whose SCD_ID is null.
                    myParameterList = new ParameterList();
                    myParameterList.AddParameter("ETL_SCHEDULER_ERROS_LOG.SCD_TASKID", Operator.Equal, taskId, Condition.And);
                    myParameterList.AddParameter("ETL_SCHEDULER_ERROS_LOG.SCD_ID", Operator.Equal, DBNull.Value);


                    myDataTable = sda.Select("ETL_SCHEDULER_ERROS_LOG", "SELECT ESE_ORIGEM, ESE_POSSICAO, ESE_ERRO, ESE_DADO_ORIG, SCD_ID\r\n" +
                                                        "FROM ETL_SCHEDULER_ERROS_LOG \r\n", myParameterList);
                }

    
            } catch (Exception ex) {
                string exMessage = ex.InnerException == null ? ex.Message : string.Format("{0}.{1}{2}.", ex.Message, Environment.NewLine, ex.InnerException.Message);
                string msgError = string.Format("Falha ao Recuperar Erros.{2} - Detalhes: {0}{2}Trace: {1}", exMessage, ex.StackTrace, Environment.NewLine);
                ETLUtils.ETLWriteEventLog("PW.ETL", msgError, EventLogEntryType.Error);

                throw new Exception(msgError);

            }finally{
                sda.CloseConnection();
            }  

            return myDataTable;
        }
        /// <summary>
        /// Recupera Erros da tabela ETL_SHEDULAR_ERROS_LOG agrupando pelo identificador SCD_ID
        /// </summary>
        /// <param name="taskId">Identificador de tarefa.</param>
        /// <returns> Datable contendo todos os erros da respectiva tabela. </returns>
        public DataTable GetErrosGroupByScdId(string taskId) {

            ServerDataAccess sda;
            ConnectionInfo connectionInfo;

            sda = new ServerDataAccess();
            connectionInfo = DataUtils.LoadDatabaseConfiguration(EnvironmentInformation.FrameworkConnection);
            DataUtils.OpenDatabaseConnection(connectionInfo, sda);

            DataTable myDataTable = new DataTable();

            try {
                string innerQuery = @"SELECT COUNT(*) AS ERROS , SCD_ID                          
                                FROM ETL_SCHEDULER_ERROS_LOG 
                                WHERE SCD_TASKID = '{0}' GROUP BY SCD_ID";

                // taskId is embedded in the SQL text. EscapeSqlValue doubles its single quotes so
                // the literal stays closed, turning a'b into 'a''b'.
                innerQuery = string.Format(innerQuery, EscapeSqlValue(taskId));

                myDataTable = sda.Select("ETL_SCHEDULER_ERROS_LOG", innerQuery);

            } catch (Exception ex) {
                string exMessage = ex.InnerException == null ? ex.Message : string.Format("{0}.{1}{2}.", ex.Message, Environment.NewLine, ex.InnerException.Message);
                string msgError = string.Format("Falha ao Recuperar Erros agrupados pelo ScdId.{2} - Detalhes: {0}{2}Trace: {1}", exMessage, ex.StackTrace, Environment.NewLine);
                ETLUtils.ETLWriteEventLog("PW.ETL", msgError, EventLogEntryType.Error);

                throw new Exception(msgError);

            } finally {
                sda.CloseConnection();
            }

            return myDataTable;
        }
        /// <summary>
        /// Recupera Mapeamentos do tipo RFC que contem funcionalidade de execução em paralelo.
        /// </summary>
        /// <param name="sessionID">Sessão do Server.</param>
        /// <returns> Datable contendo as seguintes colunas: ETM_ID, ETM_NOME_RFC, ETM_NOME_RFC_AUX</returns>
        public DataTable RecuperaMapRFCExecParalelo(string sessionID) {

            InitSession(sessionID);

            ServerDataAccess sda;
            ConnectionInfo connectionInfo;

            sda = new ServerDataAccess();
            connectionInfo = DataUtils.LoadDatabaseConfiguration(EnvironmentInformation.FrameworkConnection);
            DataUtils.OpenDatabaseConnection(connectionInfo, sda);

            DataTable myDataTable = null;

            try {

                //Recupera todos os mapeamentos que possuem RFC auxiliar
                string innerQuery = @"SELECT ETM_ID, ETM_NOME_RFC, ETM_NOME_RFC_AUX FROM ETL_MAPPING WHERE ETM_NOME_RFC_AUX IS NOT NULL";

                myDataTable = sda.Select("ETL_MAPPING", innerQuery);

            } catch (Exception ex) {
                string exMessage = ex.InnerException == null ? ex.Message : string.Format("{0}.{1}{2}.", ex.Message, Environment.NewLine, ex.InnerException.Message);
                string msgError = string.Format("Falha ao Recuperar Mapeamentos RFC que possuem funcionalidade de execução em paralelo.{2} - Detalhes: {0}{2}Trace: {1}", exMessage, ex.StackTrace, Environment.NewLine);
                ETLUtils.ETLWriteEventLog("PW.ETL", msgError, EventLogEntryType.Error);

                // Here a failure is logged and null is returned instead of throwing, so callers
                // must handle null.
                myDataTable = null;

            } finally {
                sda.CloseConnection();
            }

            return myDataTable;
        }

        /// <summary>
        /// This never returns false, because a missing folder or any failed step throws. The steps
        /// check create, write, read, delete, recreate and rename in the folder, and leave no test
        /// file behind on success.
        /// </summary>
        public bool TestFilesServerConnection(string dirServidor) {
            bool resultTest = false;

            if (Directory.Exists(dirServidor)) {
                resultTest = true;
            } else {
                throw new Exception("Diretório não Encontrado: " + dirServidor);
            }

            //Caminho para Teste de Diretório
            string arquivoTeste = Path.Combine(dirServidor, "PridenorTest.txt");
            try {
                //exclui o arquivo pré-existente de testes caso ele exista no diretorio fornecido
                if (File.Exists(arquivoTeste))
                    File.Delete(arquivoTeste);

                //cria o arquivo de testes
                using (FileStream fs = File.Create(arquivoTeste)) {
                    //grava no mesmo o conteúdo
                    for (byte i = 0; i < 10; i++) {
                        // Writes the bytes 0 to 9, so the read and rewrite below have ten bytes to
                        // move.
                        fs.WriteByte(i);
                    }
                }
                //recupera o buffer do arquivo
                byte[] buffer = null;
                //carrega o arquivo em questão
                using (FileStream fileRead = new FileStream(arquivoTeste, FileMode.Open)) {
                    //instancia o array de bytes do tamanho do arquivo
                    buffer = new byte[fileRead.Length];
                    //le o arquivo e joga no array de bytes
                    fileRead.Read(buffer, 0, buffer.Length);
                }

                //exclui o arquivo após a leitura do Buffer
                File.Delete(arquivoTeste);

                byte[] r = new byte[2048];

                //escreve o buffer de leitura novamente no arquivo.
                using (MemoryStream ms = new MemoryStream(buffer, false)) {
                    using (FileStream fs = File.Open(arquivoTeste, FileMode.OpenOrCreate)) {
                        while (!(ms.Position > ms.Length - 1)) {
                            r = new byte[2048];
                            var atual = ms.Read(r, 0, r.Length);
                            fs.Write(r, 0, atual);
                        }
                    }
                }

                //Realiza a troca da extensão do arquivo, cria outro.
                var nomeNovo = Path.ChangeExtension(arquivoTeste, ".teste");

                // File.Move throws if a file with the .teste name already exists, and that is
                // reported as missing permission too.
                File.Move(arquivoTeste, nomeNovo);

                //caso exista apenas o arquivo renomeado, confirma ModifyFile, ReadFile e CreateFile.
                if (File.Exists(nomeNovo) && !File.Exists(arquivoTeste))
                    File.Delete(nomeNovo);
                else {
                    resultTest = false;
                    throw new Exception("Diretório não possui permissão Total: " + dirServidor);
                }

            } catch (Exception) {
                resultTest = false;
                throw new Exception("Diretório não possui permissão Total: " + dirServidor);
            }

            return resultTest;
        }

        /// <summary>
        /// Success means the WSDL address answers and parses as a service description. Network,
        /// authentication and parse errors are thrown, not returned as false.
        /// </summary>
        public bool TestConnectionWebService(string connectionString) {
            WSConnectorData wsConnectorData = new WSConnectorData(connectionString);

            HttpWebRequest myHttpWebRequest = (HttpWebRequest)WebRequest.Create(wsConnectorData.Wsdl);
            if (wsConnectorData.UseProxy) {
                // ProxyPort goes through Convert.ToInt32, so it must hold a whole number.
                WebProxy proxy = new WebProxy(wsConnectorData.ProxyServer, Convert.ToInt32(wsConnectorData.ProxyPort));
                proxy.Credentials = new NetworkCredential(wsConnectorData.ProxyUserName, wsConnectorData.ProxyPassword);
                myHttpWebRequest.Proxy = proxy;
            }

            if (wsConnectorData.UseAuthentication)
                myHttpWebRequest.Credentials = new NetworkCredential(wsConnectorData.AuthenticName, wsConnectorData.AuthenticPassword);

            if (wsConnectorData.UseCertificate)
                myHttpWebRequest.ClientCertificates.Add(WebServiceUtils.ExistsCertificate(wsConnectorData.Certificate));

            ServiceDescription serviceDescription = null;
            using (WebResponse myResponse = myHttpWebRequest.GetResponse())
            using (Stream myStream = myResponse.GetResponseStream())
                serviceDescription = ServiceDescription.Read(myStream);
         
            return serviceDescription != null;
        }

        public bool TestConnectionRFC(string rfcConnectionString, bool SAPConector) {
            bool connection = false;

            try {
                // SAPConector true uses the load-balancing connection string builder and
                // SapConnection; false uses R3Connection with _timeOutSap. Failures are logged in
                // full and rethrown with the message only.
                if (SAPConector) {
                    //monta o objeto de conexão com os parâmetros da string
                    SAPConnectionStringBuilderLoadBalance cnnSAPBuilder = new SAPConnectionStringBuilderLoadBalance(rfcConnectionString);

                    Dictionary<string, string> myparam = SapConnection.GeraDicSapConfigParameters(cnnSAPBuilder.ConnectionString);
                    using (SapConnection cnnRfc = new SapConnection(myparam)) {
                        cnnRfc.Open(string.Empty);
                        connection = true;
                        cnnRfc.Dispose();
                    }

                } else {
                    //monta o objeto de conexão com os parâmetros da string
                    SAPConnectionStringBuilder cnnSAPBuilder = new SAPConnectionStringBuilder(rfcConnectionString);
                    using (R3Connection cnnRfc = new R3Connection(cnnSAPBuilder.ConnectionString, _timeOutSap, string.Empty)) {
                        cnnRfc.Open();
                        connection = true;
                        cnnRfc.Close();
                    }

                }
            } catch (Exception ex) {
                string exMessage = ex.InnerException == null ? ex.Message : string.Format("{0}.{1}{2}.", ex.Message, Environment.NewLine, ex.InnerException.Message);
                string msgError = string.Format("Falha ao testar conexão RFC.{2} - Detalhes: {0}{2}Trace: {1}", exMessage, ex.StackTrace, Environment.NewLine);
                ETLUtils.ETLWriteEventLog("PW.ETL", msgError, EventLogEntryType.Error);

                throw new Exception(string.Format("Falha ao testar conexão RFC. Erro: {0}", ex.Message));

            }

            return connection;
        }

        public void VerificaInstalacaoSAPDlls(out bool? nomeProgramaSapCon, out bool? nomeProgramaLibRFC) {

            // Both checks run independently. A failing check is logged and reported as false
            // without stopping the other.
            nomeProgramaSapCon = null;
            nomeProgramaLibRFC = null;
            string msgError = String.Empty;
            try {
                nomeProgramaSapCon = SapConnection.CallSAPConnectorDll();
            } catch (Exception ex) {
                nomeProgramaSapCon = false;

                string msgRetorno = string.Format("Erro ao testar as Dlls da SAPConnector: {0} - StackTrace: {1}.", ex.Message, ex.StackTrace);
                if (ex.InnerException != null) msgRetorno += string.Format("InnerException: {0} - StackTrace: {1}.", ex.InnerException.Message, ex.InnerException.StackTrace);
                ETLUtils.ETLWriteEventLog("PW.ETL", msgRetorno, EventLogEntryType.Error);
            }


            try {
                nomeProgramaLibRFC = R3Connection.CallLibRFCConnectorDll();
             } catch (Exception ex) {
                nomeProgramaLibRFC = false;

                string msgRetorno = string.Format("Erro ao testar as Dlls da LibRFCConnector: {0} - StackTrace: {1}.", ex.Message, ex.StackTrace);
                if (ex.InnerException != null) msgRetorno += string.Format("InnerException: {0} - StackTrace: {1}.", ex.InnerException.Message, ex.InnerException.StackTrace);
                ETLUtils.ETLWriteEventLog("PW.ETL", msgRetorno, EventLogEntryType.Error);
            }
        }

        public void SetStatusPridenorConnector(DataSet DsPridenorConnector, string sessionID) {
            InitSession(sessionID);

            ServerDataAccess sda;
            ConnectionInfo connectionInfo;

            sda = new ServerDataAccess();
            connectionInfo = DataUtils.LoadDatabaseConfiguration(EnvironmentInformation.FrameworkConnection);
            DataUtils.OpenDatabaseConnection(connectionInfo, sda);

            DataTable myDataTable = new DataTable();

            try {
                // Only the first row of the connector table in the DataSet is used, and that table
                // must exist with at least one row. Values are embedded as quoted literals escaped
                // by EscapeSqlValue.
                string sqlText = string.Format("SELECT * FROM ETL_PRIDENOR_CONNECTOR WHERE ESC_ID = '{0}'", EscapeSqlValue(DsPridenorConnector.Tables["ETL_PRIDENOR_CONNECTOR"].Rows[0]["ESC_ID"]));
                
                myDataTable = sda.Select("ETL_PRIDENOR_CONNECTOR", sqlText);
               
                // The UPDATE runs only when a row with that ESC_ID already exists. Otherwise
                // nothing is written and no error is raised.
                if (myDataTable.Rows.Count > 0) {

                    string sqlQuery = string.Format("UPDATE ETL_PRIDENOR_CONNECTOR                            \r\n" +
                        "SET \r\n" +
                        "ESC_STATUS = '{0}',\r\n" +
                        "ETM_ID = '{1}',\r\n" +
                        "ESC_DATA_SET = '{2}',\r\n" +
                        "ESC_RETORNA_SUCESSO = '{3}' \r\n" +
                        "WHERE ESC_ID = '{4}'", EscapeSqlValue(DsPridenorConnector.Tables["ETL_PRIDENOR_CONNECTOR"].Rows[0]["ESC_STATUS"].ToString()),
                        EscapeSqlValue(DsPridenorConnector.Tables["ETL_PRIDENOR_CONNECTOR"].Rows[0]["ETM_ID"].ToString()),
                        EscapeSqlValue(DsPridenorConnector.Tables["ETL_PRIDENOR_CONNECTOR"].Rows[0]["ESC_DATA_SET"].ToString()),
                        EscapeSqlValue(DsPridenorConnector.Tables["ETL_PRIDENOR_CONNECTOR"].Rows[0]["ESC_RETORNA_SUCESSO"].ToString()),
                        EscapeSqlValue(DsPridenorConnector.Tables["ETL_PRIDENOR_CONNECTOR"].Rows[0]["ESC_ID"].ToString()));


                    DbCommand myDbCommand = sda.CreateCommand(sqlQuery);
                    // A CommandTimeout of 0 lets the command wait without limit.
                    myDbCommand.CommandTimeout = 0;
                    myDbCommand.CommandType = CommandType.Text;
                    myDbCommand.ExecuteNonQuery();
                }

   
            } finally {
                sda.CloseConnection();
            }  

        }
        public int GetStatusPridenorConnector() {
            return 0;
        }

        public DataSet GetPridenorConnector(string sessionID){
            InitSession(sessionID);

            ServerDataAccess sda;
            ConnectionInfo connectionInfo;

            sda = new ServerDataAccess();
            connectionInfo = DataUtils.LoadDatabaseConfiguration(EnvironmentInformation.FrameworkConnection);
            DataUtils.OpenDatabaseConnection(connectionInfo, sda);

            DataTable dtPridenorConnector = new DataTable();
            DataSet dsRetorno = new DataSet("DATA_SET");

            try {
                
                string sqlText = "SELECT * FROM ETL_PRIDENOR_CONNECTOR WHERE ESC_STATUS != 0";

                dtPridenorConnector = sda.Select("ETL_PRIDENOR_CONNECTOR", sqlText);

                // When no row has a status other than 0, the empty table structure is returned, so
                // callers always get one table with the expected columns.
                if (dtPridenorConnector.Rows.Count > 0)
                    dsRetorno.Tables.Add(dtPridenorConnector);
                else
                    dsRetorno.Tables.Add(sda.GetTableStructure("ETL_PRIDENOR_CONNECTOR"));

            } finally {
                sda.CloseConnection();
            }  

            return dsRetorno;
        }
        /// <summary>
        /// Recupera informações de Tarefa e descrição de erros existentes na tarefa gerada
        /// </summary>
        /// <param name="task_id">Identificador da tarefa</param>
        /// <returns>DataTable com os erros da tarefa.</returns>
        public DataTable GetErrosJobETL(string task_id, string sessionID) {
            return GetErrosJobETLInternal(task_id, true, sessionID);
        }
        public DataTable GetErrosJobETLInternal(string task_id, bool aux, string sessionID) {

            InitSession(sessionID);

            ServerDataAccess sda;
            ConnectionInfo connectionInfo;

            sda = new ServerDataAccess();
            connectionInfo = DataUtils.LoadDatabaseConfiguration(EnvironmentInformation.FrameworkConnection);
            DataUtils.OpenDatabaseConnection(connectionInfo, sda);

            DataTable dtErros = new DataTable("ERROS_JOB_ETL");

            try {
                string sqlText = string.Format("SELECT ESE_ORIGEM AS ORIGEM,  \r\n" +
                                                "ESE_POSSICAO AS POSICAO,\r\n" +
                                                "ESE_DADO_ORIG AS DADO_ORIG,\r\n" +
                                                "ESE_ERRO AS ERRO\r\n" +
                                            "FROM ETL_SCHEDULER_ERROS_LOG \r\n" +
                                            "WHERE SCD_TASKID = '{0}'", EscapeSqlValue(task_id));

                dtErros = sda.Select("ERROS_JOB_ETL", sqlText);


            } catch (Exception ex) {
                string exMessage = ex.InnerException == null ? ex.Message : string.Format("{0}.{1}{2}.", ex.Message, Environment.NewLine, ex.InnerException.Message);
                string msgError = string.Format("Falha ao Recuperar Erros/Observações ETL .{2} - Detalhes: {0}{2}Trace: {1}", exMessage, ex.StackTrace, Environment.NewLine);
                ETLUtils.ETLWriteEventLog("PW.ETL", msgError, EventLogEntryType.Error);

                throw new Exception(msgError);

            } finally {
                sda.CloseConnection();
            }

            return dtErros;
        }

        public DataSet GetDataSetSisRem(string sessionID) {
            InitSession(sessionID);

            ServerDataAccess sda;
            ConnectionInfo connectionInfo;

            sda = new ServerDataAccess();
            connectionInfo = DataUtils.LoadDatabaseConfiguration(EnvironmentInformation.FrameworkConnection);
            DataUtils.OpenDatabaseConnection(connectionInfo, sda);

            DataTable myDataTableMapping = new DataTable("ETL_MAPPING");
            DataTable myDataTableRemSys = new DataTable("ETL_REMOTE_SYSTEM");
            DataTable myDataTableRemSysParam = new DataTable("ETL_REM_SYS_PARAM");
            DataTable myDataTableTypeConn = new DataTable("ETL_TYPE_CONNECTION");
            
            DataSet myDataSet = new DataSet();

            try {
                string sqlText = "SELECT * FROM ETL_MAPPING";
                myDataTableMapping = sda.Select("ETL_MAPPING", sqlText);

                myDataSet.Tables.Add(myDataTableMapping);

                sqlText = "SELECT * FROM ETL_REMOTE_SYSTEM";
                myDataTableRemSys = sda.Select("ETL_REMOTE_SYSTEM", sqlText);

                myDataSet.Tables.Add(myDataTableRemSys);

                sqlText = "SELECT * FROM ETL_REM_SYS_PARAM";
                myDataTableRemSysParam = sda.Select("ETL_REM_SYS_PARAM", sqlText);

                myDataSet.Tables.Add(myDataTableRemSysParam);

                sqlText = "SELECT * FROM ETL_TYPE_CONNECTION";
                myDataTableTypeConn = sda.Select("ETL_TYPE_CONNECTION", sqlText);

                myDataSet.Tables.Add(myDataTableTypeConn);
            } finally {
                sda.CloseConnection();
            }

            return myDataSet;        
        }

        public DataTable GetDataLoadGrid(string sessionID) {
            InitSession(sessionID);

            ServerDataAccess sda;
            ConnectionInfo connectionInfo;

            sda = new ServerDataAccess();
            connectionInfo = DataUtils.LoadDatabaseConfiguration(EnvironmentInformation.FrameworkConnection);
            DataUtils.OpenDatabaseConnection(connectionInfo, sda);

            DataTable myDataTable = new DataTable();

            try {
                // The LEFT JOINs keep every configured parameter even without a process row; such
                // rows have null EPP columns. Within each parameter, the newest processing date
                // comes first.
                myDataTable = sda.Select("ETL_REM_SYS_PARAM", 
                                            "SELECT EPP.TASK_ID, EPP.TASK_OWNER, ERS.ERS_DESC, ETC.ETC_CODIGO, ETC.ETC_DESC, ETM.ETM_CODIGO, ETM.ETM_DESC , ERS.ERS_ID, ETC.ETC_ID, ETM.ETM_ID, ESP.ESP_ID, ESP.ESP_PARAMS,\r\n"+
                                                "EPP.EPP_ID, EPP.EPP_DATA_PROCESSAMENTO, EPP.EPP_DATA_TERMINO_PROCESSAMENTO, EPP.EPP_STATUS, EPP.EPP_LOG_RESUMO, EPP.EPP_DATA_ULT_ALTERACAO, EPP.EPP_VIEW,\r\n" +
                                                "EPP.EPP_FREQUENCIA, EPP.EPP_PARAMS_ADICIONAIS, ETM.ETM_XML, ETM.ETM_IMAGE\r\n" +
                                                "FROM ETL_REMOTE_SYSTEM ERS\r\n" +
                                                "INNER JOIN ETL_REM_SYS_PARAM ESP ON ERS.ERS_ID = ESP.ERS_ID\r\n" +
                                                "INNER JOIN ETL_MAPPING ETM ON ETM.ETM_ID = ESP.ETM_ID\r\n" +
                                                "INNER JOIN ETL_TYPE_CONNECTION ETC ON ETC.ETC_ID = ETM.ETC_ID\r\n" +
                                                "LEFT JOIN ETL_PAINEL_PROCESSO EPP ON EPP.ESP_ID = ESP.ESP_ID\r\n" +
                                                "LEFT JOIN PWF_SCHEDULER SCD ON SCD.SCD_TASKOWNER = EPP.TASK_OWNER AND SCD.SCD_TASKID = EPP.TASK_ID\r\n" +
                                                "ORDER BY ERS.ERS_DESC, ETM.ETM_CODIGO ASC, ERS.ERS_ID, ETC.ETC_ID, ETM.ETM_ID, ESP.ESP_ID, EPP.ESP_ID, \r\n" +
                                                "EPP.EPP_DATA_PROCESSAMENTO DESC");
            } catch (Exception ex) {
                string exMessage = ex.InnerException == null ? ex.Message : string.Format("{0}.{1}{2}.", ex.Message, Environment.NewLine, ex.InnerException.Message);
                string msgError = string.Format("Falha ao carregar informações para o Grid .{2} - Detalhes: {0}{2}Trace: {1}", exMessage, ex.StackTrace, Environment.NewLine);
                ETLUtils.ETLWriteEventLog("PW.ETL", msgError, EventLogEntryType.Error);

                throw new Exception(msgError);

            } finally {
                sda.CloseConnection();
            }

            return myDataTable;
        }

        public void ETLWriteEventLogTaskTela(string evento, string msg, EventLogEntryType tipo, string taskId, string sessionID) {
            InitSession(sessionID);

            ConnectionInfo connectionInfo = DataUtils.LoadDatabaseConfiguration(EnvironmentInformation.FrameworkConnection);

            try {
                ETLUtils.ETLWriteEventLogTaskTela(evento, msg, tipo, taskId, connectionInfo);
            } catch (Exception ex) {
                string exMessage = ex.InnerException == null ? ex.Message : string.Format("{0}.{1}{2}.", ex.Message, Environment.NewLine, ex.InnerException.Message);
                string msgError = string.Format("Falha ao escrever eventos do PW.ETL: '{3}' .{2} - Detalhes: {0}{2}Trace: {1}", exMessage, ex.StackTrace, Environment.NewLine, msg);
                ETLUtils.ETLWriteEventLog("PW.ETL", msgError, EventLogEntryType.Error);

                throw new Exception(msgError);
            }  
        }

        public string GetResumoLog(string taskId, string sessionID) {

            InitSession(sessionID);
            ServerDataAccess sda;
            ConnectionInfo connectionInfo;

            sda = new ServerDataAccess();
            connectionInfo = DataUtils.LoadDatabaseConfiguration(EnvironmentInformation.FrameworkConnection);
            DataUtils.OpenDatabaseConnection(connectionInfo, sda);

            DataTable myDataTable = new DataTable();

            try {
                ParameterList myParameterList = new ParameterList();
                myParameterList.AddParameter("TASK_ID", Operator.Equal, taskId);

                myDataTable = sda.Select("ETL_REM_SYS_PARAM", "SELECT EPP_LOG_RESUMO\r\n" +
                                                                    "FROM ETL_PAINEL_PROCESSO"
                                                                    , myParameterList);
            } catch (Exception ex) {
                string exMessage = ex.InnerException == null ? ex.Message : string.Format("{0}.{1}{2}.", ex.Message, Environment.NewLine, ex.InnerException.Message);
                string msgError = string.Format("Falha ao Recuperar o resumo do processo.{2} - Detalhes: {0}{2}Trace: {1}", exMessage, ex.StackTrace, Environment.NewLine);
                ETLUtils.ETLWriteEventLog("PW.ETL", msgError, EventLogEntryType.Error);
                
                throw new Exception(msgError);

            } finally {
                sda.CloseConnection();
            }

            // Only the first matching row is used. A task with no process row yields an empty
            // string.
            if (myDataTable.Rows.Count > 0) return myDataTable.Rows[0]["EPP_LOG_RESUMO"].ToString();
            else return string.Empty;

        }
        /// <summary>
        /// Método interno para verificar se existe Job de agendamento com origem Pridenor Connector em aberto.
        /// </summary>
        /// <param name="sessionID">Sessão se Servidor.</param>
        /// <returns>Dicionário com o ETM_ID e o TASK_ID do job em execução, vazio caso não exista.</returns>
        public Dictionary<string, string> CheckJobPridenorConnectorExecution(string sessionID){
            Dictionary<string, string> dicMapJob = new Dictionary<string, string>();

            string sqlCommand = "SELECT ESP.ETM_ID, EPP.TASK_ID, ESP.ESP_PARAMS\r\n " +
                " FROM ETL_PAINEL_PROCESSO EPP INNER JOIN ETL_REM_SYS_PARAM ESP ON ESP.ESP_ID = EPP.ESP_ID \r\n" +
                "WHERE EPP.EPP_STATUS IN (2)";
              
            DataTable dataJob = new DataTable("ETL_PAINEL_PROCESSO");

            this.InitSession(sessionID);
            this.ConnectToDatabase();

            try {
                //chama o método que executa o SELECT
                dataJob = this.ServerDataAccess.Select("ETL_PAINEL_PROCESSO", sqlCommand);
                // Stops at the first running job (EPP_STATUS 2) whose parameters have the
                // connector flag set. The dictionary therefore maps at most one ETM_ID to its
                // TASK_ID. A null ESP_PARAMS fails the cast and is rethrown as BusinessException.
                foreach(DataRow row in dataJob.Rows){
                    if (this.SysRemParamPridenorConnector((byte[])row["ESP_PARAMS"])) {
                        dicMapJob.Add(row["ETM_ID"].ToString(), row["TASK_ID"].ToString());
                        break;
                    }
              
                }
            } catch (Exception ex) {
                throw new BusinessException(ex.Message, ex.InnerException);
            } finally {
                this.CloseDatabaseConnection();
            }

            return dicMapJob;
        }

        private bool SysRemParamPridenorConnector(byte[] param){
            ETLParams etlParams = (ETLParams)Utils.DeSerializeObject(param);

            return etlParams != null && etlParams.PridenorConnector;

        }

        public string GetLoginSAP(string taskID, string extractionID, string sessionID) {

            string retLogin = string.Empty;

            string sqlCommand = string.Format("SELECT ESP.ESP_PARAMS\r\n " +
                " FROM ETL_PAINEL_PROCESSO EPP INNER JOIN ETL_REM_SYS_PARAM ESP ON ESP.ESP_ID = EPP.ESP_ID \r\n" +
                "WHERE EPP.TASK_ID = '{0}'\r\n" +
                " AND ESP.ETM_ID = '{1}' ", EscapeSqlValue(taskID), EscapeSqlValue(extractionID));
            DataTable ParamConnectSap = new DataTable("ETL_PAINEL_PROCESSO");

            this.InitSession(sessionID);
            this.ConnectToDatabase();

            try {
                //chama o método que executa o SELECT
                ParamConnectSap = this.ServerDataAccess.Select("ETL_PAINEL_PROCESSO", sqlCommand);

                // Only the first matching row counts. An empty string means no row, or no RFC
                // connection string in its parameters.
                foreach (DataRow row in ParamConnectSap.Rows) {
                    retLogin = this.GetConnectionSAP((byte[])row["ESP_PARAMS"]);
                    break;
                }
            } catch (Exception ex) {
                throw new BusinessException(ex.Message, ex.InnerException);
            } finally {
                this.CloseDatabaseConnection();
            }

            return retLogin;

        }

        private string GetConnectionSAP(byte[] param) {
            ETLParams etlParams = (ETLParams)Utils.DeSerializeObject(param);

            if (etlParams != null && !string.IsNullOrEmpty(etlParams.RFCConnectionString))
                return etlParams.RFCConnectionString;

            else return string.Empty;
        }
        /// <summary>
        /// Insere os resultados provenientes do SAP no servidor.
        /// </summary>
        /// <param name="taskID">O taskID da tarefa em execução </param>
        /// <param name="dataSAP"> O resultado de dados em formato binary. </param>
        /// <param name="recRemaining"> Número de registros vindo do SAP.</param>
        /// <param name="versionSAP"> Versão do extrator no SAP.</param>
        /// <param name="sessionID"> Sessão atual do servidor.</param>
        /// <returns> True caso a gravação obtenha êxito </returns>
        public bool InsertRecordsPridenorConnector(string taskID, byte[] dataSAP, long recRemaining, string versionSAP, string sessionID){

            this.InitSession(sessionID);
            this.ConnectToDatabase();

            // The business object for the connector table is obtained through CallServer with this
            // class's own SOAP name. The status methods below follow the same pattern.
            BusinessServer bsExt = (BusinessServer)CallServer("Zallavel.Software.ETL.EXT.Servers.Extracao.ExtracaoObject.soap");
            BusinessObject boExt = (BusinessObject)bsExt.GetBusinessObject("ETL_PRIDENOR_CONNECTOR");
            boExt.BusinessObjectInfo = new BusinessObjectInfo();
            // MetadataOnly is set so GetRecords serves as the schema source for the new row. Clear
            // drops any rows it still returns.
            boExt.BusinessObjectInfo.MetadataOnly = true;

            try {
                // gets the records
                DataSet rs = boExt.GetRecords();
                // adds a new row
                DataTable dtPridenorConnector = rs.Tables[0];
                dtPridenorConnector.Clear();
                DataRow row = dtPridenorConnector.NewRow();
                row["ESC_ID"] = Utils.NewGuid().ToString();
                row["ESC_TASKID"] = taskID;
                row["ESC_DS_SAP"] = dataSAP;
                row["ESC_DT_RET_SUC"] = DBNull.Value;
                // A row in this table moves through these statuses: 0 stored here, 1 handed out
                // for processing, 2 success records attached, 3 success records handed out, 4
                // finished, 5 closed by a later run. Status 6 marks a version conflict and is
                // never picked up by the reader of status 0 rows.
                row["ESC_STATUS"] = 0;
                row["ESC_QTD_REG_FAL_SAP"] = recRemaining;
                row["PWFCCID"] = Utils.NewGuid().ToString();

                // The text 'Versão não informada pelo SAP' is treated like an empty version. The
                // row is stored with status 6 and an explanatory message.
                if (string.IsNullOrEmpty(versionSAP) || versionSAP == "Versão não informada pelo SAP") {
                    row["ESC_STATUS"] = 6;
                    row["ESC_MSG_ERROR"] = "Não foi possível verificar a versão do mapeamento SAP, pois o parâmetro 'VERSAO' não existe no extrator.";
                }else {
                    string versionFormated = string.Empty;
                    // A mapping row must exist for taskID. Without one, Rows[0] throws and the
                    // insert fails as a BusinessException.
                    DataTable dtResult = this.GetMapExtractionJob(taskID);
                    string VersionMap = dtResult.Rows[0]["ETM_VERSION"].ToString();
                    string intId = dtResult.Rows[0]["INT_ID"].ToString();

                    if (!this.CompareVersionExtractions(VersionMap, versionSAP, intId, out versionFormated)) {
                        row["ESC_STATUS"] = 6;
                        row["ESC_MSG_ERROR"] = string.Format("Falha ao mapear os campos da Extração. {0}.", versionFormated);
                    }
                }

                // inserts the row
                dtPridenorConnector.Rows.Add(row);

                rs.Merge(dtPridenorConnector);
                // persists the changes
                bool success = false;
                boExt.ApplyChanges(rs, ref success);

                // On success this returns true. If the save reports errors, a BusinessException
                // lists every TableError row. Otherwise the failure is written to the task log and
                // false is returned.
                if (success) return success;

                //Monta as mensagens de erro para a exceção.
                string errMessage = string.Empty;
                if (rs.Tables["TableError"] != null && rs.Tables["TableError"].Rows.Count > 0) {
                    foreach (DataRow errorRow in rs.Tables["TableError"].Rows)
                        errMessage = string.Format("{0} Linha: {1}. Mensagem: {2}. Trace: {3}.",
                            errMessage, errorRow["LineRegister"], errorRow["Message"], errorRow["StackTrace"]);
                }

                if (!string.IsNullOrEmpty(errMessage)) throw new BusinessException(errMessage);

                //Joga o erro na tela para o Monitor do Pridenor Connector
                ETLUtils.ETLWriteEventLogTask("PW.ETL", "Não foi possível inserir os dados extraídos do SAP na tabela do Pridenor Connector.", EventLogEntryType.Error, taskID);

                return false;


            } catch (Exception ex) {

                throw new BusinessException(ex.Message, ex.InnerException);

            } finally {
                this.CloseDatabaseConnection();
            }
        }
        private bool CompareVersionExtractions(string versionETL, string VersionSAP, string intId, out string msgDetailComparison){
            msgDetailComparison = string.Empty;

            try {

                //Retira os pontos da versão para fazer a comparação, pois como enviado como string, não tem como comparar a versão.
                int versionSapParse = GetMainVersionNumber(VersionSAP);

                //Retira os pontos da versão para fazer a comparação, pois como enviado como string, não tem como comparar a versão.
                int versionMapParse = GetMainVersionNumber(versionETL);

                // Only the major numbers are compared, so '2.3' and '2.7' match. SAP at '3.0'
                // against '2.9' in the ETL is a conflict that names the ETL as outdated and '3.0'
                // as the target version. The method returns true exactly when no conflict message
                // was built.
                if (versionSapParse != versionMapParse) {
                    string ambienteDesatualizado = string.Empty;
                    string versaoAtual = string.Empty;

                    if (versionSapParse > versionMapParse){
                        ambienteDesatualizado = "ETL";
                        versaoAtual = VersionSAP;
                    }else {
                        ambienteDesatualizado = "SAP";
                        versaoAtual = versionETL;
                    }

                    string[] arrayVersionETL = versionETL.Split('.');
                    string[] arrayVersionSAP = VersionSAP.Split('.');

                   
                    msgDetailComparison = string.Format("A versão do extrator no ambiente SAP '{0}' é diferente do ETL '{1}'. Para corrigir o problema, atualize o extrator no ambiente {2} para a versão '{3}'.", VersionSAP, versionETL, ambienteDesatualizado, versaoAtual);

                  
                  
                    if (ExtracaoIndiretosPub(intId) && arrayVersionETL[0] == arrayVersionSAP[0]) {
                        ETLUtils.ETLWriteEventLog("PW.ETL", msgDetailComparison, EventLogEntryType.Error);                      
                    }
                   
                }

            } catch (Exception ex) {
                throw new Exception(ex.Message, ex.InnerException);
            }

            return string.IsNullOrEmpty(msgDetailComparison);

        }
        /// <summary>
        /// Método que valida se a extração é de Notas fiscais indiretos que possui suporte na BAPI
        /// Executa BAPI ao invés da RFC.
        /// </summary>
        /// <param name="intId">Id da Interface do Mapeamento</param>
        private bool ExtracaoIndiretosPub(string intId){

            ServerDataAccess sda;
            sda = new ServerDataAccess();
            ConnectionInfo connectionInfo = DataUtils.LoadDatabaseConfiguration(EnvironmentInformation.FrameworkConnection);           
            DataUtils.OpenDatabaseConnection(connectionInfo, sda);

            // Only the two listed interface IDs can return true. For any other ID the connection
            // is closed at once and false is returned. The comparison is exact, so case and braces
            // must match.
            if (intId != "A20F5F0C-5FA8-4492-9853-71296A4F14CA" && intId != "{069171d4-ab8a-4a54-bc4a-dd86c9c1f3ed}") { sda.CloseConnection(); return false; }

            try {

                ParameterList myParameterList = new ParameterList();

                //Query para verificar Notas Fiscais ao Invés de Linhas Faturadas, caso seja notas fiscais, o leiaute mudou e a versão é superior a 2;
                myParameterList.AddParameter("ESP_ID", Operator.Equal, intId);
                DataTable flagNotaFiscaisPub = sda.Select("ETL_SCHEDULER_LOG_PARAM", "SELECT ESP_VALUE FROM ETL_SCHEDULER_LOG_PARAM", myParameterList);

                string flag = string.Empty;

                if(flagNotaFiscaisPub.Rows.Count > 0)flag = flagNotaFiscaisPub.Rows[0]["ESP_VALUE"].ToString().ToUpper();

                // The flag is compared after ToUpper, so 's' and 'S' both count. No row or any
                // other value means false, and so does any error below.
                if (flag.Equals("S")) return true;

                return false;

            } catch (Exception ex) {
                ETLUtils.ETLWriteEventLog("PW.ETL", @"Não foi possivel verificar se o Parâmetro 'Notas Fiscais Detalhadas - PUB' está configuradado: " + ex.Message, EventLogEntryType.Error);
                return false;
            } finally {
                if (sda.Connected) sda.CloseConnection();
            } 
        
        }
        private int GetMainVersionNumber(string versionMap) {

            //Divide a string e pega apenas o número principal da versão
            int num = 0;

            // Split always yields at least one element, so '10.2.1' gives 10. A major part that is
            // not a number, such as 'v2.1', gives 0. A null version throws.
            string[] version = versionMap.Split('.');

            if (version != null && version.Length > 0)
                int.TryParse(version[0], out num);
            return num;

        }

        public DataSet GetMappingExtraction(string taskID, string sessionID) {
            DataSet datasetRetorno = new DataSet();
            DataSet ds = new DataSet();

            this.InitSession(sessionID);
            this.ConnectToDatabase();

            try {

                DataTable dtResult = this.GetMapExtractionJob(taskID);

                if (dtResult.Rows.Count == 0) throw new Exception("Erro ao encontrar o arquivo XML da extração do Pridenor Connector.");

                StringReader strReader = new StringReader(dtResult.Rows[0]["ETM_XML"].ToString());
                // ETM_XML is read as a DataSet, which must contain a table named Mapeamento or an
                // exception is thrown.
                ds.ReadXml(strReader);

                if (!ds.Tables.Contains("Mapeamento")) throw new Exception("Não foi encontrado o mapeamento para a extração do Pridenor Connector.");

                DataTable dtMapSAPITG = ds.Tables["Mapeamento"];

                datasetRetorno = this.MakeStruct(dtMapSAPITG);
                // Binary remoting format keeps the serialized DataSet smaller than the default XML
                // format.
                datasetRetorno.RemotingFormat = SerializationFormat.Binary;

                return datasetRetorno;

            } catch (Exception ex) {
                throw new Exception(ex.Message, ex.InnerException);
            } finally {
                // Clearing the locals here does not affect the DataSet already being returned.
                ds = null;
                datasetRetorno = null;
            }
        }

        private DataSet MakeStruct(DataTable dtMapSAPITG){

            DataSet dsRetorno  = new DataSet();
            // LIKE 'LF%' keeps rows whose TabelaEntrada starts with LF. DataTable comparisons are
            // case-insensitive by default, so 'lf...' matches too.
            string expressionRowsLF = string.Format("{0} like '{1}%'", "TabelaEntrada", "LF");

            // CopyToDataTable throws when no row matches, and that surfaces as the structure error
            // below.
            try {
                //Busca apenas as linhas que possuem campo LF, a lógica da regra de programação do cliente é manter no grupo apenas um LF, e nas linhas abaixo os camos respectivos da tabela de entrada do SAP.

                DataTable dtMapSAPLF = dtMapSAPITG.Select(expressionRowsLF).CopyToDataTable();

                dtMapSAPLF.TableName = dtMapSAPITG.TableName;

                //Cria as tabelas de acordo com os campos de entrada do leiaute do SAP.
                DataTable dtMapTables = null;

                string tableNameAux = string.Empty;


                foreach (DataRow rowLF in dtMapSAPLF.Rows) {
                    
                    string tableNameIn = rowLF["TabelaEntrada"].ToString();

                    // One table is built per TabelaEntrada, with a string column for each distinct
                    // CampoEntrada. A change of name merges the finished table into dsRetorno. A
                    // name that appears again later is merged into the existing table by
                    // DataSet.Merge, which adds its new columns. For example, rows LFA/F1, LFA/F2,
                    // LFB/G1 give tables LFA(F1, F2) and LFB(G1).
                    if (string.Compare(tableNameAux, tableNameIn) != 0) {
                        if(!string.IsNullOrEmpty(tableNameAux))
                            dsRetorno.Merge(dtMapTables);

                        tableNameAux = tableNameIn;
                        dtMapTables = new DataTable(rowLF["TabelaEntrada"].ToString());
                    }

                    DataColumn colNameMapTables = new DataColumn(rowLF["CampoEntrada"].ToString(), Type.GetType("System.String"));

                    if (!dtMapTables.Columns.Contains(colNameMapTables.ColumnName))
                        dtMapTables.Columns.Add(colNameMapTables);
                }

                dsRetorno.Merge(dtMapTables);

                return dsRetorno;      

            } catch(Exception ex) {
                throw new Exception(string.Format("Erro ao criar estrutura das tabelas ITGs no Pridenor Connector. Detalhes: {0}", ex.Message));
            } 
        }

        private DataTable GetMapExtractionJob(string taskID){
            string sqlCommand = string.Format("SELECT M.ETM_XML, M.ETM_VERSION, M.INT_ID\r\n " +
                " FROM ETL_MAPPING M INNER JOIN ETL_REM_SYS_PARAM R ON R.ETM_ID = M.ETM_ID\r\n" +
                "            INNER JOIN ETL_PAINEL_PROCESSO P ON P.ESP_ID = R.ESP_ID\r\n" +
                "WHERE P.TASK_ID = '{0}'", EscapeSqlValue(taskID));


            try {
                //chama o método que executa o SELECT
                DataTable mapExtract = this.ServerDataAccess.Select("ETL_MAPPING", sqlCommand);

                return mapExtract;

            } catch (Exception ex) {
                throw new Exception(ex.Message, ex.InnerException);
            } finally {
                // The database connection is closed here on every path. A caller that queries
                // again afterwards must reconnect first.
                this.CloseDatabaseConnection();
            }

        }
        /// <summary>
        /// Recupera os registros do PRIDENOR_CONNECTOR_ para gerar o buffer e envio ao SAP.
        /// </summary>
        /// <param name="taskID">O taskID da tarefa em execução </param>
        /// <param name="sessionID"> Sessão atual do servidor.</param>
        /// <returns> Retorna o total de registros em Binary </returns>
        public Dictionary<long, byte[]> GetRecordsPridenorConnector(string taskID, string sessionID){

            Dictionary<long, byte[]> dicRetorno = new Dictionary<long, byte[]>();
            long recRemaining = -1;
            bool updateSuccess = false;

            this.InitSession(sessionID);
            this.ConnectToDatabase();

            ParameterList filters = new ParameterList();

            filters.AddParameter("ESC_TASKID", Operator.Equal, taskID, Condition.And);
            filters.AddParameter("ESC_STATUS", Operator.Equal, 0);

            BusinessServer bsExt = (BusinessServer)this.CallServer("Zallavel.Software.ETL.EXT.Servers.Extracao.ExtracaoObject.soap");
            BusinessObject boExt = (BusinessObject)bsExt.GetBusinessObject("ETL_PRIDENOR_CONNECTOR");
            boExt.BusinessObjectInfo = new BusinessObjectInfo();
            boExt.ParameterList = filters;

            try {

                DataSet rsExt = boExt.GetRecords();

                if (rsExt.Tables.Count == 0)
                    return dicRetorno;
                
                //gera a tabela
                DataTable dtPridenorConnector = rsExt.Tables[0];

                //percorre os registros
                foreach (DataRow row in dtPridenorConnector.Rows) {

                    //convertendo o binary em array de bytes
                    recRemaining = Convert.ToInt64(row["ESC_QTD_REG_FAL_SAP"]);
                    byte[] buffer = (byte[])row["ESC_DS_SAP"];

                    // Setting status 1 as the rows are handed out keeps the next call from
                    // returning the same batches.
                    row["ESC_STATUS"] = 1;

                    // Entries are keyed by the remaining-record count stored with each batch. Two
                    // batches with the same count make Add throw, which fails the whole call.
                    dicRetorno.Add(recRemaining, buffer);
                }

                if (dtPridenorConnector.Rows.Count > 0) {
                    rsExt.Merge(dtPridenorConnector);

                    boExt.ApplyChanges(rsExt, ref updateSuccess);

                    if (!updateSuccess) {

                        string errMessage = string.Empty;
                        if (rsExt.Tables["TableError"] != null && rsExt.Tables["TableError"].Rows.Count > 0) {
                            foreach (DataRow errorRow in rsExt.Tables["TableError"].Rows)
                                errMessage = string.Format("{0} Linha: {1}. Mensagem: {2}. Trace: {3}.",
                                    errMessage, errorRow["LineRegister"], errorRow["Message"], errorRow["StackTrace"]);
                        }

                        if (!string.IsNullOrEmpty(errMessage)) throw new BusinessException(errMessage);

                        //Joga o erro na tela para o Monitor do Pridenor Connector
                        ETLUtils.ETLWriteEventLogTask("PW.ETL", "Não foi possível recuperar os dados extraídos do SAP da tabela do Pridenor Connector.", EventLogEntryType.Error, taskID);
                    }
                }


                return dicRetorno;
            } catch (Exception ex) {

                throw new BusinessException(ex.Message, ex.InnerException);

            } finally {
                this.CloseDatabaseConnection();
            }
        }
        /// <summary>
        /// Preenche o total de registros encontrados pelo Pridenor Connector no painel de processos.
        /// </summary>
        /// <param name="taskID">O taskID da tarefa em execução </param>
        /// <param name="recRemaining"> Número de registros vindo do SAP.</param>
        /// <param name="sessionID"> Sessão atual do servidor.</param>
        /// <returns> Mensagem com o resultado da atualização </returns>
        public string UpdateRegEncontradoPainelPridenorConnector(string taskID, long recRemaining, string sessionID) {

            this.InitSession(sessionID);
            this.ConnectToDatabase();

            try {

                DataTable dtPainelProcesso = this.ServerDataAccess.Select("ETL_PAINEL_PROCESSO", string.Format("SELECT * FROM ETL_PAINEL_PROCESSO WHERE TASK_ID = '{0}'", EscapeSqlValue(taskID)));

                if (dtPainelProcesso.Rows != null && dtPainelProcesso.Rows.Count > 0) {

                    // The total is filled only while it is null or '0'; an existing count is kept
                    // and reported back. Errors go to the task log and come back as a message,
                    // never as an exception.
                    if (dtPainelProcesso.Rows[0].IsNull("EPP_REGISTROS_ENCONTRADOS") || dtPainelProcesso.Rows[0]["EPP_REGISTROS_ENCONTRADOS"].ToString() == "0") {
                        dtPainelProcesso.Rows[0]["EPP_REGISTROS_ENCONTRADOS"] = recRemaining;
                        dtPainelProcesso.Rows[0]["PWFCCID"] = System.Guid.NewGuid();

                        this.ServerDataAccess.BatchUpdate(dtPainelProcesso);
                        if (this.ServerDataAccess.DataBaseException != null) throw this.ServerDataAccess.DataBaseException;

                        return string.Format("Foi preenchido o Total Registros encontrados pelo Pridenor Connector com '{0}' registros!", recRemaining);

                    } else {

                        return string.Format("Foram encontrados '{0}' registros pelo Pridenor Connector, porem o  Total Registros encontrados já estava Preenchido com '{1}' registros!",
                                              recRemaining, dtPainelProcesso.Rows[0]["EPP_REGISTROS_ENCONTRADOS"].ToString());

                    }

                } else {

                    return "Não foi possível a tarefa para preencher o Total Registros encontrados pelo Pridenor Connector!";

                }                

            } catch (Exception ex) {

                ETLUtils.ETLWriteEventLogTask("PW.ETL", string.Format("Falha ao Preencher o Total Registros encontrados pelo Pridenor Connector. Erro: '{0}' - StackTrace: '{1}' ", ex.Message, ex.StackTrace), EventLogEntryType.Error, taskID);
                return "Não foi possível Preencher o Total Registros encontrados pelo Pridenor Connector!";

            } finally {
                this.CloseDatabaseConnection();
            }
        }

        /// <summary>
        /// Insere os resultados a serem excluídos no SAP.
        /// </summary>
        /// <param name="taskID">O taskID da tarefa em execução </param>
        /// <param name="dtSuccessRecords"> O resultado a ser excluido </param>
        /// <param name="sessionID"> Sessão atual do servidor.</param>
        /// <returns> True caso  obtenha êxito, false caso ocurra erro em qualquer etapa do método </returns>
        public bool InsertSuccessReturnPridenorConnector(DataTable dtSuccessRecords, string taskID, string sessionID) {

            bool result = false;

            this.InitSession(sessionID);
            this.ConnectToDatabase();

            ParameterList filters = new ParameterList();

            filters.AddParameter("ESC_TASKID", Operator.Equal, taskID, Condition.And);
            filters.AddParameter("ESC_STATUS", Operator.Equal, 1);


            BusinessServer bsExt = (BusinessServer)this.CallServer("Zallavel.Software.ETL.EXT.Servers.Extracao.ExtracaoObject.soap");
            BusinessObject boExt = (BusinessObject)bsExt.GetBusinessObject("ETL_PRIDENOR_CONNECTOR");
            boExt.BusinessObjectInfo = new BusinessObjectInfo();
            boExt.ParameterList = filters;

            try {

                DataSet rsExt = boExt.GetRecords();

                if (rsExt.Tables.Count == 0)
                    return result;

                //gera a tabela
                DataTable dtPridenorConnector = rsExt.Tables[0];

                //percorre os registros
                foreach (DataRow row in dtPridenorConnector.Rows) {
                    //serializando a tabela de sucesso em array de bytes

                    row["ESC_DT_RET_SUC"] = Utils.SerializeObject(dtSuccessRecords);
                    // Every status 1 row of the task gets the same serialized success table and
                    // moves to 2. With no such rows there are no changes, and false is returned.
                    row["ESC_STATUS"] = 2;
                }

                if (dtPridenorConnector.GetChanges() != null) {

                    rsExt.Merge(dtPridenorConnector);


                    boExt.ApplyChanges(rsExt, ref result);

                    if (!result) {

                        //Monta as mensagens de error para a exceção.
                        string errMessage = string.Empty;
                        if (rsExt.Tables["TableError"] != null && rsExt.Tables["TableError"].Rows.Count > 0) {
                            foreach (DataRow errorRow in rsExt.Tables["TableError"].Rows)
                                errMessage = string.Format("{0} Linha: {1}. Mensagem: {2}. Trace: {3}.",
                                    errMessage, errorRow["LineRegister"], errorRow["Message"], errorRow["StackTrace"]);
                        }

                        if (!string.IsNullOrEmpty(errMessage)) throw new BusinessException(errMessage);

                        //Joga o erro na tela para o Monitor do Pridenor Connector
                        ETLUtils.ETLWriteEventLogTask("PW.ETL", "Não foi possível inserir os dados a serem excluídos no SAP da tabela do Pridenor Connector.", EventLogEntryType.Error, taskID);


                    }

                }

                return result;
            } catch (Exception ex) {

                throw new BusinessException(ex.Message, ex.InnerException);

            } finally {
                this.CloseDatabaseConnection();
            }

        }

        public DataSet GetRecordsSuccessReturnPridenorConnector(string taskID, string sessionID) {
            bool updateSuccess = false;
            DataSet dataSetRetorno = new DataSet();

            this.InitSession(sessionID);
            this.ConnectToDatabase();

            ParameterList filters = new ParameterList();
            filters.AddParameter("ESC_TASKID", Operator.Equal, taskID, Condition.And);
            filters.AddParameter("ESC_STATUS", Operator.Equal, 2);


            BusinessServer bsExt = (BusinessServer)this.CallServer("Zallavel.Software.ETL.EXT.Servers.Extracao.ExtracaoObject.soap");
            BusinessObject boExt = (BusinessObject)bsExt.GetBusinessObject("ETL_PRIDENOR_CONNECTOR");
            boExt.BusinessObjectInfo = new BusinessObjectInfo();
            boExt.ParameterList = filters;

            try {

                DataSet rsExt = boExt.GetRecords();

                // With no status 2 row, an empty DataSet is returned, still in binary format.
                if (rsExt.Tables.Count == 0 || (rsExt.Tables.Count > 0 && rsExt.Tables[0].Rows.Count == 0)) {
                    dataSetRetorno.RemotingFormat = SerializationFormat.Binary;
                    return dataSetRetorno;
                }

                //gera a tabela
                DataTable dtPridenorConnector = rsExt.Tables[0];

                // Only the first status 2 row is read and moved to 3.
                byte[] buffer = (byte[])dtPridenorConnector.Rows[0]["ESC_DT_RET_SUC"];

                DataTable dtSuccessRecords = (DataTable)Utils.DeSerializeObject(buffer);

                //atualiza o status para identificar que esta tarefa já passou para que a mesma não seja consumida novamente no call do workflow
                dtPridenorConnector.Rows[0]["ESC_STATUS"] = 3;


                if (dtPridenorConnector.GetChanges() != null) {
                    rsExt.Merge(dtPridenorConnector);
                    boExt.ApplyChanges(rsExt, ref updateSuccess);

                    if (!updateSuccess) {

                        //Monta as mensagens de error para a exceção.
                        string errMessage = string.Empty;
                        if (rsExt.Tables["TableError"] != null && rsExt.Tables["TableError"].Rows.Count > 0) {
                            foreach (DataRow errorRow in rsExt.Tables["TableError"].Rows)
                                errMessage = string.Format("{0} Linha: {1}. Mensagem: {2}. Trace: {3}.",
                                    errMessage, errorRow["LineRegister"], errorRow["Message"], errorRow["StackTrace"]);
                        }

                        if (!string.IsNullOrEmpty(errMessage)) throw new BusinessException(errMessage);

                        ETLUtils.ETLWriteEventLogTask("PW.ETL", "Não foi possível recuperar os dados a serem excluídos no SAP da tabela do Pridenor Connector.", EventLogEntryType.Error, taskID);

                    }
                }

                dataSetRetorno.Merge(dtSuccessRecords);
                dataSetRetorno.RemotingFormat = SerializationFormat.Binary;
                return dataSetRetorno;

            }  catch (Exception ex) {

                throw new BusinessException(ex.Message, ex.InnerException);

            } finally {
                this.CloseDatabaseConnection();
            }

            
        }

        public bool UpdateSuccessReturnPridenorConnector(string taskID, string sessionID){
            bool updateSuccess = false;
            DataTable dtPridenorConnector = new DataTable();

            this.InitSession(sessionID);
            this.ConnectToDatabase();

            ParameterList filters = new ParameterList();
            filters.AddParameter("ESC_TASKID", Operator.Equal, taskID, Condition.And);
            filters.AddParameter("ESC_STATUS", Operator.Equal, 3);

            BusinessServer bsExt = (BusinessServer)this.CallServer("Zallavel.Software.ETL.EXT.Servers.Extracao.ExtracaoObject.soap");
            BusinessObject boExt = (BusinessObject)bsExt.GetBusinessObject("ETL_PRIDENOR_CONNECTOR");
            boExt.BusinessObjectInfo = new BusinessObjectInfo();
            boExt.ParameterList = filters;

            try {

                DataSet rsExt = boExt.GetRecords();

                if (rsExt.Tables.Count == 0) return false;

                //gera a tabela
                dtPridenorConnector = rsExt.Tables[0];

                // Only the first status 3 row moves to 4. True means an update was attempted, and
                // a failed update without TableError rows is only logged. False means the task had
                // no status 3 row.
                if (dtPridenorConnector.Rows.Count > 0)
                    dtPridenorConnector.Rows[0]["ESC_STATUS"] = 4;

                if (dtPridenorConnector.GetChanges() != null) {
                    rsExt.Merge(dtPridenorConnector);

                    boExt.ApplyChanges(rsExt, ref updateSuccess);

                    if (!updateSuccess) {

                        //Monta as mensagens de error para a exceção.
                        string errMessage = string.Empty;
                        if (rsExt.Tables["TableError"] != null && rsExt.Tables["TableError"].Rows.Count > 0) {
                            foreach (DataRow errorRow in rsExt.Tables["TableError"].Rows)
                                errMessage = string.Format("{0} Linha: {1}. Mensagem: {2}. Trace: {3}.",
                                    errMessage, errorRow["LineRegister"], errorRow["Message"], errorRow["StackTrace"]);
                        }

                        if (!string.IsNullOrEmpty(errMessage)) throw new BusinessException(errMessage);

                        ETLUtils.ETLWriteEventLogTask("PW.ETL", "Não foi possível atualizar os registros da tabela do Pridenor Connector para o status 'Finalizado'.", EventLogEntryType.Error, taskID);

                    }

                    return true;
                }

                return false;

            } catch (Exception ex) {

                throw new BusinessException(ex.Message, ex.InnerException);

            } finally {
                this.CloseDatabaseConnection();
            }            
        }

        public bool DeletedSuccessReturnPridenorConnector(string taskID, string sessionID) {


            this.InitSession(sessionID);
            this.ConnectToDatabase();


            ParameterList filters = new ParameterList();
            filters.AddParameter("ESC_TASKID", Operator.Equal, taskID, Condition.And);
            filters.AddParameter("ESC_STATUS", Operator.Equal, 4);


            BusinessServer bsExt = (BusinessServer)this.CallServer("Zallavel.Software.ETL.EXT.Servers.Extracao.ExtracaoObject.soap");
            BusinessObject boExt = (BusinessObject)bsExt.GetBusinessObject("ETL_PRIDENOR_CONNECTOR");
            boExt.BusinessObjectInfo = new BusinessObjectInfo();
            boExt.ParameterList = filters;

            DataSet rsExt = boExt.GetRecords();
            this.CloseDatabaseConnection();

            // True when the task has at least one row in status 4.
            if (rsExt.Tables.Count == 0 || (rsExt.Tables.Count > 0 && rsExt.Tables[0].Rows.Count == 0)) return false;

            return true;
        }
        /// <summary>
        /// Método responssável finalizar registros Antigos do Pridenor Connector onde OBJETVO é limpar a tabela do Pridenor Connector
        /// </summary>
        public void FinalizePreviousPridenorConnector(string taskID, string sessionID) {
            this.InitSession(sessionID);
            this.ConnectToDatabase();
            bool updateSuccess = false;


            ParameterList filters = new ParameterList();
            filters.AddParameter("ESC_TASKID", Operator.Equal, taskID, Condition.And);
            filters.AddParameter("ESC_STATUS", Operator.Equal, 4);


            BusinessServer bsExt = (BusinessServer)this.CallServer("Zallavel.Software.ETL.EXT.Servers.Extracao.ExtracaoObject.soap");
            BusinessObject boExt = (BusinessObject)bsExt.GetBusinessObject("ETL_PRIDENOR_CONNECTOR");
            boExt.BusinessObjectInfo = new BusinessObjectInfo();
            boExt.ParameterList = filters;

            DataSet rsExt = boExt.GetRecords();

            // Tables[0] is read outside the try, so a failure there is not wrapped as
            // BusinessException.
            DataTable dtPridenorConnector = rsExt.Tables[0];

            try {

                // Every status 4 row of the task moves to 5.
                foreach (DataRow row in dtPridenorConnector.Rows)
                    row["ESC_STATUS"] = 5;

                if (dtPridenorConnector.GetChanges() != null) 
                    boExt.ApplyChanges(rsExt, ref updateSuccess);

            }  catch (Exception ex) {

                throw new BusinessException(ex.Message, ex.InnerException);

            } finally {
                this.CloseDatabaseConnection();
            }            
        }

        /// <summary>
        /// Método que valida se já existe alguma extração em andamento
        /// </summary>
        /// <param name="taskID">Identificador da tarefa que está sendo iniciada.</param>
        /// <param name="sessionID">Sessão do usuário logado.</param>
        /// <returns>True caso exista extração em andamento para a tarefa.</returns>
        public bool GetActiveExtraction(string taskID, string sessionID){
            this.InitSession(sessionID);
            this.ConnectToDatabase();

            // Process statuses 0, 1 and 2 count as active. The task ID is embedded as an escaped
            // literal.
            string sqlCommand = string.Format("SELECT EPP.TASK_ID FROM ETL_PAINEL_PROCESSO EPP WHERE EPP.EPP_STATUS IN (0, 1, 2) AND EPP.TASK_ID = '{0}'", EscapeSqlValue(taskID));
            DataTable taskActive = new DataTable("ETL_PAINEL_PROCESSO");

            try {

                taskActive = this.ServerDataAccess.Select("ETL_PAINEL_PROCESSO", sqlCommand);

                return taskActive.Rows.Count > 0;

            } catch (Exception ex) {
                throw new BusinessException(ex.Message, ex.InnerException);
            } finally {
                this.CloseDatabaseConnection();
            }                        
        }

        public string GetVersionsConflictMappings(string taskID, string sessionID) {
            this.InitSession(sessionID);
            this.ConnectToDatabase();

            ParameterList filters = new ParameterList();
            filters.AddParameter("ESC_TASKID", Operator.Equal, taskID, Condition.And);
            filters.AddParameter("ESC_STATUS", Operator.Equal, 6);

            BusinessServer bsExt = (BusinessServer)this.CallServer("Zallavel.Software.ETL.EXT.Servers.Extracao.ExtracaoObject.soap");
            BusinessObject boExt = (BusinessObject)bsExt.GetBusinessObject("ETL_PRIDENOR_CONNECTOR");
            boExt.BusinessObjectInfo = new BusinessObjectInfo();
            boExt.ParameterList = filters;

            string errorMsgVersion = string.Empty;

            try {

                    // Returns the message of the first status 6 row, or an empty string when the
                    // task has no version conflict.
                    DataSet rsExt = boExt.GetRecords();

                    if (rsExt.Tables.Count > 0 && rsExt.Tables[0].Rows.Count > 0)
                        errorMsgVersion = rsExt.Tables[0].Rows[0]["ESC_MSG_ERROR"].ToString();
                
                return errorMsgVersion;

            } catch (Exception ex) {

                throw new BusinessException(ex.Message, ex.InnerException);

            } finally {
                this.CloseDatabaseConnection();
            }  
        }

        /// <summary>
        /// Método que atualiza o método que efetuará a consulta dos crescimento de registros.
        /// registrosProcessados para efeito de progressão na barra de progresso.
        /// Efetua uma busca se o registroEcontrado for pra Zero, se for maior que zero retorna o já encontrado para efetuar o cálculo da barra de progresso.
        /// </summary>
        /// <param name="taskId">Indentificar da tarefa em execução</param>
        /// <param name="registrosEncontrados">Total de registros encontrados</param>
        /// <param name="registrosProcessados">Total de linhas de determinada tabela ou registros do delta, em caso de série e pridenor connector será a qtd. totais de registros</param>
        /// <returns>Retorna o valor de registrosEncontrados para ser atualizado na PW_SYSTEM_TASK pelo interno.</returns>
        public string UpdateLogResumoTotalRegistros(string taskId, string registrosEncontrados, long? registrosProcessados) {

            ServerDataAccess sda;
            ConnectionInfo connectionInfo;

            sda = new ServerDataAccess();
            connectionInfo = DataUtils.LoadDatabaseConfiguration(EnvironmentInformation.FrameworkConnection);
            DataUtils.OpenDatabaseConnection(connectionInfo, sda);

            // 'Não Identificado' is the answer when no branch below sets another. It is not empty,
            // so the row is still written.
            string varRetorno = "Não Identificado";

            //Enquanto o update na Thread não termina, em outras Threads as propiedades não são atualizadas.
            lock (this) {

                // The lock is on this instance, so it only serializes calls made through the same
                // object.
                try {

                    ParameterList myParameterList = new ParameterList();
                    myParameterList.AddParameter("TASK_ID", Operator.Equal, taskId);

                    DataTable myDataTable = sda.Select("ETL_PAINEL_PROCESSO", "SELECT * FROM ETL_PAINEL_PROCESSO"
                                                        , myParameterList);


                    if (myDataTable.Rows.Count > 0) {

                        // A null or empty found count leaves the stored found total untouched.
                        if (!string.IsNullOrEmpty(registrosEncontrados))
                            myDataTable.Rows[0]["EPP_REGISTROS_ENCONTRADOS"] = registrosEncontrados;

                        // The cases below depend on the stored EPP_REGISTROS_PROCESSADOS. Found
                        // '0' with no processed value sets processed to '0' and returns '0'.
                        // Processed 750 with stored null returns '750'. Processed 750 with stored
                        // 500 returns '750'. Processed 750 with stored 750 returns an empty string
                        // and skips the write. A stored value that is not a number leaves 'Não
                        // Identificado' as the answer.
                        if (registrosEncontrados == "0" && !registrosProcessados.HasValue) {
                            myDataTable.Rows[0]["EPP_REGISTROS_PROCESSADOS"] = "0";
                            varRetorno = "0";

                        } else if (registrosProcessados.HasValue) {

                            //Verifica primeiro se o campo não é nullo, a primeira vez que ele for tratado o registro Processado deve ser nulo, pois o pridenor connector não preenche o mesmo, para efeitos de progressão da barra de progresso.
                            if (myDataTable.Rows[0].IsNull("EPP_REGISTROS_PROCESSADOS")) {
                                varRetorno = registrosProcessados.ToString();
                            } else {

                                //Se não for nullo, verifica se possui conteúdo numérico dentro.
                                long registrosProcessadosAux;
                                if (long.TryParse(myDataTable.Rows[0]["EPP_REGISTROS_PROCESSADOS"].ToString(), out registrosProcessadosAux)) {

                                    if (registrosProcessados == registrosProcessadosAux)
                                        varRetorno = string.Empty;
                                    else
                                        varRetorno = registrosProcessados.ToString();
                                }
                            }

                            myDataTable.Rows[0]["EPP_REGISTROS_PROCESSADOS"] = registrosProcessados;

                        }

                        myDataTable.Rows[0]["PWFCCID"] = System.Guid.NewGuid();

                        // An empty answer means the processed count did not change, so the whole
                        // update is skipped, including the new PWFCCID.
                        if (!string.IsNullOrEmpty(varRetorno)) sda.BatchUpdate(myDataTable);

                    }
                } catch (Exception ex) {
                    // Errors are swallowed only when the caller passes 'Não Identificado' as the
                    // found count. Every other call rethrows them with a message prefix.
                    if (registrosEncontrados != "Não Identificado")
                        throw new Exception("Falha ao atualizar o contador de registros para barra de progresso. Erro: " + ex.Message);
                } finally {
                    if (sda.Connected) sda.CloseConnection();
                }
            }

            // This runs after the lock and the connection are released, on every path that does
            // not throw.
            ETLUtils.ClearPoolTask(taskId);

            return varRetorno;
        }
        /// <summary>
        /// Método que verifica a se determinado objeto é uma tabela.
        /// </summary>
        /// <param name="tableName">Nome da tabela a ser verificada.</param>
        /// <returns>True caso o objeto seja uma tabela válida.</returns>
        public bool IsATable(string tableName){

            // Only names made of letters, digits and _ . $ # [ ] " are queried, because the name
            // is concatenated into the SQL. For example, 'dbo.[ORDERS]' is tried, while 'ORDERS;
            // X' returns false at once.
            if (!IsValidSqlIdentifier(tableName)) return false;

            DataTable myDataTable = null;

            // WHERE 0 = 1 returns the column structure without reading any row. Any error, such as
            // an unknown table, counts as not a table.
            string sqlText = "SELECT * FROM " + tableName + " WHERE 0 = 1";
            ServerDataAccess sda;
            sda = new ServerDataAccess();

            try {
                DataUtils.OpenDatabaseConnection(DataUtils.LoadDatabaseConfiguration(EnvironmentInformation.FrameworkConnection), sda);
                myDataTable = sda.Select(tableName, sqlText);
            }catch (Exception) {
                //Caso exista uma exceção, retorna False, pois a tabela não é válida.
                return false;
            } finally {
                if (sda.Connected) sda.CloseConnection();
            }
            if (myDataTable != null)
                return myDataTable.Columns.Count > 0;
            return false;

        }

        /// <summary>
        /// Duplica os apóstrofos de um valor a ser usado entre aspas simples em um comando SQL.
        /// </summary>
        private static string EscapeSqlValue(object value) {
            // Null stays null, which String.Format renders as an empty string, so '{0}' becomes
            // ''. Otherwise each single quote is doubled, so a'b becomes a''b.
            if (value == null) return null;
            return value.ToString().Replace("'", "''");
        }

        /// <summary>
        /// Verifica se o nome informado é um identificador SQL válido.
        /// </summary>
        private static bool IsValidSqlIdentifier(string name) {
            return !string.IsNullOrEmpty(name) && Regex.IsMatch(name, @"^[A-Za-z0-9_\.\$#\[\]""]+$");
        }


        /// <summary>
        /// Método responsável ver verificar Lançamentos.
        /// </summary>
        /// <param name="sessionid">Sessão do Usuário</param>
        /// <param name="listIDs">IDs de contabilização</param>
        public List<LancamentoData> RecuperaLancmentos(string sessionid, ListIDsContabilizacao listIDs){
            List<LancamentoData> retorno = new List<LancamentoData>();

            LancamentoData lanctoData = new LancamentoData();
            lanctoData.id = "1";

            retorno.Add(lanctoData);

            return retorno;
        }
        public List<LancamentoData> RecuperaLancmentos2(string sessionid, object obj){
            List<LancamentoData> retorno = new List<LancamentoData>();

            LancamentoData lanctoData = new LancamentoData();
            lanctoData.id = "1";

            retorno.Add(lanctoData);

            return retorno;
        }

        public List<LancamentoData> RecuperaLancmentos3(string sessionid, System.Array arr){
            List<LancamentoData> retorno = new List<LancamentoData>();

            LancamentoData lanctoData = new LancamentoData();
            lanctoData.id = "1";

            retorno.Add(lanctoData);

            return retorno;
        }
        public List<LancamentoData> RecuperaLancmentos4(string sessionid, List<string> list){
            List<LancamentoData> retorno = new List<LancamentoData>();

            LancamentoData lanctoData = new LancamentoData();
            lanctoData.id = "1";

            retorno.Add(lanctoData);

            return retorno;
        }
    }
}
