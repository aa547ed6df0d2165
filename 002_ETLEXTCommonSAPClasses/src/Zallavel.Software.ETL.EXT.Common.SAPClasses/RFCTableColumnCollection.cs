/*
 * Holds an ordered list of RFCTableColumn entries describing a structure or table row, and can
 * fill itself from the partner system. RetrieveColumnsByStructure clears the list and calls
 * RFC_GET_STRUCTURE_DEFINITION with the structure name. It stores the reported total length in
 * FixedLength, then turns each returned field row into a column, mapping the one-letter type code
 * to RFCTYPE. With debug on and rows returned, it also writes each field's details as text to a
 * temp file, and sends the same text to the event log if the write fails. Lookup by name scans the
 * list in order.
 */
using System;

using System.Runtime.InteropServices;
using System.Collections;
using System.IO;
using System.Text;
using System.Threading;
using Zallavel.Software.ETL.EXT.Common.Extracao;

namespace Zallavel.Software.ETL.EXT.Common.SAPClasses
{
	public class RFCTableColumnCollection : System.Collections.CollectionBase
	{
		/// <summary>
		/// Always kept trimmed and upper-cased by the ABAPStructureName setter.
		/// </summary>
		private string abapStructureName;
		/// <summary>
		/// Total length as reported by the server, stored apart from RowLength, which only sums the
		/// column lengths.
		/// </summary>
		private int fixedLength = 0;

		/// <summary>
		/// All Add overloads append at the end without checking for duplicates; the name indexer
		/// returns the first match.
		/// </summary>
		public virtual void Add(RFCTableColumn NewColumn)
		{
			this.List.Add(NewColumn);
 		}

		public virtual void Add(string Name, int Length, RFCTYPE Type)
		{
			this.List.Add(new RFCTableColumn(Name,Length,Type));
		}

		public virtual void Add(string Name, int Length, int Decimals, RFCTYPE Type)
		{
			this.List.Add(new RFCTableColumn(Name,Length,Decimals,Type));
		}

		public virtual void Add(string Name, int Length, int Decimals, RFCTYPE Type, int Offset)
		{
			this.List.Add(new RFCTableColumn(Name,Length,Decimals,Type,Offset));
		}

