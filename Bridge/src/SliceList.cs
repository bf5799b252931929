using System;
using System.ComponentModel;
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
    /// Declares INotifyPropertyChanged itself; the override methods just forward to the base
    /// collection.
    /// </summary>
    public class SliceList : SafeObservableCollection<Slice>, INotifyPropertyChanged
    {
        #region Public Methods

        /// <summary>
        /// Refreshes an item in the collection
        /// </summary>
        /// <param name="index">Index of item to refresh</param>
        public void RefreshItem(int index)
        {
            // Remove then insert of the same slice makes bound views rebuild that row; an index
            // out of range throws before anything is removed.
            Slice tmp = this[index];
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
        protected override void InsertItem(int index, Slice newItem)
        {
            base.InsertItem(index, newItem);
        }

        /// <summary>
        /// Sets an item in the collection
        /// </summary>
        /// <param name="index">Index to set the item in</param>
        /// <param name="newItem">Item to be set</param>
        protected override void SetItem(int index, Slice newItem)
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
