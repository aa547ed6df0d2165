/*
 * Wraps one SAP remote function call: it holds the export, import and changing parameter
 * collections and the table collection, and runs the function either through the native RFC
 * library or, for other connection protocols, through RFCSoapProcessor. Execute and ExecuteDebug
 * start InternalExecute on a task and wait up to the configured timeout. InternalExecute marshals
 * every parameter and table into native arrays, calls RfcCallReceiveEx under the connection's
 * monitor, copies results back and frees native strings, and returns failures as text that
 * ExecuteAssinc turns into an ERPException. Execute(string TID) performs an indirect call with a
 * transaction id instead, and the same state can be written to or read from an XML form with
 * Imports, Exports and Tables sections. Callers fill the collections, execute, read Imports,
 * Changings and Tables, then Dispose.
 */
namespace Zallavel.Software.ETL.EXT.Common.SAPClasses
{
	using System;
    using System.IO;
    using Zallavel.Software.ETL.EXT.Common.Extracao;
	using System.Runtime.InteropServices;
	using System.Xml;
	using System.Text;
	using System.Threading.Tasks;
	using System.Threading;
	
	/// <summary>
	/// RFCFunction is an instance of an RFC enabled function.
	/// Fill in the import parameters, export parameters and tables and call Execute
	/// to run the function.
	/// Dispose this instance once it is no longer used to release the resources of its parameters and tables.
	/// </summary>
	public class RFCFunction : System.IDisposable
	{
		/// <summary>
		/// Used to create a RFC enabled function instance. You will usually not call this manually.
		/// </summary>
		/// <param name="functionName">The RFC enabled function name to be used</param>
		/// <param name="timeOutSap">Timeout in minutes</param>
		/// <param name="taskId">Task identifier used for logging</param>
		
		public RFCFunction(string functionName, int timeOutSap, string taskId)
		{
            // Both constructors create the four collections once; the properties return these same
            // instances, so callers fill them in place rather than replacing them.
            _taskId = taskId;
            _timeOutSap = timeOutSap;
			_imports=new RFCParameterCollection();
			_exports=new RFCParameterCollection();
			_changings=new RFCParameterCollection();
			_tables=new RFCTableCollection();
			_sendHttpCommitWork=false;
			// The name is stored upper-cased and trimmed, so " bapi_test " becomes "BAPI_TEST",
			// and a null name throws here. This constructor leaves the connection null, so
			// Connection must be set before any execute call or that call fails with an
			// ERPException.
			_name=functionName.ToUpper().Trim();
		}
		
		
		/// <summary>
		/// Used to create a RFC enabled function instance. You will usually not call this manually.
		/// </summary>
		/// <param name="connection">Connection with which this RFC is associated</param>
		/// <param name="functionName">The RFC enabled function name to be used</param>
		/// <param name="timeOutSap">Timeout in minutes</param>
		/// <param name="taskId">Task identifier used for logging</param>
		public RFCFunction(R3Connection connection,string functionName,int timeOutSap, string taskId)
		{
            _taskId = taskId;
		    _timeOutSap = timeOutSap;
		    _imports=new RFCParameterCollection();
			_exports=new RFCParameterCollection();
			_changings=new RFCParameterCollection();
			_tables=new RFCTableCollection();
			_sendHttpCommitWork=false;
			// Binding the connection here lets the execute methods run without setting Connection
			// afterwards.
			_connection=connection;
			_name=functionName.ToUpper().Trim();
		}
		
		/// <summary>
		/// Writes a column description as a Structure element whose attributes carry FixedLength
		/// and the ABAP structure name, followed by one empty element per column, named after it,
		/// with Type, Length, Offset and Decimals attributes; XMLToColumnCollection reads the same
		/// layout back.
		/// </summary>
		private static void ColumnsToXML(StringBuilder st, RFCTableColumnCollection cols)
		{
			st.Append("<Structure FixedLength=\"" + cols.FixedLength.ToString() + "\" ABAPStructureName=\"" 
				+ cols.ABAPStructureName + "\">");
			foreach (RFCTableColumn rtc in cols)
			{
				// Column names become element names, so a name that is not a valid XML name makes
				// the later LoadXml in CreateXmlDocument throw.
				st.Append("<" + rtc.Name + " Type=\"" + rtc.Type.ToString() 
					+ "\" Length=\"" + rtc.Length.ToString() 
					+ "\" Offset=\"" + rtc.Offset.ToString() 
					+ "\" Decimals=\"" + rtc.Decimals.ToString() + "\">");
				st.Append("</" + rtc.Name + ">");
			}
			st.Append("</Structure>");
		}

		/// <summary>
		/// Rebuilds the whole function from a parsed document. The collections are emptied first,
		/// so a load replaces earlier content instead of merging with it. Imports, Exports and
		/// Tables sections are each required and a missing one raises ERPException; no Changings
		/// section is read, so Changings stays empty after any load.
		/// </summary>
		private void InnerLoadFromXML(XmlDocument xdoc)
		{
			_imports.Clear(); // init
			_exports.Clear();
			_changings.Clear();
			_tables.Clear();
			XmlElement elem=xdoc.DocumentElement;
			if (!elem.HasChildNodes) 
                throw new ERPException("No nodes found");
			XmlNode rfcFunc=RFCSoapProcessor.FindNodeInNode(elem,"RfcFunction");
			if (rfcFunc==null) 
                throw new ERPException("No RfcFunction node found");
			// Going through the Name setter applies the same upper-casing and trimming as the
			// constructors.
			Name=RFCSoapProcessor.GetAttributeValueFromNode(rfcFunc,"Name");
			XmlNode impNode=RFCSoapProcessor.FindNodeInNode(rfcFunc,"Imports");
			if (impNode==null) 
                throw new ERPException("No Imports node found");
			XMLToParamCollection(impNode,_imports);
			XmlNode expNode=RFCSoapProcessor.FindNodeInNode(rfcFunc,"Exports");
			if (expNode==null) 
                throw new ERPException("No Exports node found");
			XMLToParamCollection(expNode,_exports);
			XmlNode tablesNode=RFCSoapProcessor.FindNodeInNode(rfcFunc,"Tables");
			if (tablesNode==null) 
                throw new ERPException("No Tables node found");
			foreach (XmlNode node in tablesNode.ChildNodes)
			{
				// Each child of Tables becomes one table named after its element. It must carry a
				// Structure child describing its columns, and only children named item become
				// rows, so the Structure child is not taken as a row.
				RFCTable rt=Tables.Add(node.Name);
				XmlNode strucNode=RFCSoapProcessor.FindNodeInNode(node,"Structure");
				if (strucNode==null) 
                    throw new ERPException("Could not find structure node for table '" + node.Name + "'");
				XMLToColumnCollection(strucNode,rt.Columns);
				// The table's row width is taken from the FixedLength attribute that was just read
				// into its column collection.
				rt.FixedLength=rt.Columns.FixedLength;
				foreach (XmlNode rowNode in node.ChildNodes)
				{
					if (rowNode.Name=="item")
					{
						RFCStructure rs=rt.AddRow();
						XMLToRFCStructure(rowNode,rs);
					}
				}
			}
		}
		