		/// <summary>
		/// The connection must be non-null. structureName is upper-cased before it is sent and
		/// before it is stored.
		/// </summary>
		internal void RetrieveColumnsByStructure(string structureName, R3Connection connection, bool debug)
		{
			//Clear Actual Columns
			this.Clear();

			//Set Attributes
			structureName = structureName.ToUpper();
			// Because the list was cleared first, an exception from Execute or from an unknown
			// type code leaves the collection empty or partly filled, yet already renamed.
			this.ABAPStructureName = structureName;

			//Create Function to retrieve Column information
			RFCFunction Funcao = new RFCFunction(connection,"RFC_GET_STRUCTURE_DEFINITION",5,string.Empty);

			//Create Import Parameters
			Funcao.Exports.Add("TABNAME",RFCTYPE.CHAR,(connection.IsUnicode?60:30),0,structureName);
			// TABNAME carries a value in Exports to the call, while TABLENGTH in Imports is only
			// declared here and read back after Execute.
			Funcao.Imports.Add("TABLENGTH",RFCTYPE.INT);
			
			//Create Export Table of Columns
			RFCTable tableDefinition = new RFCTable("FIELDS");
			
			// Character columns double in Unicode (60 instead of 30 bytes, EXID 2 instead of 1);
			// the INT columns stay at 4.
			tableDefinition.Columns.Add("TABNAME", connection.IsUnicode?60:30, RFCTYPE.CHAR);
			tableDefinition.Columns.Add("FIELDNAME",connection.IsUnicode?60:30, RFCTYPE.CHAR);
			tableDefinition.Columns.Add("POSITION", 4, RFCTYPE.INT);
			tableDefinition.Columns.Add("OFFSET", 4, RFCTYPE.INT);
			tableDefinition.Columns.Add("INTLENGTH", 4, RFCTYPE.INT);
			tableDefinition.Columns.Add("DECIMALS", 4, RFCTYPE.INT);
			tableDefinition.Columns.Add("EXID", connection.IsUnicode?2:1, RFCTYPE.CHAR);
						
			Funcao.Tables.Add(tableDefinition);

			Funcao.Execute();

			// The cast throws InvalidCastException unless ParamValue holds a boxed int.
			this.FixedLength = (int)Funcao.Imports["TABLENGTH"].ParamValue;

			// Index 0 is the FIELDS table, the only table added above.
			RFCTable table = Funcao.Tables[0];

			StringBuilder buffer = new StringBuilder();
			string filename = string.Empty;

			// Without debug, or with no rows, filename stays empty, which turns off both the text
			// buffering and the file write below.
			if (debug && table != null && table.RowCount > 0)
			{
				filename = structureName;
				// Slashes become underscores, so /XYZ/TAB yields _XYZ_TAB.
				if (filename.Contains("/")) filename = filename.Replace("/","_");

				// The timestamp and the managed thread id keep concurrent runs from writing to the
				// same file.
				filename = string.Format("EstruturasTabela_{0} ({1}).xml",
                                                filename.Replace("/", "-"),
                                                DateTime.Now.ToString("ddMMyyyy-HHmmss_") + Thread.CurrentThread.ManagedThreadId);

				filename = ETLUtils.GetTempFileName(filename);

				//Check if File Exists
				if (File.Exists(filename))
				{
					File.Delete(filename);
				}
			}

			// Length comes from INTLENGTH and position from OFFSET exactly as reported; neither is
			// recomputed locally.
			for (int i=0; i<table.RowCount; i++)
			{
				string			exid = table[i,"EXID"].ToString();
				string			fieldName = table[i,"FIELDNAME"].ToString().Trim();
				int				fieldSize = (int)table.Rows[i,"INTLENGTH"];
				int				offset    = (int)table.Rows[i,"OFFSET"];
				int				decimals  = (int)table[i,"DECIMALS"];
				RFCTYPE			type;

				// The match is case-sensitive: both "C" and "b" map to CHAR, and "u" maps to a
				// nested STRUCTURE. Any other code throws and abandons the remaining rows.
				switch (exid)
				{
					case "C":
					case "b":
						type=RFCTYPE.CHAR;
						break;
					case "I":
						type=RFCTYPE.INT;
						break;
					case "F":
						type=RFCTYPE.FLOAT;
						break;
					case "D":
						type=RFCTYPE.DATE;
						break;
					case "T":
						type=RFCTYPE.TIME;
						break;
					case "P":
						type=RFCTYPE.BCD;
						break;
					case "N":
						type=RFCTYPE.NUM;
						break;
					case "X":
						type=RFCTYPE.BYTE;
						break;
					case "u":
						type=RFCTYPE.STRUCTURE;
						break;
					default:
						throw new Exception("AbapType '" + exid + "' not allowed in current context. StructureName='" + structureName + "'");
				}

				//Log Parameters
				if (!string.IsNullOrEmpty(filename))
				{
					// One element per field, named by the raw FIELDNAME value.
					buffer.AppendLine(string.Format("<{0}>", table[i, "FIELDNAME"]));
					buffer.AppendLine(string.Format("    <EXID>{0}</EXID>", table[i, "EXID"]));
					buffer.AppendLine(string.Format("    <INTLENGTH>{0}</INTLENGTH>", table[i, "INTLENGTH"]));
					buffer.AppendLine(string.Format("    <OFFSET>{0}</OFFSET>", table[i, "OFFSET"]));
					buffer.AppendLine(string.Format("    <DECIMALS>{0}</DECIMALS>", table[i, "DECIMALS"]));
					buffer.AppendLine(string.Format("    <TYPE>{0}</TYPE>", type.ToString()));
					buffer.AppendLine(string.Format("</{0}>", table[i, "FIELDNAME"]));
				}

				//Add Column to structure
				this.Add(fieldName, fieldSize, decimals, type, offset);
			}

			// A failed write does not reach the caller; the buffered text is logged as an Error
			// under the "PW.ETL" source instead.
			try
			{
				if (!string.IsNullOrEmpty(filename))
				{
					using (StreamWriter writer = new StreamWriter(filename))
					{
						writer.WriteLine(buffer.ToString());
					}
				}
			}
			catch (Exception)
			{
				ETLUtils.ETLWriteEventLogTask("PW.ETL", buffer.ToString(), System.Diagnostics.EventLogEntryType.Error, string.Empty);
			}
		}

		/// <summary>
		/// The key is upper-cased but not trimmed, then compared in list order. A missing name
		/// throws rather than returning null, and a null key throws NullReferenceException.
		/// </summary>
		public virtual RFCTableColumn this[string Name]
		{
			get
			{
				Name=Name.ToUpper();
				for(int i=0;i<this.Count;i++)
				{
					if(this[i].Name==Name)
						return this[i];
				}
				throw new Exception("Element '"+Name+"' not found!!");
			}
		}

		public virtual RFCTableColumn this[int Index]
		{
			get
			{
				// An out-of-range index throws from the underlying CollectionBase list.
				return (RFCTableColumn) List[Index];
			}
		}
		
		public string ABAPStructureName {
			get { return abapStructureName; }
			set { abapStructureName = value.Trim().ToUpper(); }
		}

		public int FixedLength {
			get { return fixedLength; }
			set { fixedLength = value; }
		}

		/// <summary>
		/// Recomputed on every read; for example, columns of length 10, 4 and 8 give 22. Offsets
		/// and decimals are ignored.
		/// </summary>
		public int RowLength
		{
			get
			{
				int totalLength = 0;
				for (int i = 0; i < this.Count; i++)
				{
					totalLength += this[i].Length;
				}

				return totalLength;
			}
		}
	}
}
