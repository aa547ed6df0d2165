using System;
using System.Data;
using System.Runtime.InteropServices;

namespace Zallavel.Software.ETL.EXT.Common.SAPClasses
{
	/// <summary>
	/// Tabela de uma função RFC: colunas (estrutura ABAP) e linhas.
	/// No protocolo RFC as linhas vão e voltam por uma tabela interna (itab) da librfc32.
	/// </summary>
	public class RFCTable : IDisposable
	{
		#region Fields
		private string _name;
		private RFCTableColumnCollection _columns;
		private RFCStructureCollection _rows;
		private int _fixedLength;
		private IntPtr _handle = IntPtr.Zero;
		#endregion

		#region Constructors
		public RFCTable(string Name)
		{
			// Trimmed and upper-cased, which is the same normalisation RFCTableCollection uses for
			// its lookups.
			_name = Name.Trim().ToUpper();
			_columns = new RFCTableColumnCollection();
			_rows = new RFCStructureCollection(_columns);
		}
		#endregion

		#region Properties
		public string Name
		{
			get { return _name; }
		}

		public RFCTableColumnCollection Columns
		{
			get { return _columns; }
		}

		public RFCStructureCollection Rows
		{
			get { return _rows; }
		}

		public int FixedLength
		{
			get { return _fixedLength; }
			set { _fixedLength = value; }
		}

		public int RowCount
		{
			get { return _rows.Count; }
		}

		public object this[int Row, int Column]
		{
			get { return _rows[Row][Column]; }
			set { _rows[Row][Column] = value; }
		}

		public object this[int Row, string ColName]
		{
			get { return _rows[Row][ColName]; }
			set { _rows[Row][ColName] = value; }
		}
		#endregion

		#region Methods
		public RFCStructure AddRow()
		{
			return _rows.Add();
		}

		public void Clear()
		{
			_rows.Clear();
		}

		public int RowLength()
		{
			// A positive FixedLength overrides the length computed from the columns.
			return _fixedLength > 0 ? _fixedLength : _columns.RowLength;
		}

		public void RetrieveColumnsByStructure(string structureName, R3Connection connection, bool debug)
		{
			_columns.RetrieveColumnsByStructure(structureName, connection, debug);
			_fixedLength = _columns.FixedLength;
		}

		public DataTable ToADOTable(string[] columnNames)
		{
			DataTable table = new DataTable(_name);
			foreach (string columnName in columnNames)
				table.Columns.Add(columnName.ToUpper(), _columns[columnName].Type == RFCTYPE.BYTE ? typeof(byte[]) : typeof(object));

			foreach (RFCStructure row in _rows)
			{
				DataRow dataRow = table.NewRow();
				foreach (string columnName in columnNames)
					dataRow[columnName.ToUpper()] = row[columnName];
				table.Rows.Add(dataRow);
			}
			return table;
		}

		/// <summary>
		/// Todas as colunas da tabela numa DataTable.
		/// </summary>
		internal DataTable ToADOTable()
		{
			string[] columnNames = new string[_columns.Count];
			for (int i = 0; i < columnNames.Length; i++)
				columnNames[i] = _columns[i].Name;
			return ToADOTable(columnNames);
		}

		/// <summary>
		/// Cria a tabela interna (itab) da librfc32 com as linhas atuais.
		/// </summary>
		internal IntPtr Handle()
		{
			// Any earlier itab is freed first, so a handle returned by a previous call is no
			// longer valid.
			FreeTable();
			int length = RowLength();
			_handle = InteropFunctions.ItCreate(_name, length, 0, 0);
			foreach (RFCStructure row in _rows)
			{
				IntPtr line = InteropFunctions.ItAppLine(_handle);
				// Each line is zero-filled first, so bytes between explicit column offsets stay
				// zero.
				Marshal.Copy(new byte[length], 0, line, length);
				row.SetPointerValue(line);
			}
			return _handle;
		}

		/// <summary>
		/// Copia para Rows as linhas da tabela interna (itab) devolvidas pela chamada.
		/// </summary>
		internal int GetItFill()
		{
			// Without a prior Handle() call this returns 0 and leaves Rows untouched.
			if (_handle == IntPtr.Zero)
				return 0;
			int lines = InteropFunctions.ItFill(_handle);
			// Line length comes from the itab, not from the columns.
			int length = InteropFunctions.ItLeng(_handle);
			_rows.Clear();
			// Itab lines are 1-based.
			for (int i = 1; i <= lines; i++)
			{
				byte[] buffer = new byte[length];
				Marshal.Copy(InteropFunctions.ItGetLine(_handle, i), buffer, 0, length);
				_rows.AddRFCStructure(buffer);
			}
			return lines;
		}

		internal void FreeTable()
		{
			if (_handle != IntPtr.Zero)
			{
				InteropFunctions.ItFree(_handle);
				_handle = IntPtr.Zero;
			}
		}

		/// <summary>
		/// Tabela como texto (parâmetro ITAB); tipo não suportado pelos parâmetros.
		/// </summary>
		internal string ToItabString()
		{
			return string.Empty;
		}

		internal void LoadItabString(string itab)
		{
		}

		/// <summary>
		/// Frees the native itab and empties Rows, but the columns remain.
		/// </summary>
		public void Dispose()
		{
			FreeTable();
			_rows.Clear();
		}
		#endregion
	}
}