		/// <summary>
		/// Loads the RFCFunction from a StreamReader instance.
		/// Usually not called manually.
		/// </summary>
		/// <param name="reader"></param>
		
		public void LoadFromXML(System.IO.StreamReader reader)
		{
			XmlDocument xdoc=new XmlDocument();
			// Setting XmlResolver to null keeps the loader from resolving external DTDs or
			// entities referenced by the document.
			xdoc.XmlResolver=null;
			xdoc.Load(reader);
			InnerLoadFromXML(xdoc);
		}
		
		/// <summary>
		/// Loads the RFCFunction from a string which is the name of an XML file.
		/// Usually not called manually.
		/// </summary>
		/// <param name="FileName"></param>
		public void LoadFromXML(string FileName)
		{
			XmlDocument xdoc=new XmlDocument();
			// Follows the same loading rules as the StreamReader overload; a missing file or
			// malformed XML throws from Load before any collection is cleared.
			xdoc.XmlResolver=null;
			xdoc.Load(FileName);
			
			InnerLoadFromXML(xdoc);
        }
        
        /// <summary>
        /// Loads the RFCFunction from an XmlDocument.
        /// </summary>
        /// <param name="xdoc"></param>
        public void LoadFromXML(XmlDocument xdoc)
        {
            // The caller has already parsed the document, so only the rebuild of the collections
            // happens here.
            InnerLoadFromXML(xdoc);
        }
		
		/// <summary>
		/// Writes each parameter as an element named after it with Type, Length and Decimals
		/// attributes. Plain values are converted by Converts.NETToSoap into element text;
		/// structure values instead get their column description followed by exactly one item
		/// element holding each field, which XMLToParamCollection reads back through its optional
		/// item lookup.
		/// </summary>
		private static void ParamCollectionToXML(StringBuilder b, RFCParameterCollection parcol)
		{
			for (int i=0;i<parcol.Count;i++)
			{
				b.Append("<" + parcol[i].Name + " Type=\"" + parcol[i].Type.ToString() 
					+ "\" Length=\"" + parcol[i].Length.ToString() 
					+ "\" Decimals=\"" + parcol[i].Decimals.ToString() + "\">");
				if (!parcol[i].IsStructure())
					b.Append(Converts.NETToSoap(parcol[i].ParamValue,parcol[i].Type));
				else
				{
					RFCStructure str=parcol[i].ToStructure();
					ColumnsToXML(b,str.Columns);
					b.Append("<item>");
					for (int j=0;j<str.Columns.Count;j++)
					{
						b.Append("<" + str.Columns[j].Name + ">");
						b.Append(Converts.NETToSoap(str[j],str.Columns[j].Type));
						b.Append("</" + str.Columns[j].Name + ">");
					}
					b.Append("</item>");
				}
				b.Append("</" + parcol[i].Name + ">");
			}
		}

		/// <summary>
		/// Assembles the document as a string in the order Imports, Exports, Tables and parses it
		/// with LoadXml, so any text that is not well-formed XML surfaces here as an XmlException.
		/// Changings are not part of the output, so a save followed by a load brings them back
		/// empty.
		/// </summary>
		private XmlDocument CreateXmlDocument()
		{
			StringBuilder b=new StringBuilder();
			// The declared ISO-8859-1 encoding is the one XmlDocument.Save uses when SaveToXML
			// writes a file.
			b.Append("<?xml version=\"1.0\" encoding=\"ISO-8859-1\" ?>");
			b.Append("<RfcFunction Name=\"" + Name + "\">");
			b.Append("<Imports>");
			ParamCollectionToXML(b,_imports);
			b.Append("</Imports>");
			b.Append("<Exports>");
			ParamCollectionToXML(b,_exports);
			b.Append("</Exports>");
			b.Append("<Tables>");
			TableCollectionToXML(b,_tables);
			b.Append("</Tables>");
			b.Append("</RfcFunction>");
			XmlDocument xdoc=new XmlDocument();
			xdoc.LoadXml(b.ToString());
			return xdoc;
		}
		
		/// <summary>
		/// Return this RFC instance as XML.
		/// </summary>
		/// <returns>XML Structure of this instance</returns>
		
		public XmlDocument SaveToXML()
		{
			// Each call builds a fresh document from the current contents of the collections.
			return CreateXmlDocument();
		}
		
		/// <summary>
		/// Save this RFC instance as XML.
		/// </summary>
		/// <param name="Filename">File name for saving to XML</param>
		public void SaveToXML(string Filename)
		{
			XmlDocument xdoc=CreateXmlDocument();
			// Save creates the file or overwrites an existing file of that name.
			xdoc.Save(Filename);
		}
		
		/// <summary>
		/// Writes each table as an element named after it, holding its Structure description and
		/// then one item per row, each item containing one element per column in column order; 2
		/// rows of 3 columns give 2 item elements with 3 children each. Values come from the
		/// table's [row, column] indexer, converted by Converts.NETToSoap.
		/// </summary>
		private static void TableCollectionToXML(StringBuilder b, RFCTableCollection tabcol)
		{
			for (int i=0;i<tabcol.Count;i++)
			{
				b.Append("<" + tabcol[i].Name + ">");
				ColumnsToXML(b,tabcol[i].Columns);
				for (int j=0;j<tabcol[i].RowCount;j++)
				{
					b.Append("<item>");
					for (int k=0;k<tabcol[i].Columns.Count;k++)
					{
						b.Append("<" + tabcol[i].Columns[k].Name + ">");
						b.Append(Converts.NETToSoap(tabcol[i][j,k],tabcol[i].Columns[k].Type));
						b.Append("</" + tabcol[i].Columns[k].Name + ">");
					}
					b.Append("</item>");
				}
				b.Append("</" + tabcol[i].Name + ">");
			}
		}
		
