using System.Diagnostics;
using System.Net;
using System;
using System.IO;
using System.Text;
using System.Xml;
using Zallavel.Software.ETL.EXT.Common.Extracao;

namespace Zallavel.Software.ETL.EXT.Common.SAPClasses
{
    /// <summary>
	/// Class: RFCSoapProcessor
	/// Description: Class to convert internal calls of the RFC to soap calls
    /// </summary>
    class RFCSoapProcessor
    {


        #region Private Variable

        // Private RFCFunction
        private RFCFunction _function;

        // R3Connection
        private R3Connection _connection;

        // Request
        private string _LastRequest = "";

        // Response
        private string _LastResponse = "";

        // ETL TID
        private string TID = "";

        #endregion

        #region Public Properties

        /// <summary>
		/// FunctionModuleName
        /// Description: gets or sets FunctionModuleName
        /// </summary>
        /// <value></value>
        public string FunctionModuleName
        {
            get { return _function.Name; }
            // Names are upper-cased and trimmed because they become the request's element names
            // and drive the ".Response" lookup.
            set { _function.Name = value.ToUpper().Trim(); }
        }

        #endregion

        #region Constructor

        /// <summary>
		/// RFCSoapProcessor
        /// Description: call function to execute
        /// </summary>
        /// <param name="function">RFC Function</param>
        /// <param name="connection">R3 Connection</param>
        /// <param name="tid">ETL TID</param>
        public RFCSoapProcessor(RFCFunction function, R3Connection connection, string tid)
        {
            _function = function;
            _connection = connection;
            TID = tid;
        }
		
		#endregion

        #region Public Methods

        /// <summary>
		/// Execute
        /// Description: executes the sop call
        /// </summary>
        public void Execute()
        {
            // Sends one HTTP POST with the SOAP envelope and maps the reply onto the function's
            // imports and tables. A SOAP fault, an ABAP exception or a missing response always
            // ends in an exception.
            WebResponse response;

            // Cria a Requisição Web
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(_connection.HttpUrl);

            // Diz a 'WebRequest' para armazenar dados da requisição antes de realmente postar.
            // Aumenta o desempenho pois o .NET calcula o comprimento do conteúdo automaticamente
            // caso haja Buffer, caso contrário deve ser passado através da propriedade ContentLength
            // Quando essa propriedade é true, a aplicação não pode usar ContentLength
            request.AllowWriteStreamBuffering = true;
			
            // Seta Timeout
            request.Timeout = _connection.HttpTimeout;

            // Set proxy Server
            try
            {
                // Proxy credentials are set only when both user name and password are non-empty.
                // PreAuthenticate sends them with the first request instead of waiting for a
                // challenge.
                if ((_connection.HttpProxy != null) && (_connection.HttpProxy != ""))
                {
                    WebProxy proxy = new WebProxy(_connection.HttpProxy, true);
                    if ((_connection.HttpProxyUserName != "") && (_connection.HttpProxyPassword != ""))
                    {
                        proxy.Credentials = new NetworkCredential(_connection.HttpProxyUserName, _connection.HttpProxyPassword);
                        request.PreAuthenticate = true;
                    }
                    request.Proxy = proxy;
                }
            }
            catch (Exception ex)
            {
                throw new ERPException("Problems while trying to connect to proxy server " + ex.Message, ex);
            }


            // The first header is mandatory ...
            request.Headers.Add("SOAPAction", "\"\"");
            // The sap-* headers are added only for non-empty values. Equals is called on each
            // value, so Client, UserName, Password and Language must not be null.
            if (!_connection.Client.Equals(""))
                request.Headers.Add("sap-client", _connection.Client);
            if (!_connection.UserName.Equals(""))
                request.Headers.Add("sap-user", _connection.UserName);
            if (!_connection.Password.Equals(""))
                request.Headers.Add("sap-password", _connection.Password);
            if (!_connection.Language.Equals(""))
                request.Headers.Add("sap-language", _connection.Language);

            request.ContentType = "text/xml;charset=\"utf-8\"";
            request.Accept = "text/xml";
            request.Method = "POST";

            // Create a request stream
            using (Stream requestStream = request.GetRequestStream())
            {
                // Write the request XML to the output stream (avoiding the extra copy)
                this.WriteRequestToStream(requestStream);
                // Logging must follow WriteRequestToStream, because that call is what fills
                // _LastRequest.
                if (_connection.Logging)
                {
                    this.SaveLastRequest();
                }

                // Important: close the stream
                requestStream.Close();
            }

            try
            {
                // Do the round trip
                response = request.GetResponse();
            }
            catch (WebException ex)
            {
                // Web requests raise an exception for every status encoded outside the 2xx range.
                // However, we get a response with HTTP 500...
                response = ex.Response;
            }
            catch (Exception ex)
            {
                // Some other exception: raise.
                throw new ERPException("Error while trying to send a SOAP message", ex);
            }

            // Check if we at least got a response
            if (response == null)
            {
                // Error statuses still arrive through ex.Response, so null here means no HTTP
                // reply at all, such as a timeout or a refused connection.
                throw new ERPException("Unable to retrieve response");
            }

            // Create a reader
            XmlDocument XmlDoc = new XmlDocument();
            // With no resolver, loading does not fetch external DTDs or entities referenced by the
            // response.
            XmlDoc.XmlResolver = null;
            // The body is read completely before parsing, so it can be logged and quoted in the
            // parse error even when it is not XML.
            using (response)
            using (StreamReader responseStreamReader = new StreamReader(response.GetResponseStream()))
                _LastResponse = responseStreamReader.ReadToEnd();

            if (_connection.Logging)
                this.SaveLastResponse();

            try
            {
                XmlDoc.LoadXml(_LastResponse);
            }
            catch (Exception ex)
            {
                throw new Exception("Unable to process soap response: " + _LastResponse, ex);
            }

            // Process soap envelope
            ProcessSoapNode(XmlDoc);
        }

