using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using Zallavel.Software.ETL.EXT.Common.Extracao;

namespace Zallavel.Software.ETL.EXT.Common.SAPClasses
{
    //CLASS: RFCParameter
	//DESCRIPTION: Class to represent a specific parameter to be used in RFC functions
    public class RFCParameter : IDisposable
    {
        IntPtr _reference = IntPtr.Zero;
        string _name;
        int _len;
        int _dec;
        RFCTYPE _type;
        object _value;

        /// <summary>
        /// Builds a STRUCTURE parameter sized to the column set's RowLength. The name is trimmed
        /// and upper-cased, so " item " becomes "ITEM".
        /// </summary>
        public RFCParameter(string Name, RFCTableColumnCollection Columns)
        {
            _name = ""; _len = 0; _dec = 0; _type = RFCTYPE.CHAR; _value = "";

            // A zero row length would make Reference throw later, so it is rejected here, before
            // the type is switched to STRUCTURE.
            if (Columns.RowLength == 0)
                throw new ERPException("Can't initializes a structure with zero lentgh. Please check RFCTableColumnCollection object");

            _type = RFCTYPE.STRUCTURE;
            _len = Columns.RowLength;
            _name = Name.Trim().ToUpper();

            RFCStructure s = new RFCStructure(Columns);
            _value = s;

        }

        /// <summary>
        /// Constructor method
        /// </summary>
        /// <param name="Name">Parameter name</param>
        /// <param name="Type">Parameter type</param>
        public RFCParameter
            (
			string Name,
			RFCTYPE Type
			)
        {
            // The constructors without a value pass length and decimals of 0. ConstructWithValue
            // then fills in defaults only for INT, FLOAT, DATE and TIME.
            _name = ""; _len = 0; _dec = 0; _type = RFCTYPE.CHAR; _value = "";
            ConstructWithoutValue(Name, Type, 0, 0);
        }

        /// <summary>
        /// Constructor method
        /// </summary>
        /// <param name="Name">Parameter name</param>
        /// <param name="Type">Parameter type</param>
        /// <param name="Length">Parameter length</param>
        public RFCParameter
            (
			string Name,
			RFCTYPE Type,
			int Length
			)
        {
            _name = ""; _len = 0; _dec = 0; _type = RFCTYPE.CHAR; _value = "";
            ConstructWithoutValue(Name, Type, Length, 0);
        }

        /// <summary>
        /// Constructor method
        /// </summary>
        /// <param name="Name">Parameter name</param>
        /// <param name="Type">Parameter type</param>
        /// <param name="Length">Parameter length</param>
        /// <param name="Decimals">Decimals</param>
        public RFCParameter
            (
			string Name,
			RFCTYPE Type,
			int Length,
			int Decimals
			)
        {
            _name = ""; _len = 0; _dec = 0; _type = RFCTYPE.CHAR; _value = "";
            ConstructWithoutValue(Name, Type, Length, Decimals);
        }

        /// <summary>
        /// Constructor method
        /// </summary>
        /// <param name="Name">Parameter name</param>
        /// <param name="Type">Parameter type</param>
        /// <param name="Length">Parameter length</param>
        /// <param name="Decimals">Decimals</param>
        /// <param name="ParamValue">Parameter value</param>
        public RFCParameter
                        (
                        string Name,
                        RFCTYPE Type,
                        int Length,
                        int Decimals,
                        object ParamValue
                        )
        {
            _name = ""; _len = 0; _dec = 0; _type = RFCTYPE.CHAR; _value = "";
            ConstructWithValue(Name, Type, Length, Decimals, ParamValue);
        }