		/// <summary>
		/// Fills a column collection from a Structure element. The structure-level attributes are
		/// read inside a catch-all, so a missing or non-numeric FixedLength does not stop the load
		/// and leaves the collection's earlier value in place. Each column's Length, Decimals,
		/// Offset and Type are converted without a guard, so a bad value there aborts the load.
		/// </summary>
		private static void XMLToColumnCollection(XmlNode strucNode, RFCTableColumnCollection cols)
		{
			try
			{
				cols.ABAPStructureName=RFCSoapProcessor.GetAttributeValueFromNode(strucNode,"ABAPStructureName");
				cols.FixedLength=Convert.ToInt32(RFCSoapProcessor.GetAttributeValueFromNode(strucNode,"FixedLength"));
			}
			catch {}
			
			foreach (XmlNode colNode in strucNode.ChildNodes)
			{
				int len=Convert.ToInt32(RFCSoapProcessor.GetAttributeValueFromNode(colNode,"Length"));
				int deci=Convert.ToInt32(RFCSoapProcessor.GetAttributeValueFromNode(colNode,"Decimals"));
				int offs=Convert.ToInt32(RFCSoapProcessor.GetAttributeValueFromNode(colNode,"Offset"));
				RFCTYPE typ=Converts.StringTypeToRFCType(RFCSoapProcessor.GetAttributeValueFromNode(colNode,"Type"));
				string nam=colNode.Name;
				// Columns are added in document order, which matches the index order the writer
				// methods use when emitting rows.
				cols.Add(nam,len,deci,typ,offs);
			}
		}
		
		/// <summary>
		/// Turns each child element into a parameter, with its name taken from the element and
		/// Type, Length and Decimals taken from its attributes. A STRUCTURE parameter requires a
		/// Structure child, which becomes a new RFCStructure as its value, filled from an item
		/// child when one exists and otherwise left as created. Any other type takes its value from
		/// the element's inner XML through Converts.SOAPToNET.
		/// </summary>
		private static void XMLToParamCollection(XmlNode node, RFCParameterCollection parcol)
		{
			foreach (XmlNode paraNode in node.ChildNodes)
			{
				string nam=paraNode.Name;
				RFCTYPE typ=Converts.StringTypeToRFCType(RFCSoapProcessor.GetAttributeValueFromNode(paraNode,"Type"));
				int len=Convert.ToInt32(RFCSoapProcessor.GetAttributeValueFromNode(paraNode,"Length"));
				int deci=Convert.ToInt32(RFCSoapProcessor.GetAttributeValueFromNode(paraNode,"Decimals"));
				RFCParameter pa=parcol.Add(nam,typ,len,deci);
				if (pa.Type==RFCTYPE.STRUCTURE)
				{
					XmlNode strucNode=RFCSoapProcessor.FindNodeInNode(paraNode,"Structure");
					if (strucNode==null) 
                        throw new ERPException("Could not find <Structure> in Structure node " + paraNode.Name);
					RFCTableColumnCollection withCols=new RFCTableColumnCollection();
					XMLToColumnCollection(strucNode,withCols);
					RFCStructure ws=new RFCStructure(withCols);
					pa.ParamValue=ws;
					XmlNode strucItemNode=RFCSoapProcessor.FindNodeInNode(paraNode,"item");
					if (strucItemNode!=null)
						XMLToRFCStructure(strucItemNode,pa.ToStructure());
				}
				else
					pa.ParamValue=Converts.SOAPToNET(paraNode.InnerXml,pa.Type);
			}
		}
		
		/// <summary>
		/// Fields are matched to columns by element name rather than by position, so their order
		/// inside the item does not matter.
		/// </summary>
		private static void XMLToRFCStructure(XmlNode itemNode, RFCStructure struc)
		{
			foreach (XmlNode paraNode in itemNode)
			{
				string colnam=paraNode.Name;
				object obj=Converts.SOAPToNET(paraNode.InnerXml,struc.Columns[colnam].Type);
				struc[colnam]=obj;
			}
		}
		
		/// <summary>
		/// Release memory resources consumed by this instance of RFCFunction
		/// </summary>

        public void Dispose()
        {
            // Exports, Imports, Changings and Tables are each disposed item by item and then
            // emptied, so a second Dispose finds empty collections and only repeats the clearing
            // and the collection below.
            foreach (RFCParameter item in Exports)
                item.Dispose();
            Exports.Clear();

            foreach (RFCParameter item in Imports)
                item.Dispose();
            Imports.Clear();

            foreach (RFCParameter item in Changings)
                item.Dispose();
            Changings.Clear();

            foreach (RFCTable item in Tables)
                item.Dispose();
            Tables.Clear();

            // Forces a full garbage collection every time Dispose is called.
            GC.Collect();
        }
        
