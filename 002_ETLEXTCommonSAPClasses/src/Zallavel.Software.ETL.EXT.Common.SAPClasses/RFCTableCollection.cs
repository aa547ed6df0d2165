/*
 * Keeps a list of RFCTable objects that can be reached by position or by name. A lookup name is
 * uppercased and trimmed, then compared exactly with the stored Name, so stored names must already
 * be in that form to match. Duplicates are allowed, and name lookups act on the first match.
 */
using System;
using System.Collections;

namespace Zallavel.Software.ETL.EXT.Common.SAPClasses
{
	public class RFCTableCollection : CollectionBase
	{
		#region Constructors
		public RFCTableCollection()
		{
		}
		#endregion
		#region Methods

		#region Public
    
    public virtual void Add(RFCTable NewTable)
    {
      List.Add(NewTable);
    }


    public virtual RFCTable Add(string Name)
    {
      RFCTable NewTable = new RFCTable(Name);
      List.Add(NewTable);
      return NewTable;
    }


		#endregion
		#endregion

		#region Properties

    /// <summary>
    /// The getter returns the first matching table. The setter replaces it in place at the same
    /// position. Both throw when no name matches.
    /// </summary>
    public virtual RFCTable this[string Name] //Get Value
    {
      get
      {
        Name = Name.ToUpper().Trim();
        for (int i = 0; i < Count; i++)
        {
          if (this[i].Name == Name )
          {return this[i];}
				}
        throw new Exception("Element '" + Name + "' not found!!");
			}
      set
      {
        Name = Name.ToUpper().Trim();
        for (int i = 0; i < Count; i++)
        {
          if (this[i].Name == Name )
          {
            this[i] = value;
            return;
          }
        }
        throw new Exception("Element '" + Name + "' not found!!");
      }
    }

    public virtual RFCTable this[int Index] // Get Structure
    {
      get
      {
        return (RFCTable)List[Index];
      }
      set
      {
        List[Index] = value;
      }
    }

		#endregion

    /// <summary>
    /// Uses the same uppercase-and-trim comparison as the name indexer, but returns false instead
    /// of throwing.
    /// </summary>
    public virtual bool Contains(string Name) // Has table name?
    {
      Name = Name.ToUpper().Trim();
      for (int i = 0; i < Count; i++)
      {
        if (this[i].Name == Name)
          return true;
      }
      return false;
    }
  }
}