        /// <summary>
		/// ConstructWithoutValue
        /// </summary>
        /// <param name="Name">RFC Parameter Name</param>
        /// <param name="Type">RFC Parameter Type</param>
        /// <param name="Length">RFC Parameter Length</param>
        /// <param name="Decimals">RFC Parameter Decimals</param>
        void ConstructWithoutValue(string Name, RFCTYPE Type, int Length, int Decimals)
        {
            // Picks an empty starting value per type and hands it to ConstructWithValue. Only the
            // listed types have a default. STRING, BYTE, ITAB, INT1 and INT2 throw here, so they
            // need the value-taking constructor, which rejects ITAB as well.
            if (Type == RFCTYPE.CHAR)
                _value = "";
            else if (Type == RFCTYPE.DATE)
                _value = "00000000";
            else if (Type == RFCTYPE.TIME)
                _value = "000000";
            else if (Type == RFCTYPE.BCD)
                _value = decimal.Zero;
            else if (Type == RFCTYPE.INT)
                _value = 0;
            else if (Type == RFCTYPE.NUM)
                _value = "";
            else if (Type == RFCTYPE.FLOAT)
                _value = 0d;
            else if (Type == RFCTYPE.STRUCTURE)
                _value = new RFCStructure();
            else
                throw new ERPException("ConstructWithoutValue -> Type " + Type.ToString() + " not supported in this context!");

            ConstructWithValue(Name, Type, Length, Decimals, _value);

        }

        /// <summary>
        /// ConstructWithValue
        /// </summary>
        /// <param name="Name">RFC Parameter Name</param>
        /// <param name="Type">RFC Parameter Type</param>
        /// <param name="Length">RFC Parameter Length</param>
        /// <param name="Decimals">RF Parameter Decimals</param>
        /// <param name="ParamValue">RFC Parameter Value</param>
        void ConstructWithValue
            (
            string Name,
            RFCTYPE Type,
            int Length,
            int Decimals,
            object ParamValue
            )
        {
            // ParamValue is stored as given, without the setter's checks or conversions. Reference
            // unboxes INT with (int) and BCD with (decimal), so a boxed long or double for those
            // types fails there with an invalid cast.
            _name = Name.Trim().ToUpper();
            _type = Type;
            _len = Length;
            _dec = Decimals;
            _value = ParamValue;

            // DATE and TIME always get their fixed widths of 8 and 6 bytes, overriding any Length
            // passed in.
            if (Type == RFCTYPE.DATE) _len = 8;
            if (Type == RFCTYPE.TIME) _len = 6;
            if (Type == RFCTYPE.ITAB)
                throw new ERPException("ConstructWithValue -> Type " + Type.ToString() + " not supported in this context!");

            // Defaults apply only when no length was given: INT becomes 4 bytes, and FLOAT becomes
            // 8 bytes with 16 decimals. Every other type keeps length 0, for example a CHAR built
            // with the two-argument constructor. Reference and SetReference then throw until
            // Length is set.
            if (_len == 0)
            {
                if (Type == RFCTYPE.INT)
                    _len = 4;
                if (Type == RFCTYPE.FLOAT)
                {
                    _len = 8;
                    _dec = 16;
                }
            }
        }

        #region IDisposable Members

        /// <summary>
        /// Dispose
        /// Description: free the references memories
        /// </summary>
        public void Dispose()
        {
            // Releases only the cached native copy. The managed value stays usable, and a later
            // Reference call allocates again.
            this.FreeReference();
        }

        #endregion

        /// <summary>
        /// GetLength
        /// Description: returns length
        /// </summary>
        /// <returns>GetLength</returns>
        public int GetLength()
        {
            return _len;
        }

        /// <summary>
        /// IsStructure
        /// Description: checks if it is a etructure
        /// </summary>
        /// <returns>IsStructure</returns>
        public bool IsStructure()
        {
            return (_type == RFCTYPE.STRUCTURE);
        }

        /// <summary>
        /// RetrieveColumnsByStructure
        /// Description: recieves the columns by structure name
        /// </summary>
        /// <param name="Connection">Connection</param>
        /// <param name="StructureName">Structure Name</param>
        /// <param name="debug">debug</param>
        public void RetrieveColumnsByStructure(R3Connection Connection, string StructureName, Boolean debug)
        {
            // Valid only for STRUCTURE parameters. The value is replaced by a new RFCStructure
            // built from the looked-up columns, and the length becomes their FixedLength.
            if (Type != RFCTYPE.STRUCTURE)
                throw new Exception("Can't retrieve structure info for a scalar parameter");
            RFCTableColumnCollection ret = new RFCTableColumnCollection();
			ret.RetrieveColumnsByStructure( StructureName, Connection, debug );
            RFCStructure s = new RFCStructure(ret);
            _value = s;
            _len = ret.FixedLength;
        }