        /// <summary>Funcao interna de excecucao de RFC
        /// </summary>
        /// <returns>retorna o caminho do arquivo de estrutura das tabelas, ou a string de erro se a execução falhar</returns>
        private string InternalExecute(string nomefuncao)
        {
            // Returns the table-structure file path on success, which is empty when no debug name
            // was given, or a message starting with "Erro no InternalExecute" when anything
            // throws; ExecuteAssinc tells the two apart by looking for "Erro". The outermost catch
            // converts every exception below into that returned message.
            try
            {
                string EstruturaTabelasPath = string.Empty;
                string additionalError = string.Empty;
                try
                {
                    // This block only builds a description of the call for error texts, listing
                    // each import and export as name = value and each table with its row count; if
                    // reading any value throws, a fixed placeholder text is used instead and the
                    // call still proceeds.
                    string varImport = "(Imports: ";
                    foreach (RFCParameter item in Imports)
                        varImport += string.Format("{0}{1} = {2}",string.IsNullOrEmpty(varImport) ? string.Empty : " | ", item.Name, item.ParamValue);
                    varImport += ")-(Exports: ";
                    foreach (RFCParameter item in Exports)
                        varImport += string.Format("{0}{1} = {2}", string.IsNullOrEmpty(varImport) ? string.Empty : " | ", item.Name, item.ParamValue);
                    varImport += ")";
                    string varTables = string.Empty;
                    foreach (RFCTable item in Tables)
                        varTables += string.Format("{0}{1} ({2} registro(s))", string.IsNullOrEmpty(varTables) ? string.Empty : " | ", item.Name, item.Rows.Count);
                    additionalError = string.Format(" Nome '{0}' parâmetro(s) {1} e a(s) tabela(s): {2}", Name, varImport, varTables);
                }
                catch (Exception)
                {
                    additionalError = " 'Não foi possivel Preenche os Parâmetros RFC' ";
                }
                additionalError = Environment.NewLine + additionalError + Environment.NewLine; // Enviar com quebra de linha para o ETL Monitoramento

                // Changes the process-wide current directory to the temp path before the call,
                // which affects every thread of the process.
                Environment.CurrentDirectory = ETLUtils.GetTempPath();

                if (Connection == null)
                    throw new Extracao.ERPException(string.Format("Erro na execução da função: '{0}' Conexão não definida", Name));

                // Only the RFC protocol goes through the native library; any other protocol is
                // delegated to Execute(""), which runs the SOAP processor with an empty
                // transaction id and writes no structure file.
                if (Connection.Protocol == ClientProtocol.RFC)
                {
                    // UseRFCWrapper is refused outright on this path, so setting it makes every
                    // native execution fail.
                    if (UseRFCWrapper )
                    {
                        throw new Extracao.ERPException(string.Format("Erro na execução da função: '{0}' O componente SAP não funciona com a propriedade 'UseRFCWrapper'", Name));
                    }

                    try
                    {
                        //
                        // Process as real RFC 
                        //
                        try
                        {
                            // In a multithreaded environment the connection object itself is the
                            // lock, held until the finally at the end of this block, so only one
                            // call at a time uses the native handle; Execute(string TID) takes the
                            // same lock.
                            if (Connection.MultithreadingEnvironment)
                                System.Threading.Monitor.Enter(Connection);

                            // A handle of zero or less means the connection is not open, and the
                            // call stops before any marshalling.
                            if (!(Connection.RFCHandle > 0))
                                throw new Extracao.ERPException(string.Format("Erro na execução da função: '{0}' Conexão não é valida", Name));

                            // Converts.IsUnicode is static, so this sets the string conversion
                            // mode for every later conversion until another call changes it.
                            Converts.IsUnicode = Connection.IsUnicode;

                            // Each native array has one slot more than its collection; the extra
                            // slot keeps its default value and ends the list for the native call.
                            // With 3 exports the array holds 4 entries, the last one empty.
                            RFC_PARAMETER[] exports = new RFC_PARAMETER[Exports.Count + 1];
                            RFC_PARAMETER[] imports = new RFC_PARAMETER[Imports.Count + 1];
                            RFC_PARAMETER[] changings = new RFC_PARAMETER[Changings.Count + 1];
                            RFC_TABLE[] tables = new RFC_TABLE[Tables.Count + 1];

                            //
                            // Fill exports
                            //
                            int i;
                            RFCTYPE through_type;
                            // Structures travel as a flat CHAR buffer of the parameter's Length,
                            // internal tables as XMLDATA with length 0 and strings with length 0;
                            // a STRUCTURE of Length 40 becomes CHAR 40, while a STRING of any size
                            // is passed with 0. Export values are only sent and are not read back.
                            for (i = 0; i < Exports.Count; i++)
                            {

                                through_type = Exports[i].Type;
                                if (through_type == RFCTYPE.STRUCTURE)
                                    through_type = RFCTYPE.CHAR;

                                if (through_type == RFCTYPE.ITAB)
                                {
                                    through_type = RFCTYPE.XMLDATA;
                                    exports[i] = new RFC_PARAMETER(Exports[i].Name, (int)through_type, 0, Exports[i].Reference());
                                }
                                else if (through_type == RFCTYPE.STRING)
                                    exports[i] = new RFC_PARAMETER(Exports[i].Name, (int)through_type, 0, Exports[i].Reference());
                                else
                                    exports[i] = new RFC_PARAMETER(Exports[i].Name, (int)through_type, Exports[i].Length, Exports[i].Reference());
                            }
                            //
                            // Fill imports
                            //
                            for (i = 0; i < Imports.Count; i++)
                            {
                                through_type = Imports[i].Type;
                                if (through_type == RFCTYPE.STRUCTURE)
                                    through_type = RFCTYPE.CHAR;

                                if (through_type == RFCTYPE.ITAB)
                                {
                                    through_type = RFCTYPE.XMLDATA;
                                    imports[i] = new RFC_PARAMETER(Imports[i].Name, (int)through_type, 0, Imports[i].Reference());
                                }
                                else if (through_type == RFCTYPE.STRING)
                                    imports[i] = new RFC_PARAMETER(Imports[i].Name, (int)through_type, 0, Imports[i].Reference());
                                else
                                    imports[i] = new RFC_PARAMETER(Imports[i].Name, (int)through_type, Imports[i].Length, Imports[i].Reference());
                            }
                            //
                            // Fill changings
                            //
                            for (i = 0; i < Changings.Count; i++)
                            {
                                through_type = Changings[i].Type;
                                if (through_type == RFCTYPE.STRUCTURE)
                                    through_type = RFCTYPE.CHAR;

                                if (through_type == RFCTYPE.ITAB)
                                {
                                    through_type = RFCTYPE.XMLDATA;
                                    changings[i] = new RFC_PARAMETER(Changings[i].Name, (int)through_type, 0, Changings[i].Reference());
                                }
                                else if (through_type == RFCTYPE.STRING)
                                    changings[i] = new RFC_PARAMETER(Changings[i].Name, (int)through_type, 0, Changings[i].Reference());
                                else
                                    changings[i] = new RFC_PARAMETER(Changings[i].Name, (int)through_type, Changings[i].Length, Changings[i].Reference());
                            }
                            //
                            // Fill tables
                            //
                            for (i = 0; i < Tables.Count; i++)
                            {
                                // Unless ConnectorTarget is set, each table is emptied first so it
                                // ends up holding only rows returned by this call; with
                                // ConnectorTarget the existing rows are passed as they are.
                                if(!ConnectorTarget)
                                {
                                    Tables[i].Clear(); // empty table
                                }
                                
                                // The native handle and row length describe each table to
                                // RfcCallReceiveEx; the rows are only read back into the table
                                // later, by GetItFill.
                                IntPtr hTable = Tables[i].Handle();
                                tables[i] = new RFC_TABLE(Tables[i].Name, 0, Tables[i].RowLength(), hTable);
                            }

                            IntPtr errorInfo = System.IntPtr.Zero;
                            int rfccall = 0;

                            //
                            // Make function call
                            //
                            try
                            {
                                // An exception thrown by the interop call itself, as opposed to an
                                // error return code, is logged with its stack trace under TaskId
                                // before being rethrown as ERPException.
                                rfccall = InteropFunctions.RfcCallReceiveEx(Connection.RFCHandle, Name, exports, imports, changings, tables, out errorInfo);
                            }
                            catch (Exception ex)
                            {
                                var mensagem = string.Format("Erro na execução da função [{0}] - Mensagem: '{1}' ", Name, Environment.NewLine + "InteropFunctions.RfcCallReceiveEx: " + ex.Message + " - " + additionalError);
                                ETLUtils.ETLWriteEventLogTask("PW.ETL", string.Format(" {0} - StackTrace: {1}.", mensagem, ex.StackTrace), System.Diagnostics.EventLogEntryType.Error, TaskId);
                                throw new Extracao.ERPException(mensagem);
                            }

                            //
                            // Check if call was successful
                            //
                            switch (rfccall)
                            {
                                // Only RFC_OK continues to copying results; every other code ends
                                // in an ERPException.
                                case (int)RFC_RC.RFC_OK:
                                    break; // ok
                                // For RFC_EXCEPTION and RFC_EXCLUSIVE the text comes from
                                // RfcLastErrorEx when that call succeeds; otherwise a generic
                                // failure message is raised.
                                case (int)RFC_RC.RFC_EXCEPTION:
                                case (int)RFC_RC.RFC_EXCLUSIVE:
                                    RFC_ERROR_INFO_EX thisError = new RFC_ERROR_INFO_EX();
                                    //
                                    // Collect error message / handle exceptions
                                    //
                                    if (InteropFunctions.RfcLastErrorEx(ref thisError) == (int)RFC_RC.RFC_OK)
                                    {
                                        throw new Extracao.ERPException(string.Format(@"Erro '{0}' na execução da função: [{1}]", thisError.message + Environment.NewLine, Name));
                                    }
                                    else
                                    { // RfcLastError failed. 
                                        throw new Extracao.ERPException(string.Format(@"Erro na execução da função: '{0}' Falha no sistema durante a chamada. Uma descrição do erro pode ser obtida. Você pode ativar o logging no SAP para obter informações mais detalhadas", Name));
                                    }
                                default:
                                    // For any other return code the last error is read whatever
                                    // its own result, and its message is used only when it is not
                                    // empty.
                                    RFC_ERROR_INFO_EX otherError = new RFC_ERROR_INFO_EX();
                                    InteropFunctions.RfcLastErrorEx(ref otherError);

                                    if (!string.IsNullOrEmpty(otherError.message))
                                        throw new Extracao.ERPException(string.Format(@"Erro '{0}' na execução da função: '{1}'", otherError.message + Environment.NewLine, Name));
                                    else
                                        throw new Extracao.ERPException(string.Format(@"Erro na execução da função: '{0}' Falha no sistema durante a chamada. Uma descrição do erro pode ser obtida. Você pode ativar o logging no SAP para obter informações mais detalhadas", Name));
                            }

                            //
                            // Retrieve references from generated RFC_PARAMETERs
                            //
                            try
                            {
                                // Results are copied from the addresses the native call left in
                                // each RFC_PARAMETER, which is why the arrays above are built in
                                // the same order as the collections.
                                if (Imports != null)
                                {
                                    for (i = 0; i < Imports.Count; i++)
                                        Imports[i].SetReference(imports[i].addr);
                                }

                                if (Changings != null)
                                {
                                    for (i = 0; i < Changings.Count; i++)
                                        Changings[i].SetReference(changings[i].addr);
                                }
                                //
                                // Process tables
                                //
                                if (Tables != null)
                                {
                                    // A non-empty nomefuncao, which only ExecuteDebug passes,
                                    // turns on writing a file that describes the columns of every
                                    // table. For "/PWSATI/Z_READ" the prefix is dropped and any
                                    // remaining "/" becomes "-", giving
                                    // "EstruturaTabelasRFC_Z_READ (<ddMMyyyy-HHmmss>_<thread
                                    // id>).xml", which is passed to ETLUtils.GetTempFileName for
                                    // the path that is returned.
                                    if (!string.IsNullOrEmpty(nomefuncao))
                                    {
                                        EstruturaTabelasPath = nomefuncao;
                                        if (EstruturaTabelasPath.Contains("/PWSATI/"))
                                            EstruturaTabelasPath = EstruturaTabelasPath.Replace("/PWSATI/", "");
                                        EstruturaTabelasPath = string.Format("EstruturaTabelasRFC_{0} ({1}).xml", EstruturaTabelasPath.Replace("/", "-"), DateTime.Now.ToString("ddMMyyyy-HHmmss_") + Thread.CurrentThread.ManagedThreadId);

                                        EstruturaTabelasPath = ETLUtils.GetTempFileName(EstruturaTabelasPath);
                                        // A file already at that path is deleted so the new
                                        // description replaces it.
                                        if (File.Exists(EstruturaTabelasPath))
                                        {
                                            File.Delete(EstruturaTabelasPath);
                                        }
                                        var criaxmlErroTabelaRFC = new StringBuilder();

                                        // Each table gets a tag with its name and, for every
                                        // column, a block with NAME, TYPE, LENGTH, DECIMALS and
                                        // OFFSET.
                                        foreach (RFCTable table in Tables)
                                        {
                                            criaxmlErroTabelaRFC.AppendLine(string.Format("<{0}>", table.Name));
                                            foreach (RFCTableColumn item in table.Columns)
                                            {
                                                criaxmlErroTabelaRFC.AppendLine(string.Format("  <{0}>", item.Name));
                                                criaxmlErroTabelaRFC.AppendLine(string.Format("    <NAME>{0}</NAME>", item.Name));
                                                criaxmlErroTabelaRFC.AppendLine(string.Format("    <TYPE>{0}</TYPE>", item.Type.ToString()));
                                                criaxmlErroTabelaRFC.AppendLine(string.Format("    <LENGTH>{0}</LENGTH>", item.Length.ToString()));
                                                criaxmlErroTabelaRFC.AppendLine(string.Format("    <DECIMALS>{0}</DECIMALS>", item.Decimals.ToString()));
                                                criaxmlErroTabelaRFC.AppendLine(string.Format("    <OFFSET>{0}</OFFSET>", item.Offset.ToString()));
                                                criaxmlErroTabelaRFC.AppendLine(string.Format("  </{0}>", item.Name));
                                            }
                                        }
                                        // A failed write does not stop the call: the description
                                        // goes to the event log instead and the path is still
                                        // returned.
                                        try
                                        {
                                            using (StreamWriter w = new StreamWriter(EstruturaTabelasPath))
                                            {
                                               w.WriteLine(criaxmlErroTabelaRFC.ToString());
                                            }
                                        }
                                        catch (Exception)
                                        {
                                            ETLUtils.ETLWriteEventLogTask("PW.ETL", criaxmlErroTabelaRFC.ToString(), System.Diagnostics.EventLogEntryType.Error,TaskId);
                                        }
                                    }

                                    
                                    // GetItFill reads the returned rows into each table and
                                    // FreeTable releases its native table; because this runs after
                                    // the structure file is written, the file exists even if
                                    // filling a table throws.
                                    for (i = 0; i < Tables.Count; i++)
                                    {
                                        Tables[i].GetItFill();
                                        Tables[i].FreeTable();
                                    }
                                }

                                //
                                // Free import strings
                                //
                                if (Imports != null)
                                {
                                    // A STRING parameter holds a pointer to native string memory
                                    // at its address; it is read with Marshal.ReadIntPtr and
                                    // released with RfcFreeString only after SetReference has
                                    // copied the value above.
                                    for (i = 0; i < Imports.Count; i++)
                                    {
                                        if (Imports[i].Type == RFCTYPE.STRING)
                                            InteropFunctions.RfcFreeString(Marshal.ReadIntPtr(imports[i].addr));
                                    }
                                }
                                //
                                // Free export strings
                                //
                                if (Exports != null)
                                {
                                    // Export strings are released the same way once the call has
                                    // returned.
                                    for (i = 0; i < Exports.Count; i++)
                                    {
                                        if (Exports[i].Type == RFCTYPE.STRING)
                                            InteropFunctions.RfcFreeString(Marshal.ReadIntPtr(exports[i].addr));
                                    }
                                }
                                //
                                // Free changings strings
                                //
                                if (Changings != null)
                                {
                                    // Changing strings are released after SetReference has already
                                    // copied their values.
                                    for (i = 0; i < Changings.Count; i++)
                                    {
                                        if (Changings[i].Type == RFCTYPE.STRING)
                                            InteropFunctions.RfcFreeString(Marshal.ReadIntPtr(changings[i].addr));
                                    }
                                }
                            }
                            catch (Extracao.ERPException ex1)
                            {
                                // Failures while copying results or releasing memory are logged
                                // under TaskId and rethrown, and the handlers below wrap the
                                // message once more.
                                var mensagem = string.Format("Erro Limpar objetos função ERPException: {0} - StackTrace: {1}.", Environment.NewLine + ex1.Message + " - " + additionalError, ex1.StackTrace);
                                if (ex1.InnerException != null)
                                    mensagem += string.Format("InnerException: {0} - StackTrace: {1}.", ex1.InnerException.Message, ex1.InnerException.StackTrace);
                                ETLUtils.ETLWriteEventLogTask("PW.ETL", mensagem, System.Diagnostics.EventLogEntryType.Error, TaskId);
                                throw new Extracao.ERPException(mensagem);
                            }
                            catch (Exception ex1)
                            {
                                var mensagem = string.Format("Erro Limpar objetos função: {0} - StackTrace: {1}.", Environment.NewLine + ex1.Message + " - " + additionalError, ex1.StackTrace);
                                if (ex1.InnerException != null)
                                    mensagem += string.Format("InnerException: {0} - StackTrace: {1}.", ex1.InnerException.Message, ex1.InnerException.StackTrace);

                                ETLUtils.ETLWriteEventLogTask("PW.ETL", mensagem, System.Diagnostics.EventLogEntryType.Error, TaskId);
                                throw new Extracao.ERPException(mensagem);
                            }
                        }
                        catch (Extracao.ERPException ex)
                        {
                            // This wrapping adds the call description but writes no log entry; the
                            // outermost catch of InternalExecute then turns the exception into the
                            // returned message.
                            var mensagem = string.Format("Erro ao Executar a função RFC ERPException: {0} - StackTrace: {1}.", Environment.NewLine + ex.Message + " - " + additionalError, ex.StackTrace);
                            if (ex.InnerException != null)
                                mensagem += string.Format("InnerException: {0} - StackTrace: {1}.", ex.InnerException.Message, ex.InnerException.StackTrace);

                            throw new Extracao.ERPException(mensagem);
                        }
                        catch (Exception ex)
                        {
                            var mensagem = string.Format("Erro ao Executar a função RFC: {0} - StackTrace: {1}.", Environment.NewLine + ex.Message + " - " + additionalError, ex.StackTrace);
                            if (ex.InnerException != null)
                                mensagem += string.Format("InnerException: {0} - StackTrace: {1}.", ex.InnerException.Message, ex.InnerException.StackTrace);

                            throw new Extracao.ERPException(mensagem);
                        }
                    }
                    finally
                    {
                        // Releases the connection lock taken above, after success and failure
                        // alike.
                        if (Connection.MultithreadingEnvironment)
                            Monitor.Exit(Connection);
                    }
                }
                else
                    //
                    // Process as XML through web service connection
                    //
                    Execute("");
                // Empty unless ExecuteDebug supplied a name and the RFC path ran.
                return EstruturaTabelasPath;
            }
            catch(Exception ex)
            {
                // Every failure, including the ERPExceptions raised above, is returned as text
                // instead of being thrown, so ExecuteAssinc receives it as the task's result.
                string mensagem = string.Format("Erro no InternalExecute ao Executar a função RFC : '{0}'  - Erro: '{1}' - StackTrace: '{2}'.", Name, ex.Message, ex.StackTrace);
                if (ex.InnerException != null)
                    mensagem += string.Format("InnerException: {0} - StackTrace: {1}.", ex.InnerException.Message, ex.InnerException.StackTrace);

                return mensagem;
            }
        } // Execute

