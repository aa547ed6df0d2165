/*
 * Holds one row of RFC values, stored by position alongside a column collection, and converts that
 * row to and from a flat byte buffer. The public constructors fill each slot with a blank default
 * for its type, and the buffer constructor decodes the values through RetrieveValues.
 * SetPointerValue does the reverse: it encodes every value into a buffer laid out by column
 * offsets and lengths, then writes the buffer to an unmanaged pointer. The indexers convert
 * assigned values to their column's type and raise StructureElementChanged before storing them.
 * The IEditableObject calls only raise internal events, which RFCStructureCollection subscribes
 * to.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Diagnostics;
using Zallavel.Software.ETL.EXT.Common.Extracao;

namespace Zallavel.Software.ETL.EXT.Common.SAPClasses
{
	public class RFCStructure : IDisposable, ICustomTypeDescriptor, IEditableObject
	{
		#region Fields
		/// <summary>
		/// Column metadata; column i describes slot i of _vallist, so the two must always have the
		/// same order and count.
		/// </summary>
		private RFCTableColumnCollection _columns;
		/// <summary>
		/// One value per column: strings, int, decimal, double or byte[], depending on the column
		/// type.
		/// </summary>
		private ArrayList _vallist;

		/// <summary>
		/// Passed as the last argument to the integer and float decoders in RetrieveValues; it is
		/// static, so changing it affects every instance.
		/// </summary>
		internal static int IntegerType = 1;
		#endregion

		#region Constructors

		public RFCStructure()
		{
			_columns = new RFCTableColumnCollection();
			_vallist = new ArrayList();
		}

		/// <summary>
		/// Creates a blank row for the given layout. A CHAR column of length 10 gets ten spaces,
		/// DATE gets "00000000", TIME gets "000000", and BYTE gets a zeroed array of the column
		/// length. NUM and any type not listed fall to the space-padded string branch.
		/// </summary>
		public RFCStructure(RFCTableColumnCollection Columns)
		{
			_columns = Columns;
			_vallist = new ArrayList();
			for (int i = 0; i < _columns.Count; i++)
			{
				RFCTableColumn column = _columns[i];
				if (column.Type == RFCTYPE.CHAR)
					_vallist.Add("".PadRight(column.Length));
				else if (column.Type == RFCTYPE.DATE)
					_vallist.Add("".PadRight(8, '0'));
				else if (column.Type == RFCTYPE.TIME)
					_vallist.Add("".PadRight(6, '0'));
				else if (column.Type == RFCTYPE.INT || column.Type == RFCTYPE.INT1 || column.Type == RFCTYPE.INT2)
					_vallist.Add(0);
				else if (column.Type == RFCTYPE.BCD)
					_vallist.Add(decimal.Zero);
				else if (column.Type == RFCTYPE.FLOAT)
					_vallist.Add(0d);
				else if (column.Type == RFCTYPE.BYTE)
					_vallist.Add(new byte[column.Length]);
				else
					_vallist.Add("".PadRight(column.Length));
			}
		}

		/// <summary>
		/// Keeps the given column collection itself, which RFCStructureCollection.Add compares
		/// against before accepting the row.
		/// </summary>
		internal RFCStructure(RFCTableColumnCollection Columns, byte[] buffer)
		{
			_columns = Columns;
			_vallist = new ArrayList();
			RetrieveValues(buffer);
		}
		#endregion

		#region Methods

		public void Dispose()
		{
		}

		/// <summary>
		/// Encodes all values into one buffer and writes it to the given pointer. Integer, BCD and
		/// float values are unboxed with direct casts, so each slot must hold exactly int, decimal
		/// or double; the int indexer setter ensures this through its Convert calls. Any failure is
		/// written to the event log and rethrown as a new Exception that carries only the combined
		/// message text.
		/// </summary>
		internal void SetPointerValue(IntPtr value)
		{
			// Records the column being encoded, so the error message can name it.
			string columnName = string.Empty;
			try
			{
				int bufferLength = 0;
				// The buffer size follows the last column's Offset when it is set: an offset of 20
				// with a length of 4 gives 24 bytes. Otherwise the size is the plain sum of
				// lengths, taken from Length.
				if (Columns.Count > 0 && Columns[Columns.Count - 1].Offset > 0)
					bufferLength = Columns[Columns.Count - 1].Offset + Columns[Columns.Count - 1].Length;
				if (bufferLength == 0)
					bufferLength = Length;

				byte[] buffer = new byte[bufferLength];
				int offset = 0;
				for (int i = 0; i < Columns.Count; i++)
				{
					RFCTableColumn column = Columns[i];
					columnName = column.Name;
					// An Offset of 0 means the column is packed directly after the previous one.
					// With A (offset 0, length 4) and B (offset 0, length 2), B lands at byte 4.
					if (column.Offset > 0)
						offset = column.Offset;

					if (column.Type == RFCTYPE.CHAR)
						Converts.CopyBytes(Converts.StringToRawBytes(_vallist[i].ToString(), column.Length, column.Type), ref buffer, 0, offset, column.Length);
					else if (column.Type == RFCTYPE.NUM || column.Type == RFCTYPE.DATE || column.Type == RFCTYPE.TIME)
						Converts.CopyBytes(Converts.StringToRawBytes(_vallist[i].ToString(), column.Length, column.Type), ref buffer, 0, offset, column.Length);
					else if (column.Type == RFCTYPE.INT || column.Type == RFCTYPE.INT1 || column.Type == RFCTYPE.INT2)
						Converts.CopyBytes(Converts.Int32ToRawBytes((int)_vallist[i], column.Length), ref buffer, 0, offset, column.Length);
					else if (column.Type == RFCTYPE.BCD)
						Converts.CopyBytes(Converts.DecimalToRawBCDBytes((decimal)_vallist[i], column.Length, column.Decimals), ref buffer, 0, offset, column.Length);
					else if (column.Type == RFCTYPE.FLOAT)
						Converts.CopyBytes(Converts.DoubleToRawBytes((double)_vallist[i], column.Length), ref buffer, 0, offset, column.Length);
					else
					{
						// Only BYTE is left here. Any other type, STRUCTURE included, cannot be
						// encoded.
						if (column.Type != RFCTYPE.BYTE)
							throw new Exception("Type " + column.Type.ToString() + " in structure not supported");
						// A byte column's array must match the declared length exactly; no padding
						// or truncation is done.
						if (column.Length != ((byte[])_vallist[i]).GetLength(0))
							throw new Exception("Incorrect byte-array has another length than Length property");
						Converts.CopyBytes((byte[])_vallist[i], ref buffer, 0, offset, column.Length);
					}
					offset += column.Length;
				}
				// Cleared after the loop, so a failure while writing to the pointer is not blamed
				// on the last column.
				columnName = string.Empty;
				// An offset of 0 means nothing was laid out, for example when there are no columns
				// or every length is zero.
				if (offset == 0)
					throw new ERPException("Table with zero length.");
				Converts.RawBytesToExistingPointer(buffer, bufferLength, value);
			}
			catch (Exception ex)
			{
				// The logged message gathers the column name, the error, the stack trace and any
				// inner exception, then is logged under the "PW.ETL" source.
				string message = "Falha ao tentar converter valores recebidos do SAP";
				if (!string.IsNullOrEmpty(columnName))
					message = string.Format("{0} para a Coluna = '{1}'", message, columnName);
				message = string.Format("'{0}' - Erro: '{1}' - StackTrace: {2}.", message, ex.Message, ex.StackTrace);
				if (ex.InnerException != null)
					message += string.Format("InnerException: {0} - StackTrace: {1}.", ex.InnerException.Message, ex.InnerException.StackTrace);
				ETLUtils.ETLWriteEventLog("PW.ETL", message, EventLogEntryType.Error);
				throw new Exception(message);
			}
		}

		/// <summary>
		/// Decodes the buffer column by column, using the same offset rule as SetPointerValue so
		/// the two stay symmetric. Text-like values lose their trailing spaces: "ABC       "
		/// becomes "ABC". Each byte column gets its own new array. Any error is rethrown with the
		/// column's name and type, keeping only the original message.
		/// </summary>
		internal void RetrieveValues(byte[] bufferValues)
		{
			string columnName = string.Empty;
			string typeName = string.Empty;
			try
			{
				// Values are appended, so the list must be emptied first; otherwise a second call
				// would double the row. If a column fails partway, the list holds only the values
				// decoded before it.
				_vallist.Clear();
				int offset = 0;
				for (int i = 0; i < _columns.Count; i++)
				{
					RFCTableColumn column = _columns[i];
					columnName = column.Name;
					typeName = column.Type.ToString();
					if (column.Offset > 0)
						offset = column.Offset;

					if (column.Type == RFCTYPE.CHAR || column.Type == RFCTYPE.NUM || column.Type == RFCTYPE.DATE || column.Type == RFCTYPE.TIME)
					{
						_vallist.Add(Converts.RawBytesToString(bufferValues, offset, column.Length, column.Type).TrimEnd(' '));
					}
					else if (column.Type == RFCTYPE.BYTE)
					{
						byte[] bytes = new byte[column.Length];
						Converts.CopyBytes(bufferValues, ref bytes, offset, 0, column.Length);
						_vallist.Add(bytes);
					}
					else if (column.Type == RFCTYPE.BCD)
					{
						// The first argument carries the column name for the decoder's own use.
						_vallist.Add(Converts.RawBCDBytesToDecimal(string.Format("RFCStructure.column.Name: '{0}'", column.Name), bufferValues, offset, column.Length, column.Decimals));
					}
					else if (column.Type == RFCTYPE.INT || column.Type == RFCTYPE.INT1 || column.Type == RFCTYPE.INT2)
					{
						_vallist.Add(Converts.RawBytesToInt32(bufferValues, offset, column.Length, IntegerType));
					}
					else
					{
						// FLOAT is the last type accepted here; every other remaining type throws.
						if (column.Type != RFCTYPE.FLOAT)
							throw new Exception(string.Format("Falha na Conversão dos Tipos da coluna: '{0}' das Tabelas da RFC- Tipo não suportado.", columnName));
						_vallist.Add(Converts.RawBytesToDouble(bufferValues, offset, column.Length, IntegerType));
					}
					offset += column.Length;
				}
			}
			catch (Exception ex)
			{
				throw new Exception(string.Format("Falha na Conversão do Tipo da coluna Nome: '{0}' - TypeName: '{1}' - Erro: '{2}'", columnName, typeName, ex.Message));
			}
		}
		#endregion

		#region Implementation ICustomTypeDescriptor
		/// <summary>
		/// Apart from GetComponentName and the GetProperties overload that takes attributes, every
		/// descriptor member in this region returns null.
		/// </summary>
		AttributeCollection ICustomTypeDescriptor.GetAttributes()
		{
			return null;
		}

		string ICustomTypeDescriptor.GetClassName()
		{
			return null;
		}

		string ICustomTypeDescriptor.GetComponentName()
		{
			return "RFCStructure";
		}

		TypeConverter ICustomTypeDescriptor.GetConverter()
		{
			return null;
		}

		EventDescriptor ICustomTypeDescriptor.GetDefaultEvent()
		{
			return null;
		}

		PropertyDescriptor ICustomTypeDescriptor.GetDefaultProperty()
		{
			return null;
		}

		object ICustomTypeDescriptor.GetEditor(Type editorBaseType)
		{
			return null;
		}

		EventDescriptorCollection ICustomTypeDescriptor.GetEvents()
		{
			return null;
		}

		EventDescriptorCollection ICustomTypeDescriptor.GetEvents(Attribute[] attributes)
		{
			return null;
		}

		PropertyDescriptorCollection ICustomTypeDescriptor.GetProperties()
		{
			return null;
		}

		PropertyDescriptorCollection ICustomTypeDescriptor.GetProperties(Attribute[] attributes)
		{
			// Builds one property descriptor per column, using the column's name and the .NET type
			// mapped from its RFC type, so binders can show the row as named properties. The
			// attributes filter is ignored.
			PropertyDescriptor[] descriptors = new RFCStructurePropertyDescriptor[_columns.Count];
			for (int i = 0; i < _columns.Count; i++)
			{
				descriptors[i] = new RFCStructurePropertyDescriptor(_columns[i].Name, GetType(), Converts.RFCTypeToSystemType(_columns[i].Type));
			}
			return new PropertyDescriptorCollection(descriptors);
		}

		object ICustomTypeDescriptor.GetPropertyOwner(PropertyDescriptor pd)
		{
			return null;
		}
		#endregion

		#region Implementation IEditableObject
		/// <summary>
		/// These three calls take no snapshot of the values; they only raise the matching events.
		/// The owning collection may remove the row when CancelEdit fires.
		/// </summary>
		void IEditableObject.BeginEdit()
		{
			if (ItemBeginEdit != null) ItemBeginEdit(this);
		}

		void IEditableObject.CancelEdit()
		{
			if (ItemCancelEdit != null) ItemCancelEdit(this);
		}

		void IEditableObject.EndEdit()
		{
			if (ItemEndEdit != null) ItemEndEdit(this);
		}
		#endregion

		#region Internal
		internal delegate void OnItemBeginEdit(RFCStructure Sender);
		internal event OnItemBeginEdit ItemBeginEdit;

		internal delegate void OnItemCancelEdit(RFCStructure Sender);
		internal event OnItemCancelEdit ItemCancelEdit;

		internal delegate void OnItemEndEdit(RFCStructure Sender);
		internal event OnItemEndEdit ItemEndEdit;

		/// <summary>
		/// Raised by the int indexer setter before the new value is stored, carrying both the old
		/// and the new value.
		/// </summary>
		internal delegate void OnStructureElementChanged(RFCStructure Sender, int ElementIndex, object OldValue, object NewValue);
		internal event OnStructureElementChanged StructureElementChanged;
		#endregion

		#region Properties
		public RFCTableColumnCollection Columns
		{
			get
			{
				return _columns;
			}
		}

		/// <summary>
		/// The lookup name is uppercased and then compared exactly, so "matnr" finds a column
		/// stored as "MATNR". It would not find one stored as "Matnr".
		/// </summary>
		public virtual object this[string ColName]
		{
			get
			{
				ColName = ColName.ToUpper();
				for (int i = 0; i < _columns.Count; i++)
				{
					if (_columns[i].Name.Equals(ColName))
						return _vallist[i];
				}
				throw new Exception("Colname '" + ColName + "' not found!!");
			}
			// Assigns through the int indexer, so type conversion and the change event apply. It
			// throws when no column matches, and also when the matched slot previously held null.
			set
			{
				ColName = ColName.ToUpper();
				object oldValue = null;
				for (int i = 0; i < _columns.Count; i++)
				{
					if (_columns[i].Name.Equals(ColName))
					{
						oldValue = _vallist[i];
						this[i] = value;
					}
				}
				if (oldValue == null)
					throw new Exception("Colname '" + ColName + "' not found!!");
			}
		}

		public virtual object this[int Index]
		{
			get
			{
				return _vallist[Index];
			}
			// Converts the value to the column's type before storing it. CHAR given 42 stores
			// "42", and INT given "17" stores 17. INT given "abc" throws ERPException with the
			// conversion error text.
			set
			{
				object oldValue = _vallist[Index];
				RFCTYPE type = _columns[Index].Type;

				if (type == RFCTYPE.CHAR || type == RFCTYPE.DATE || type == RFCTYPE.NUM || type == RFCTYPE.TIME)
					value = value.ToString();

				if (type == RFCTYPE.INT || type == RFCTYPE.INT1 || type == RFCTYPE.INT2)
				{
					try
					{
						value = Convert.ToInt32(value);
					}
					catch (Exception ex)
					{
						throw new ERPException("Please do not assign a value of type " + value.GetType().ToString() + " to a RFC parameter of type " + type.ToString() + " -> " + ex.Message);
					}
				}

				if (type == RFCTYPE.FLOAT)
				{
					try
					{
						value = Convert.ToDouble(value);
					}
					catch (Exception ex)
					{
						throw new ERPException("Please do not assign a value of type " + value.GetType().ToString() + " to a RFC parameter of type " + type.ToString() + " -> " + ex.Message);
					}
				}

				if (type == RFCTYPE.BCD)
				{
					try
					{
						value = Convert.ToDecimal(value);
					}
					catch (Exception ex)
					{
						throw new ERPException("Please do not assign a value of type " + value.GetType().ToString() + " to a RFC parameter of type " + type.ToString() + " -> " + ex.Message);
					}
				}

				// The check compares the runtime type name, so only a real byte[] passes.
				if (type == RFCTYPE.BYTE && value.GetType().ToString() != "System.Byte[]")
					throw new ERPException("Please do not assign a value of type " + value.GetType().ToString() + " to a RFC parameter of type " + type.ToString());

				if (type == RFCTYPE.STRUCTURE && !(value is RFCStructure))
					throw new ERPException("Please do not assign a value of type " + value.GetType().ToString() + " to a RFC parameter of type " + type.ToString());

				if (oldValue == null)
					throw new Exception("Colname " + Index.ToString() + " not found!!");

				// Handlers run while the old value is still in the list.
				if (StructureElementChanged != null) StructureElementChanged(this, Index, oldValue, value);
				_vallist[Index] = value;
			}
		}

		/// <summary>
		/// Sums the column lengths and ignores offsets. With A (offset 0, length 4) and B (offset
		/// 8, length 2), Length is 6, while SetPointerValue allocates 10 bytes.
		/// </summary>
		public int Length
		{
			get
			{
				int length = 0;
				for (int i = 0; i < _columns.Count; i++)
					length += _columns[i].Length;
				return length;
			}
		}
		#endregion
	}
}