        /// <summary>
        /// ToBytes
        /// </summary>
        /// <returns>ToBytes</returns>
        public byte[] ToBytes()
        {
            // These accessors only cast or convert. ToBytes and ToStructure throw
            // InvalidCastException when the value has another type, and ToString throws on a null
            // value.
            return (byte[])_value;
        }

        /// <summary>
        /// ToDouble
        /// </summary>
        /// <returns>ToDouble</returns>
        public double ToDouble()
        {
            return Convert.ToDouble(_value);
        }

        /// <summary>
        /// ToInt32
        /// </summary>
        /// <returns>ToInt32</returns>
        public int ToInt32()
        {
            return Convert.ToInt32(_value);
        }

        /// <summary>
        /// ToString
        /// </summary>
        /// <returns>_value.ToString()</returns>
        public override string ToString()
        {
            return _value.ToString();
        }

        /// <summary>
        /// ToStructure
        /// </summary>
        /// <returns>RFCStructure</returns>
        public RFCStructure ToStructure()
        {
            return (RFCStructure)_value;
        }



        /// <summary>
        /// Decimals
        /// Description: gets or sets decimals
        /// </summary>
        public int Decimals
        {
            get { return _dec; }
            set { _dec = value; }
        }

        /// <summary>
        /// Length
        /// Description: gets or sets length
        /// </summary>
        public int Length
        {
            get { return _len; }
            set { _len = value; }
        }

        /// <summary>
        /// Name
        /// Description: gets or sets name
        /// </summary>
        public string Name
        {
            get { return _name; }
            // Unlike the constructors, this setter upper-cases but does not trim. The collection's
            // string indexer trims stored names when reading but not when writing.
            set { _name = value.ToUpper(); }
        }

        /// <summary>
        /// ParamValue
        /// Description: gets or sets the values
        /// </summary>
        public object ParamValue
        {
            get { return _value; }
            set
            {
                // Text-like types accept only strings. INT and FLOAT are converted, so "42"
                // becomes int 42. BYTE must be a byte[] and STRUCTURE an RFCStructure. Because the
                // exact type name is compared, a subclass of RFCStructure is refused. STRING,
                // ITAB, INT1 and INT2 values are stored unchecked.
                if (((_type == RFCTYPE.CHAR) || (_type == RFCTYPE.DATE) || (_type == RFCTYPE.NUM)
                    || (_type == RFCTYPE.TIME)) && (value.GetType().ToString() != "System.String"))
                    throw new ERPException("Please do not assign a value of type " + value.GetType().ToString() +
                        " to a RFC parameter of type + " + _type.ToString());
                if ((_type == RFCTYPE.INT))
                {
                    try
                    {
                        value = Convert.ToInt32(value);
                    }
                    catch (Exception localException)
                    {
                        throw new ERPException("Please do not assign a value of type " + value.GetType().ToString()
                            + " to a RFC parameter of type + " + _type.ToString(), localException);
                    }
                }
                if ((_type == RFCTYPE.FLOAT))
                {
                    try
                    {
                        value = Convert.ToDouble(value);
                    }
                    catch (Exception localException1)
                    {
                        throw new ERPException("Please do not assign a value of type " + value.GetType().ToString()
                            + " to a RFC parameter of type + " + _type.ToString(), localException1);
                    }
                }
                // This conversion has no try/catch, so a bad BCD value surfaces as the library's
                // FormatException or InvalidCastException rather than ERPException.
                if ((_type == RFCTYPE.BCD))
                    value = Convert.ToDecimal(value);
                if ((_type == RFCTYPE.BYTE) && (value.GetType().ToString() != "System.Byte[]"))
                    throw new ERPException("Please do not assign a value of type " + value.GetType().ToString() + " to a RFC parameter of type + " +
                        _type.ToString());
                if ((_type == RFCTYPE.STRUCTURE) && (value.GetType().ToString() != "Zallavel.Software.ETL.EXT.Common.SAPClasses.RFCStructure"))
                    throw new ERPException("Please do not assign a value of type " + value.GetType().ToString() + " to a RFC parameter of type + " +
                        _type.ToString());

                // The value is stored first and the cached pointer freed second, so the next
                // Reference call rebuilds native memory from the new value instead of returning
                // the old copy.
                _value = value;
                FreeReference();
            }
        }

