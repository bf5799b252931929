using System;
using System.Collections.ObjectModel;
using System.Windows.Threading;

namespace FlexEx
{
    /// <summary>
    /// An ObservableCollection whose changes run on the thread that created it, so that bound views
    /// see them there although FlexLib raises its events on its own threads.
    /// </summary>
    public class SafeObservableCollection<T> : ObservableCollection<T>
    {
        private readonly Dispatcher dispatcher = Dispatcher.CurrentDispatcher;

        private void run(Action change)
        {
            if (dispatcher.CheckAccess())
                change();
            else
                dispatcher.Invoke(change);
        }

        protected override void InsertItem(int index, T item)
        {
            run(() => base.InsertItem(index, item));
        }

        protected override void SetItem(int index, T item)
        {
            run(() => base.SetItem(index, item));
        }

        protected override void RemoveItem(int index)
        {
            run(() => base.RemoveItem(index));
        }

        protected override void ClearItems()
        {
            run(() => base.ClearItems());
        }
    }
}