        /// <summary>
        /// Executes this RFC within the configured timeout, through RFC or the SOAP processor depending on the connection protocol.
        /// In RFC mode the import and changing parameters will be updated after a successful call.
        /// </summary>
        
        public virtual void Execute()
        {
            // Runs without a debug name, so no structure file is written and the returned path is
            // discarded.
            ExecuteAssinc(string.Empty);
        }
        
        /// <summary>
        /// Executes this RFC within the configured timeout and writes the structure of the returned tables to a file.
        /// </summary>
        /// <returns>Name of the file with the table structures</returns>
        
        public virtual string ExecuteDebug(string nomefuncao)
        {
            // Returns the path of the structure file written by InternalExecute; failures arrive
            // as ERPException.
            return ExecuteAssinc( nomefuncao);
        }

        /// <summary>Executa a função Assincronamente</summary>
        /// <param name="nomeFuncao">Define se deve ser criado um arquivo com a estrutura de retorno das tabelas RFC</param>
        private string ExecuteAssinc(string nomeFuncao)
        {
            // The timeout is given in minutes and converted to milliseconds, and zero or a
            // negative value falls back to 180000 ms. For _timeOutSap = 5 the wait is 300000 ms,
            // reported as 300 seconds in the timeout message.
            int timeOutExecute = _timeOutSap;
            string result = string.Empty;
            string pathErro = string.Empty;

            if (_timeOutSap <= 0)
                timeOutExecute = 180000;
            else
                timeOutExecute = _timeOutSap * 60000;

            try
            {
                // The task is created unstarted and started inside the inner try, so a failure in
                // Start is reported like any other execution error.
                var tw = new Task<string>(() => InternalExecute(nomeFuncao));

                try
                {
                    tw.Start();

                    // When the wait times out, Task.Wait only stops waiting; InternalExecute keeps
                    // running on its thread and may still hold the connection lock.
                    if (!tw.Wait(timeOutExecute))
                        throw new TimeoutException();

                    // InternalExecute returns failures as text, so a result containing "Erro" is
                    // treated as a failure message and anything else as the successful result.
                    if (tw.Result.Contains("Erro"))
                        result = tw.Result;
                    else
                        return tw.Result;
                }
                catch (TimeoutException)
                {
                    result = string.Format("Não foi possível processar a Função '{0}' - O tempo limite  '{1}' segundos da operação foi atingido!", Name, timeOutExecute / 1000);
                }
                catch (Exception ex)
                {
                    string mensagem = string.Format("Erro na Chamada assincrona da função RFC : '{0}'  - Erro: '{1}' - StackTrace: '{2}'.", Name, ex.Message, ex.StackTrace);
                    if (ex.InnerException != null)
                        mensagem += string.Format("InnerException: {0} - StackTrace: {1}.", ex.InnerException.Message, ex.InnerException.StackTrace);

                    result = mensagem;
                }
            }
            catch (Exception ex)
            {
                // Only errors outside the inner try, such as creating the task, reach here; they
                // are logged under TaskId and rethrown.
                string msg = "Erro ao Executar a função RFC";
                if (!string.IsNullOrWhiteSpace(nomeFuncao)) msg = msg + " com DEBUG";
                msg = string.Format(" {0}: '{1}'  - Erro: '{2}' - StackTrace: '{3}'.", msg, Name, ex.Message, ex.StackTrace);

                if (ex.InnerException != null)
                    msg += string.Format("InnerException: {0} - StackTrace: {1}.", ex.InnerException.Message, ex.InnerException.StackTrace);

                ETLUtils.ETLWriteEventLogTask("PW.ETL", msg, System.Diagnostics.EventLogEntryType.Error, TaskId);
                throw new Extracao.ERPException(msg);
            }

            // Timeouts and returned error texts end here as an ERPException whose prefix says
            // whether the DEBUG variant was used; unlike the catch above, this path writes no
            // event-log entry.
            if (!string.IsNullOrEmpty(result))
            {
                if (!string.IsNullOrWhiteSpace(nomeFuncao))
                    result = string.Format(" Falha ao Executar a função RFC com DEBUG : '{0}'", result);
                else
                    result = string.Format(" Falha ao Executar a função RFC: '{0}'", result);

                throw new ERPException(result);
            }

            return pathErro;
        }
        