        /// <summary>
        /// Type
        /// Description: gets or sets the RFC Parameter type
        /// </summary>
        public RFCTYPE Type
        {
            get { return _type; }
            // Changing Type leaves the value, the length and any cached pointer as they are.
            set { _type = value; }
        }

        #region Internal Methods

        /// <summary>
        /// Reference
        /// Description: converts the value to RFC memory and returns the pointer
        /// </summary>
        /// <returns>pointer</returns>
        internal IntPtr Reference()
        {
            // Converts the value to native memory once and caches the pointer. Repeated calls
            // return the same pointer until FreeReference runs or ParamValue is assigned.
            try
            {
                // Basic checks
                if (Length == 0)
                {
                    // The length check runs before the cache lookup, so setting Length to 0 makes
                    // even an already converted parameter fail.
                    throw new ERPException("Length can't be zero length!!");
                }

                // Return previously allocated pointer if found
                if (_reference != IntPtr.Zero)
                    return _reference;

                // Converte Tipos Basicos do C# para o RFC internamente
                if ((Type == RFCTYPE.CHAR) || (Type == RFCTYPE.NUM) ||
                    (Type == RFCTYPE.DATE) || (Type == RFCTYPE.TIME))
                {
                    // Text types are converted into a native buffer of exactly Length bytes.
                    _reference = Converts.RawBytesToPointer(
                        Converts.StringToRawBytes(ParamValue.ToString(), Length, Type), Length);
                }

                // Strings
                if (Type == RFCTYPE.STRING)
                {
                    // Aloca memória para o resultado da string e inicializa 'em branco'
                    int c = Encoding.UTF8.GetByteCount(ParamValue.ToString());
                    // The buffer is one byte longer than the UTF-8 byte count and zero-filled, so
                    // the copied text stays zero-terminated. For example, "ação" has 4 characters
                    // but 6 bytes, which gives a 7-byte buffer.
                    IntPtr str_ptr = InteropFunctions.RfcAllocString(c + 1);
                    InteropFunctions.RtlFillMemory(str_ptr, c + 1, 0);

                    // Copia as informações para a memória alocada 
                    Marshal.Copy(Encoding.UTF8.GetBytes(ParamValue.ToString()), 0, str_ptr, c);

                    // Aloca memória para resultado e copia informações da string para a região de memória
                    IntPtr ptr = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(IntPtr)) + 1);
                    // The parameter memory holds only a pointer to the string buffer. SetReference
                    // reads the same layout back with ReadIntPtr.
                    Marshal.WriteIntPtr(ptr, str_ptr);
                    _reference = ptr;
                }

