using System;
using System.Windows;
using System.Linq;
using FlexEx;
using Flex.Smoothlake.FlexLib;
namespace Bridge
{
    /// <summary>
    /// Forwarding overrides only; they give one place to hook changes to the panadapter list.
    /// </summary>
    public class PanadapterList : SafeObservableCollection<Panadapter>
    {
        #region Public Methods

        /// <summary>
        /// Refreshes an item in the collection
        /// </summary>
        /// <param name="index">Index of item to refresh</param>
        public void RefreshItem(int index)
        {
            // The item is taken before removal so the same instance returns to the same index and
            // bound views redraw it.
            Panadapter tmp = this[index];
            RemoveItem(index);
            InsertItem(index, tmp);
        }

        #endregion

        #region Override Methods

        /// <summary>
        /// Inserts an item into the collection
        /// </summary>
        /// <param name="index">Index to insert the item in</param>
        /// <param name="newItem">Item to be inserted</param>
        protected override void InsertItem(int index, Panadapter newItem)
        {
            base.InsertItem(index, newItem);
        }

        /// <summary>
        /// Sets an item in the collection
        /// </summary>
        /// <param name="index">Index to set the item in</param>
        /// <param name="newItem">Item to be set</param>
        protected override void SetItem(int index, Panadapter newItem)
        {
            base.SetItem(index, newItem);
        }

        /// <summary>
        /// Removes an item at the specified index
        /// </summary>
        /// <param name="index">Index to remove the item from</param>
        protected override void RemoveItem(int index)
        {
            base.RemoveItem(index);
        }

        /// <summary>
        /// Clears all items from the list
        /// </summary>
        protected override void ClearItems()
        {
            base.ClearItems();
        }

        #endregion

    }
}