        /// <summary>
        /// Executes this RFC as an indirect call with the given TID, or through the SOAP processor
        /// depending on the connection protocol.
        /// </summary>
        public void Execute(string TID)
		{
			// Indirect call with a transaction id: only Exports and Tables are sent, with
			// STRUCTURE passed as CHAR, and nothing is read back into Imports or Changings. Tables
			// are not emptied first, so their current rows are sent.
			if (Connection==null) throw new Extracao.ERPException("no connection assigned");
			if (Connection.Protocol==ClientProtocol.RFC)
			{
				if (UseRFCWrapper )
				{
                    throw new Extracao.ERPException("SAP Component doesn't work with property 'UseRFCWrapper'");
                }

                //
                // Process as real RFC 
                //
                try
				{
					// Besides the monitor, this path waits for the connection's busy flag, polling
					// every 100 ticks (10 microseconds) while holding the lock, and then marks the
					// connection busy until the finally block.
					if (Connection.MultithreadingEnvironment)
					{
						Monitor.Enter(Connection);
						while (Connection.IsBusy)
						{
							Thread.Sleep(new TimeSpan(100));
						}
					}
					Connection._isBusy=true;
					RFC_PARAMETER[] exports = new RFC_PARAMETER[Exports.Count+1];
					RFC_TABLE[] tables=new RFC_TABLE[Tables.Count+1];
					//
					// Fill exports
					//
					int i;
					for (i=0;i<Exports.Count;i++)
					{
						RFCTYPE etype=Exports[i].Type;
						if (etype==RFCTYPE.STRUCTURE)
							etype=RFCTYPE.CHAR;
						exports[i] = new RFC_PARAMETER(Exports[i].Name,(int)etype,Exports[i].Length,Exports[i].Reference());
					}
					//
					// Fill tables
					//
					for (i=0;i<Tables.Count;i++)
					{
						IntPtr hTable = Tables[i].Handle();
						tables[i]=new RFC_TABLE(Tables[i].Name,0,Tables[i].RowLength(),hTable);
					}
					//
					// Make function call
					//
					IntPtr tidPtr = Converts.RawBytesToPointer(Converts.StringToRawBytes(TID,TID.Length,RFCTYPE.CHAR),TID.Length);
					int rfccall=InteropFunctions.RfcIndirectCallEx(Connection.RFCHandle,Name,exports,tables,tidPtr);
					// Any return code other than RFC_OK fails the call, and RfcLastErrorEx
					// supplies the message when it succeeds.
					if (rfccall!=(int)RFC_RC.RFC_OK)
					{
						//
						// Bad RFC function call, collect error message / handle exceptions
						//
						RFC_ERROR_INFO_EX thisError = new RFC_ERROR_INFO_EX();
						if (InteropFunctions.RfcLastErrorEx(ref thisError)==(int)RFC_RC.RFC_OK)
							throw new Extracao.ERPException(thisError.message);
						else 
                            throw new Extracao.ERPException("System failure during call. An error description could to be obtained. You may turn the logging on to get more detailed information");
					}
				}
                catch (ERPException ex)
                {
                    // Errors are logged under TaskId and rethrown with their stack trace folded
                    // into the message.
                    var errorMessage = string.Format("Erro ao Executar a função RFC ERPException: {0} - StackTrace: {1}.", ex.Message, ex.StackTrace);
                    if (ex.InnerException != null)
                        errorMessage += string.Format("InnerException: {0} - StackTrace: {1}.", ex.InnerException.Message, ex.InnerException.StackTrace);
                    ETLUtils.ETLWriteEventLogTask("PW.ETL", errorMessage, System.Diagnostics.EventLogEntryType.Error, TaskId);
                    throw new Extracao.ERPException(errorMessage);
                }
                catch (Exception ex)
                {
                    var errorMessage = string.Format("Erro ao Executar a função RFC: {0} - StackTrace: {1}.", ex.Message, ex.StackTrace);
                    if (ex.InnerException != null)
                        errorMessage += string.Format("InnerException: {0} - StackTrace: {1}.", ex.InnerException.Message, ex.InnerException.StackTrace);
                    ETLUtils.ETLWriteEventLogTask("PW.ETL", errorMessage, System.Diagnostics.EventLogEntryType.Error, TaskId);
                    throw new Extracao.ERPException(errorMessage);
                }
                finally
				{
					// The busy flag is cleared before the lock is released, so a waiting caller
					// finds the connection free once it gets the lock.
					Connection._isBusy=false;
					if (Connection.MultithreadingEnvironment)
						Monitor.Exit(Connection);
				}
			}
			else
			{
				//
				// Process as XML through web service connection
				//
				RFCSoapProcessor rfcsoapproc=new RFCSoapProcessor(this,_connection,TID);
				// The processor is built from this instance and the connection field, so it works
				// on the same parameter and table collections.
				rfcsoapproc.Execute();
				return;
			}
		}