                // ITABs
                if (Type == RFCTYPE.ITAB)
                {
                    // ITAB values must be an RFCTable. The table is serialized into one string and
                    // passed with the same pointer-to-buffer layout as STRING.
                    String itab = ((RFCTable)ParamValue).ToItabString();

                    // Aloca memória para o resultado da string e inicializa 'em branco'
                    int c = Encoding.UTF8.GetByteCount(itab);
                    IntPtr str_ptr = InteropFunctions.RfcAllocString(c + 1);
                    InteropFunctions.RtlFillMemory(str_ptr, c + 1, 0);

                    // Copia as informações para a memória alocada 
                    Marshal.Copy(Encoding.UTF8.GetBytes(itab), 0, str_ptr, c);

                    // Aloca memória para resultado e copia informações da string para a região de memória
                    IntPtr ptr = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(IntPtr)) + 1);
                    Marshal.WriteIntPtr(ptr, str_ptr);
                    _reference = ptr;
                }

                // Inteiros
                if ((Type == RFCTYPE.INT) || (Type == RFCTYPE.INT1) || (Type == RFCTYPE.INT2))
                {
                    // INT1 and INT2 go through the same int conversion, so their value must also
                    // be a boxed int. The byte width comes from Length.
                    _reference = Converts.RawBytesToPointer(
                        Converts.Int32ToRawBytes(((int)ParamValue), Length), Length);
                }

                // Decimais
                if (Type == RFCTYPE.BCD)
                {
                    // Decimals sets how many fractional digits are packed into the Length-byte BCD
                    // field.
                    _reference = Converts.RawBytesToPointer(
                        Converts.DecimalToRawBCDBytes(((decimal)ParamValue), Length, Decimals), Length);
                }

                // Floats
                if (Type == RFCTYPE.FLOAT)
                {
                    _reference = Converts.RawBytesToPointer(Converts.DoubleToRawBytes(Convert.ToDouble(ParamValue), Length), Length);
                }

                // byteS
                if (Type == RFCTYPE.BYTE)
                {
                    _reference = Converts.RawBytesToPointer(
                        (byte[])ParamValue, Length);
                }

                // Se _reference vazio ...
                if (_reference == IntPtr.Zero)
                {
                    // Verifica se Estrutura ...
                    if (Type == RFCTYPE.STRUCTURE)
                    {
                        // Convert Structure to Pointer

                        // Converte o objeto para RFCStructure e aloca memória com o comprimento da estrutura...
                        RFCStructure rfcStructParam = this.ToStructure();
                        // The larger of the declared length and the structure's own length is
                        // allocated, so all columns fit even when Length is smaller.
                        this._reference = Converts.GetNewPointer(Math.Max(Length, rfcStructParam.Length));

                        // Preenche a memória alocada com as conversões necessárias (NET->RFC) de acordo com as colunas...
                        rfcStructParam.SetPointerValue(this._reference);
                    }
                    else
                    {
                        // Any type without a branch above reaches this point with no pointer and
                        // is rejected.
                        throw new Exception("Type not supported in this context!");
                    }
                }

                return _reference;
            }
            catch (Exception ex)
            {
                // Every failure is written to the event log under source "PW.ETL" and rethrown as
                // a plain Exception. The message carries the name, the value and the stack traces.
                // The original exception, ERPException included, is not kept as the inner
                // exception.
                string msg = string.Format("Falha ao preparar os Parâmetros da RFC - Parametro:'{0}' - Valor: '{1}' - Erro: '{2}' ", Name, ParamValue, ex.Message);
                if (!String.IsNullOrEmpty(ex.StackTrace))
                    msg += " - StackTrace: " + ex.StackTrace;
                if (ex.InnerException != null)
                {
                    msg += " - InnerException: " + ex.InnerException.Message;
                    if (!String.IsNullOrEmpty(ex.InnerException.StackTrace))
                        msg += " - InnerException-StackTrace: " + ex.InnerException.StackTrace;
                }
                ETLUtils.ETLWriteEventLog("PW.ETL", msg, EventLogEntryType.Error);
                throw new Exception(msg);
            }
        }


        /// <summary>
        /// FreeReference
        /// Description: free any reference in memory
        /// </summary>
        internal void FreeReference()
        {
            if (_reference != IntPtr.Zero)
            {
                // The pointer is reset after freeing, so a second call or a later Dispose does
                // nothing.
                Marshal.FreeHGlobal(_reference);
                _reference = IntPtr.Zero;
            }
        }

        /// <summary>
        /// SetReference
        /// </summary>
        /// <param name="pointer">pointer</param>
        internal void SetReference(IntPtr pointer)
        {
            // Total size of the input area must be set
            if (Length == 0)
                throw new ERPException("Length can't be zero length!!");

            // Reverse of Reference: reads native memory back into the value. For fixed-size types
            // the pointer must cover at least Length bytes.
            byte[] icbytes;

            if ((Type == RFCTYPE.CHAR) || (Type == RFCTYPE.NUM) ||
                (Type == RFCTYPE.DATE) || (Type == RFCTYPE.TIME))
            {
                icbytes = new byte[Length];
                Marshal.Copy(pointer, icbytes, 0, Length);
                // Assigning through ParamValue runs the setter's type check and frees any cached
                // pointer.
                ParamValue = Converts.RawBytesToString(icbytes, 0, Length, Type);
            }
            // Strings
            else if (Type == RFCTYPE.STRING)
            {
                // STRING and ITAB memory holds a pointer to a zero-terminated buffer. lstrlen
                // counts bytes up to the first zero, and those bytes are decoded as UTF-8.
                IntPtr stringPointer = Marshal.ReadIntPtr(pointer);
                int length = InteropFunctions.lstrlen(stringPointer);
                if (length == 0)
                {
                    // This branch writes _value directly, so the setter's check and FreeReference
                    // are skipped and a cached pointer stays in place.
                    _value = "";
                }
                else
                {
                    byte[] _tmpbytes = new Byte[length];

                    Marshal.Copy(stringPointer, _tmpbytes, 0, length);
                    _value = Encoding.UTF8.GetString(_tmpbytes);
                }
            }
            // ITABs
            else if (Type == RFCTYPE.ITAB)
            {
                IntPtr stringPointer = Marshal.ReadIntPtr(pointer);
                int length = InteropFunctions.lstrlen(stringPointer);
                // The existing RFCTable is reloaded in place, so ParamValue must already hold one.
                if (length == 0)
                    ((RFCTable)ParamValue).LoadItabString("");
                else
                {
                    byte[] _tmpbytes = new Byte[length];

                    Marshal.Copy(stringPointer, _tmpbytes, 0, length);
                    string itab = Encoding.UTF8.GetString(_tmpbytes);
                    ((RFCTable)ParamValue).LoadItabString(itab);
                }
            }
            // Byte Array
            else if (Type == RFCTYPE.BYTE)
            {
                icbytes = new byte[Length];
                Marshal.Copy(pointer, icbytes, 0, Length);
                ParamValue = icbytes;
            }
            // Inteiros ...
            else if ((Type == RFCTYPE.INT) || (Type == RFCTYPE.INT1) || (Type == RFCTYPE.INT2))
            {
                icbytes = new byte[Length];
                Marshal.Copy(pointer, icbytes, 0, Length);
                ParamValue = Converts.RawBytesToInt32(icbytes, 0, Length, 1);
            }
            // Decimais ...
            else if (Type == RFCTYPE.BCD)
            {
                icbytes = new byte[Length];
                Marshal.Copy(pointer, icbytes, 0, Length);
                ParamValue = Converts.RawBCDBytesToDecimal("RFCParameter.Name: '" + Name + "'", icbytes, 0, Length, Decimals);
            }
            // Floats ...
            else if (Type == RFCTYPE.FLOAT)
            {
                icbytes = new byte[Length];
                Marshal.Copy(pointer, icbytes, 0, Length);
                ParamValue = Converts.RawBytesToDouble(icbytes, 0, Length, 1);
            }
            // Estruturas
            else if (Type == RFCTYPE.STRUCTURE)
            {
                icbytes = new byte[Length];
                Marshal.Copy(pointer, icbytes, 0, Length);
                // The existing structure is filled in place from Length bytes, so Length must
                // cover all of its columns.
                ToStructure().RetrieveValues(icbytes);
            }
            else
            {
                throw new Exception("Falha na Conversão dos Tipos das colunas das Tabelas da RFC- Tipo não suportado.");
            }
        }

        #endregion

    }

    //CLASS: RFCParameterCollection
    //DESCRIPTION: Representation of a RFC Parameter collection
    public class RFCParameterCollection : System.Collections.CollectionBase
    {
        #region Public Methods

        /// <summary>
		/// Add
        /// Description: Add a new RFCParameter
        /// </summary>
        /// <param name="NewParameter">New RFCParameter</param>
        public virtual void Add(RFCParameter NewParameter)
        {
            // There is no duplicate check. With two parameters of the same name, the string
            // indexer always finds the first one.
            List.Add(NewParameter);
        }

        /// <summary>
		/// Add
        /// Description: Add a new RFCParameter
        /// </summary>
        /// <param name="name">New Name</param>
        /// <param name="columns">New Columns</param>
        /// <returns>RFCParameter</returns>
        public virtual RFCParameter Add(string name, RFCTableColumnCollection columns)
        {
            var NewItem = new RFCParameter(name, columns);
            List.Add(NewItem);
            return(NewItem);
        }

        /// <summary>
		/// Add
        /// </summary>
        /// <param name="name">New RFC Parameter Name</param>
        /// <param name="type">New RFC Parameter Type</param>
        /// <returns>RFCParameter</returns>
        public virtual RFCParameter Add(string name, RFCTYPE type)
        {
            var NewItem = new RFCParameter(name, type);
            List.Add(NewItem);
            return(NewItem);
        }

        /// <summary>
		/// Add
        /// </summary>
        /// <param name="name">New RFC Parameter Name</param>
        /// <param name="type">New RFC Parameter Type</param>
        /// <param name="length">New RFC Parameter Length</param>
        /// <returns>RFCParameter</returns>
        public virtual RFCParameter Add(string name, RFCTYPE type, int length)
        {
            var NewItem = new RFCParameter(name, type, length);
            List.Add(NewItem);
            return(NewItem);
        }

        /// <summary>
		/// Add
        /// </summary>
        /// <param name="name">RFC Parameter Name</param>
        /// <param name="type">RFC Parameter Type</param>
        /// <param name="length">RFC Parameter Length</param>
        /// <param name="decimals">RFC Parameter Decimal</param>
        /// <returns>RFCParameter</returns>
        public virtual RFCParameter Add(string name, RFCTYPE type, int length, int decimals)
        {
            var NewItem = new RFCParameter(name, type, length, decimals);
            List.Add(NewItem);
            return(NewItem);
        }

        /// <summary>
        /// Add
        /// </summary>
        /// <param name="name">Name of the new parameter</param>
        /// <param name="type">Type of the new parameter</param>
        /// <param name="length">Length of the new parameter</param>
        /// <param name="decimals">Decimals of the new parameter</param>
        /// <param name="paramValue">value of the new parameter</param>
        /// <returns>RFCParameter</returns>
        public virtual RFCParameter Add(string name, RFCTYPE type, int length, int decimals, object paramValue)
        {
            var NewItem = new RFCParameter(name, type, length, decimals, paramValue);
            List.Add(NewItem);
            return(NewItem);
        }

        #endregion


        #region Public Properties

        /// <summary>
		/// RFCParameter
        /// Description: get or sets the RFC Parameter
        /// </summary>
        /// <param name="name">RFC Parameter Name</param>
        /// <returns>RFCParameter</returns>
        public virtual RFCParameter this[string name]
        {
            // gets the RFCParameter
            get
            {
                // Only the argument is upper-cased, and both sides are trimmed, so "item " finds
                // "ITEM". Names stored through the Name setter keep their own case.
                name = name.ToUpper().Trim();
                for (int i = 0; i < this.Count; i++)
                {
                    if (this[i].Name.Trim() == name.Trim()) return this[i];
                }
                // A missing name throws instead of returning null.
                throw new Exception("Element '" + name + "' not found!!");
            }
            // sets the RFCParameter
            set
            {
                // The setter does not replace the stored object. It copies value.ParamValue into
                // the existing parameter, so that setter's type checks apply. Stored names are
                // compared untrimmed here.
                name = name.ToUpper().Trim();
                for (int i = 0; i < this.Count; i++)
                {
                    if (this[i].Name == name)
                    {
                        this[i].ParamValue = value.ParamValue;
                        return;
                    }
                }
                throw new Exception("Element '" + name + "' not found!!");
            }
        }

        /// <summary>
		/// RFCParameter
        /// Description: get or sets the RFC Parameter by index
        /// </summary>
        /// <param name="index">index of the RFCParameter</param>
        /// <returns>RFCParameter</returns>
        public virtual RFCParameter this[int index]
        {
            get { return (RFCParameter)List[index]; }
        }
        #endregion
    }
}
