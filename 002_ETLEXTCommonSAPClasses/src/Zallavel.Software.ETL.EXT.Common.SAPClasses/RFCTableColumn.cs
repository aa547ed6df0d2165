/*
 * Describes one field of an RFC structure or table row: name, byte length, decimals, type and byte
 * offset. Names are always trimmed and upper-cased. Unset values default to length 1, zero
 * decimals, CHAR and offset 0. Only the internal constructor and the internal Offset property can
 * set the offset.
 */
using System;
using Zallavel.Software.ETL.EXT.Common.Extracao;

namespace Zallavel.Software.ETL.EXT.Common.SAPClasses
{
	public class RFCTableColumn
	{
		private string _name            =""  ;
		private int    _len				=1	;
		private int    _dec				=0	;
		private int    _offset			=0	;
		private RFCTYPE _type			=RFCTYPE.CHAR;

		public RFCTableColumn(string name)
		{
			// Normalising here lets the collection's name indexer match on upper case; a null name
			// throws NullReferenceException.
			_name=name.Trim().ToUpper();
		}
		
		public RFCTableColumn(string name, int length, RFCTYPE type)
		{
			_name=name.Trim().ToUpper();
			_len=length;
			_dec=0;
			_type=type;
		}

		public RFCTableColumn(string name, int length, int decimals, RFCTYPE Type)
		{
			_name=name.Trim().ToUpper();
			_len=length;
			_dec=decimals;
			_type=Type;
		}

		/// <summary>
		/// Used when the server reports where the field starts in the row, as
		/// RetrieveColumnsByStructure does.
		/// </summary>
		internal RFCTableColumn(string name, int length, int decimals, RFCTYPE Type, int offset)
		{
			_offset=offset;
			_name=name.Trim().ToUpper();
			_len=length;
			_dec=decimals;
			_type=Type;
		}

		internal int Offset
		{
			get
			{
				return _offset;
			}
			set
			{
				_offset=value;
			}
		}

		public int Decimals
		{
			get
			{
				return _dec;
			}
			set
			{
				_dec=value;
			}
		}

		public int Length
		{
			get
			{
				return _len;
			}
			set
			{
				_len=value;
			}
		}
	
		public string Name
		{
			get
			{
				return _name;
			}
			set
			{
				// Upper-cases before trimming, unlike the constructors, but the result is the
				// same.
				_name=value.ToUpper().Trim();
			}
		}
	
		public RFCTYPE Type
		{
			get
			{
				return _type;
			}
			set
			{
				_type=value;
			}
		}
	}
}
