using System;
using System.Windows;
using Microsoft.Win32;
using System.Windows.Controls;
using System.Windows.Media.Effects;
using System.Windows.Media.Animation;

using Flex.Smoothlake.FlexLib;
using FlexEx;

namespace Bridge
{
    /// <summary>
    /// Each override only forwards to the base collection, leaving one place to add hooks around
    /// changes to the radio list.
    /// </summary>
    public class RadioList : SafeObservableCollection<Radio>
    {
        #region Public Methods

        /// <summary>
        /// Refreshes an item in the collection
        /// </summary>
        /// <param name="index">Index of item to refresh</param>
        public void RefreshItem(int index)
        {
            // Removing and re-inserting the same object raises remove and add notifications so
            // bound views redraw the row, since replacing with an identical reference may not
            // refresh it.
            Radio tmp = this[index];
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
        protected override void InsertItem(int index, Radio newItem)
        {
            base.InsertItem(index, newItem);
        }

        /// <summary>
        /// Sets an item in the collection
        /// </summary>
        /// <param name="index">Index to set the item in</param>
        /// <param name="newItem">Item to be set</param>
        protected override void SetItem(int index, Radio newItem)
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