        // Save last response
        public void SaveLastResponse()
        {
            // Files go to the current working directory, and the ticks keep names apart, e.g.
            // "Z_TEST.SoapResponse.638000000000000000.xml".
            string filename = FunctionModuleName + ".SoapResponse." + DateTime.Now.Ticks.ToString() + ".xml";
            WriteStringToFile(_LastResponse, filename);
        }

        // Save last request
        public void SaveLastRequest()
        {
            string filename = FunctionModuleName + ".SoapRequest." + DateTime.Now.Ticks.ToString() + ".xml";
            WriteStringToFile(_LastRequest, filename);
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// GetRequestXML
        /// Description: Get Request XML
        /// </summary>
        private string GetRequestXML()
        {
            StringBuilder buffer = new StringBuilder();

            buffer.Append("<SOAP-ENV:Envelope xmlns:SOAP-ENC=\"http://schemas.xmlsoap.org/soap/encoding/\" xmlns:SOAP-ENV=\"http://schemas.xmlsoap.org/soap/envelope/\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\">");
            buffer.Append("<SOAP-ENV:Body xmlns=\"urn:sap-com:document:sap:rfc:functions\">");

            // Fuction Module
            buffer.Append("<" + FunctionModuleName + ">");

            // Exports become request elements. A structure export is expanded to one element per
            // column, in column order.
            foreach (RFCParameter par1 in _function.Exports)
            {


                if (!par1.IsStructure())
                {
                    string to = Converts.NETToSoap(par1.ParamValue, par1.Type);
                    buffer.Append("<" + par1.Name + ">" + to + "</" + par1.Name + ">");
                }
                else
                {
                    buffer.Append("<" + par1.Name + ">");
                    RFCStructure rfcStruct = par1.ToStructure();
                    for (int i = 0; i < rfcStruct.Columns.Count; i++)
                    {
                        string to = Converts.NETToSoap(rfcStruct[i], rfcStruct.Columns[i].Type);
                        buffer.Append("<" + rfcStruct.Columns[i].Name + ">" + to + "</" + rfcStruct.Columns[i].Name + ">");
                    }
                    buffer.Append("</" + par1.Name + ">");
                }

            }
            foreach (RFCTable par in _function.Tables)
            {
                // Every table is written, even one with no rows, which produces an empty element.
                // Each row becomes an item element.
                buffer.Append("<" + par.Name + ">");

                if (par.RowCount != 0)
                {
                    foreach (RFCStructure row in par.Rows)
                    {
                        buffer.Append("<item>");
                        for (int i = 0; i < row.Columns.Count; i++)
                        {
                            string to = Converts.NETToSoap(row[i], row.Columns[i].Type);
                            buffer.Append("<" + row.Columns[i].Name + ">" + to + "</" + row.Columns[i].Name + ">");
                        }
                        buffer.Append("</item>");
                    }
                }
                buffer.Append("</" + par.Name + ">");


            }
            buffer.Append("</" + FunctionModuleName + ">");
            // With SendHttpCommitWork, the commit call goes into the same body right after the
            // function element, with WAIT set to X.
            if (_function.SendHttpCommitWork)
            {
                buffer.Append("<BAPI_TRANSACTION_COMMIT>");
                buffer.Append("<WAIT>X</WAIT>");
                buffer.Append("</BAPI_TRANSACTION_COMMIT>");
            }
            buffer.Append("</SOAP-ENV:Body>");
            buffer.Append("</SOAP-ENV:Envelope>");

            return buffer.ToString();

        }

        /// <summary>
        /// ProcessCallItems
        /// Description: process the call items
        /// </summary>
        /// <param name="node">Xml node to process</param>
        void ProcessCallItems(XmlNode node)
        {
            // Update Parameter Values
            if (node.HasChildNodes)
            {
                // 'No 'ITEMS...
                if (node.ChildNodes[0].Name.ToUpper().Trim() != "ITEM")
                {
                    // A scalar element's first child is its text node, so scalars land here as
                    // well; only table content starts with an item element. Names are compared
                    // case-sensitively. An element with no children is handled as an empty table,
                    // so an empty scalar import keeps its previous value.
                    foreach (RFCParameter rfcPar in _function.Imports)
                    {
                        if (rfcPar.IsStructure())
                        {
                            if (rfcPar.Name == node.Name)
                            {
                                RFCStructure rfcStr = rfcPar.ToStructure();
                                // A returned structure must have exactly as many child elements as
                                // columns. Values are then matched to columns by element name, not
                                // by position.
                                if (rfcStr.Columns.Count != node.ChildNodes.Count)
                                    throw new ERPException("Sorry, the incoming structure " + rfcPar.Name + " does not match with the RFCStructure object");
                                foreach (XmlNode c in node.ChildNodes)
                                    rfcStr[c.Name] = Converts.SOAPToNET(c.InnerText, rfcStr.Columns[c.Name].Type);
                            }
                        }
                        else if (rfcPar.Name == node.Name)
                            rfcPar.ParamValue = Converts.SOAPToNET(node.InnerText, rfcPar.Type);
                    }
                }
                else
                {
                    // 'ITEMS...
                    foreach (RFCTable tb in _function.Tables)
                    {
                        if (tb.Name == node.Name)
                        {
                            // Existing rows are cleared first, so afterwards the table holds only
                            // the rows from the response.
                            tb.Rows.Clear();
                            foreach (XmlNode row in node.ChildNodes)
                            {
                                RFCStructure s = tb.AddRow();
                                if (s.Columns.Count != row.ChildNodes.Count)
                                    throw new ERPException("Sorry, the incoming table " + tb.Name + " does not match with the RFCTable object");
                                foreach (XmlNode c in row.ChildNodes)
                                    s[c.Name] = Converts.SOAPToNET(c.InnerText, s.Columns[c.Name].Type);
                            }
                        }
                    }
                }
            }
            else
            {
                // Empty table returned
                foreach (RFCTable tb in _function.Tables)
                    if (tb.Name == node.Name)
                        tb.Rows.Clear();
            }
        }

        /// <summary>
        /// FindNodeInNode
        /// Description: finds the Node
        /// </summary>
        /// <param name="node">XmlNode</param>
        /// <param name="NodeName">NodeName</param>
        /// <returns>XmlNode</returns>
        public static XmlNode FindNodeInNode(XmlNode node, string NodeName)
        {
            // Depth-first search that also accepts the "rfc:"-prefixed name. It returns the first
            // match in document order, or null.
            if (node.Name.Trim() == NodeName || node.Name.Trim() == "rfc:" + NodeName) return node;
            else
            {
                foreach (XmlNode n in node.ChildNodes)
                {
                    XmlNode r;
                    r = FindNodeInNode(n, NodeName);
                    if (r != null) return r;
                }
                return null;
            }
        }

        /// <summary>
        /// GetAttributeValueFromNode
        /// Description: gets the AttributeValue from node
        /// </summary>
        /// <param name="node">XmNode</param>
        /// <param name="AttributeName">AttributeName</param>
        /// <returns>Value</returns>
        public static string GetAttributeValueFromNode(XmlNode node, string AttributeName)
        {
            // Attributes is null for nodes that are not elements, so only element nodes can be
            // passed in.
            foreach (XmlAttribute A in node.Attributes)
            {
                if (A.Name == AttributeName) return A.Value;
            }
            throw new ERPException("Could not find attribute '" + AttributeName + "' in node '" + node.Name + "'");
        }


        /// <summary>
        /// ProcessSoapNode
        /// Description: process the node
        /// </summary>
        /// <param name="node">XmlNode</param>
        void ProcessSoapNode(XmlNode node)
        {
            // Find the response
            XmlNode response = FindNodeInNode(node, FunctionModuleName + ".Response");

            // Matches "Z_TEST.Response" or "rfc:Z_TEST.Response" for a function named Z_TEST. Each
            // child element is one returned parameter or table.
            if (response != null)
            {
                foreach (XmlNode n in response)
                    ProcessCallItems(n);
            }
            else
            {

                // The "rfc:" prefix is added here before the search adds its own, so only the
                // prefixed exception element matches. Every path from this point on throws.
                XmlNode e = FindNodeInNode(node, "rfc:" + FunctionModuleName + ".Exception");
                if (e != null)
                {
                    e = FindNodeInNode(e, "Name");
                    if (e != null)
                        throw new Exception("ABAP-Exception: " + e.InnerText);
                    else throw new Exception("unknown RFC Exception");
                }

                // Falls back to a generic SOAP fault, and then to an unknown server error.
                e = FindNodeInNode(node, "faultstring");
                if (e != null) throw new Exception(e.InnerText);
                else throw new Exception("unknown Server Exception");
            }


        }

        /// <summary>
        /// WriteRequestToStream
        /// Description: write Request to Stream
        /// </summary>
        /// <param name="stm">Stream</param>
        void WriteRequestToStream(Stream stm)
        {
            // Get the xml that has to be sent as soap ...
            this._LastRequest = GetRequestXML();

            // Get the UTF-8 bytes of the request
            byte[] utf8Buffer = System.Text.Encoding.UTF8.GetBytes(this._LastRequest);

            // Write it to the output stream
            stm.Write(utf8Buffer, 0, utf8Buffer.Length);
        }

        #endregion

        public void WriteStringToFile(string data, string filename)
        {
            // An existing file is overwritten, and WriteLine appends a newline after the data.
            StreamWriter sw = new StreamWriter(filename, false);
            sw.WriteLine(data);
            sw.Close();
        }
    }
}