		/// <summary>
		/// Connection through which this RFCFunction's RFC will be executed
		/// </summary>
		public R3Connection Connection
		{
			// The execute methods lock on whichever connection is set at the moment they run.
			get	{return _connection;	}
			set	{_connection=value;		}
        }
        
        /// <summary>
		/// Returns the Export parameter collection
		/// </summary>
		public RFCParameterCollection Exports
		{
			// Read-only: the collection is created in the constructor and the same instance is
			// kept, cleared by loads and Dispose but never replaced.
			get	{return _exports;}
		}
		
		/// <summary>
		/// Returns the Import parameter collection
		/// </summary>
		public RFCParameterCollection Imports
		{
			get	{return _imports;}
        }
        
        /// <summary>
        /// Identifier written with every event-log entry this class produces.
        /// </summary>
        public string TaskId
        {
            get { return _taskId; }
        }

        /// <summary>
		/// Returns the Changings parameter collection
		/// </summary>
		public RFCParameterCollection Changings
		{
			get	{return _changings;}
		}
		
		/// <summary>
		/// Returns the name of this RFCFunction
		/// </summary>
		public string Name
		{
			get {return _name;}
			// The setter normalizes like the constructors, and assigning null throws.
			set	{_name=value.ToUpper().Trim();}
		}
		
