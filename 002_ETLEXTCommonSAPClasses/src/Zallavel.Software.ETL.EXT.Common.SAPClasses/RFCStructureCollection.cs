/*
 * Keeps a list of RFCStructure rows that all share one column collection. Rows come from Add(),
 * which creates a blank row, from Add(row), or from AddRFCStructure, which decodes a raw buffer.
 * Each added row's cancel-edit and element-changed events are subscribed. Value changes are passed
 * on with the row's current index, and removals raise RowDeleted. LastRowAddedIndex lets a cancel
 * edit on the most recently added row drop that row, as long as it is still the last one. For
 * ITypedList, it reports the name "RFCTable" and null item properties.
 */
using System;
using System.Collections;
using System.ComponentModel;

namespace Zallavel.Software.ETL.EXT.Common.SAPClasses
{
	public class RFCStructureCollection : CollectionBase, ITypedList
	{
		#region Constructors

		public RFCStructureCollection()
		{
			LastRowAddedIndex= 0;
      _columns = new RFCTableColumnCollection();
		}

    public RFCStructureCollection(RFCTableColumnCollection Columns)
    {
			LastRowAddedIndex= 0;
      _columns = Columns;
    }
		#endregion

		#region Methods

		#region Public

    public virtual RFCStructure Add()
    {
      RFCStructure NewRow = new RFCStructure(_columns);
      Add(NewRow);
      return NewRow;
    }

    public virtual void Add(RFCStructure NewRow)
		{
			// Rejects a row built on a different column collection, so every row keeps the same
			// layout.
			if (NewRow.Columns != _columns)
			{
        throw new Exception("Can't add this structure because the columns have to be the same");
			}
			int i = List.Add(NewRow);
			// NewRowAdded fires before the row's events are hooked up and before LastRowAddedIndex
			// is updated.
			if (NewRowAdded != null) NewRowAdded(this, NewRow, i);

      NewRow.ItemCancelEdit += new RFCStructure.OnItemCancelEdit(NewRow_ItemCancelEdit);
      NewRow.StructureElementChanged += new RFCStructure.OnStructureElementChanged(NewRow_StructureElementChanged);
			LastRowAddedIndex= i;
		}

    /// <summary>
    /// Add rows 0 to 2, and CancelEdit on row 2 removes it, while CancelEdit on row 1 does nothing.
    /// After the removal, LastRowAddedIndex stays 2 while Count is 2, so no later cancel removes
    /// anything until another row is added.
    /// </summary>
    private void NewRow_ItemCancelEdit(RFCStructure Sender)
    {
      if (LastRowAddedIndex == Count-1)
      {
        if (List.IndexOf(Sender) == LastRowAddedIndex)
          List.RemoveAt(LastRowAddedIndex);
      }

    }

    private void NewRow_StructureElementChanged(RFCStructure Sender, int ElementIndex, object OldValue, object NewValue)
    {
      // The row index is looked up at the moment of the change. Removal does not detach this
      // handler, so a removed row's changes arrive with index -1.
      if (StructureElementChanged != null) StructureElementChanged(this, Sender, List.IndexOf(Sender), ElementIndex, OldValue, NewValue);
    }

    /// <summary>
    /// Runs after RemoveAt, Remove or the cancel-edit removal, passing the former index. Clear goes
    /// through separate CollectionBase hooks and does not raise RowDeleted.
    /// </summary>
    protected override void OnRemoveComplete(int index, object value)
		{
			if (RowDeleted != null) RowDeleted(this, index);
			base.OnRemoveComplete (index, value);
		}
		#endregion

		#region Internal
		internal delegate void OnNewRowAdded(RFCStructureCollection Sender, RFCStructure NewRow, int NewIndex);
		internal event OnNewRowAdded NewRowAdded;

		internal delegate void OnRowDeleted(RFCStructureCollection Sender, int Index);
		internal event OnRowDeleted RowDeleted;

    internal delegate void OnStructureElementChanged(RFCStructureCollection Sender, RFCStructure Struc, int RowIndex, int ElementIndex, object OldValue, object NewValue);
    internal event OnStructureElementChanged StructureElementChanged;

    internal virtual void AddRFCStructure(byte[] buffer)
    {
      if (_columns.Count == 0)
        throw new Exception("No columns defined");
      // The row is decoded at once, so a malformed buffer throws here and nothing is added.
      Add( new RFCStructure(_columns, buffer));
    }
		#endregion
		#endregion

		#region Properties
    public virtual RFCStructure this[int Index] // Get Row
    {
      get
      {
        return (RFCStructure)List[Index];
      }
    }

    /// <summary>
    /// The column name goes through the row's uppercase lookup.
    /// </summary>
    public virtual object this[int RowIndex, string ColName] //Get Value
    {
      get
      {
        RFCStructure Struc =(RFCStructure)List[RowIndex];
        return Struc[ColName];
      }
    }

    public virtual object this[int RowIndex, int ColIndex] //Get Value
    {
      get
      {
        RFCStructure Struc =(RFCStructure)List[RowIndex];
        return Struc[ColIndex];
      }
    }

		#endregion

    #region Implementation ITypedList
    PropertyDescriptorCollection ITypedList.GetItemProperties(PropertyDescriptor[] listAccessors)
    {
      return null;
    }

    #endregion

    #region Fields

    RFCTableColumnCollection _columns;
    private int LastRowAddedIndex;

    string ITypedList.GetListName(PropertyDescriptor[] listAccessors)
    {
      // Return the name that you want to display.
      return "RFCTable";
    }
    #endregion

  }
}
