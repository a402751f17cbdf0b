/*
 * An observable collection that can add or replace many items while raising one Reset notification
 * instead of one per item. Items are written through the inner list while a flag is set, and the
 * flag is cleared before the Reset is raised so that the Reset itself gets through.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;

namespace Privelor.Helpers
{
    public class ObservableRangeCollection<T> : ObservableCollection<T>
    {
        private bool _suppressNotification;

        public void AddRange(IEnumerable<T> items)
        {
            // The null check runs before the flag is set, so a rejected call leaves notifications
            // switched on.
            if (items == null) throw new ArgumentNullException(nameof(items));
            _suppressNotification = true;
            foreach (var item in items)
                Items.Add(item);
            _suppressNotification = false;
            OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
        }


        public void ReplaceRange(IEnumerable<T> items)
        {
            if (items == null) throw new ArgumentNullException(nameof(items));
            _suppressNotification = true;
            Items.Clear();
            foreach (var it in items) Items.Add(it);
            _suppressNotification = false;
            OnCollectionChanged(new NotifyCollectionChangedEventArgs(
                                    NotifyCollectionChangedAction.Reset));
        }


        protected override void OnCollectionChanged(NotifyCollectionChangedEventArgs e)
        {
            // Every notification is dropped while the flag is set.
            if (!_suppressNotification)
                base.OnCollectionChanged(e);
        }
    }
}