		/// <summary>
		/// Send HTTP CommitWork command
		/// </summary>
		public bool SendHttpCommitWork
		{
			get	{return _sendHttpCommitWork;}
			set	{_sendHttpCommitWork=value;}
		}
		
		/// <summary>
		/// RFCWrapper option; execution is refused when it is set
		/// </summary>
		public bool UseRFCWrapper
		{
			get	{return _useRFCWrapper;	}
			// Setting this to true makes every execution over the RFC protocol fail with
			// ERPException; in this class only the RFC paths check it.
			set
			{
				_useRFCWrapper=value;
			}
		}
		
		/// <summary>
		/// Returns the Table collection of this RFCFunction instance
		/// </summary>
		public RFCTableCollection Tables
		{
			get {return _tables;}
        }

        /// <summary>
        /// When true, InternalExecute leaves the tables' rows in place so their data is sent with
        /// the call; when false the tables are emptied and only receive rows.
        /// </summary>
        public bool ConnectorTarget { get; set; }

		private R3Connection _connection=null;
		private RFCParameterCollection _exports;
		private RFCParameterCollection _imports;
        private string _taskId;
        /// <summary>
        /// Timeout in minutes; ExecuteAssinc treats zero or a negative value as the 180000 ms
        /// default.
        /// </summary>
        private int _timeOutSap;
        private RFCParameterCollection _changings;
		private string _name;
		private bool _sendHttpCommitWork;
		private bool _useRFCWrapper;
		
		private RFCTableCollection _tables;
	}
}
