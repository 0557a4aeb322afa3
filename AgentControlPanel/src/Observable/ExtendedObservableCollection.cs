/*
 * An ObservableCollection that can add or remove many items while holding back its PropertyChanged
 * events, then raises the Count and indexer changes once at the end. Only property-change
 * notifications are muted; each Add or RemoveAt still raises its own CollectionChanged event.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;

namespace Agent.ControlPanel.Observable
{
    public class ExtendedObservableCollection<T> : ObservableCollection<T>
    {
        bool _suppressNotification = false;

        protected override void OnPropertyChanged(PropertyChangedEventArgs e)
        {
            if (!_suppressNotification)
                base.OnPropertyChanged(e);
        }

        public void AddRange(IEnumerable<T> list)
        {
            if (list == null)
                throw new ArgumentNullException("list");

            _suppressNotification = true;

            foreach (T item in list)
            {
                Add(item);
            }

            _suppressNotification = false;
            OnPropertyChanged(new PropertyChangedEventArgs("Count"));
            OnPropertyChanged(new PropertyChangedEventArgs("Item[]"));
        }

        public void RemoveAll()
        {
            _suppressNotification = true;

            // Removing from the end keeps the indices of the remaining items unchanged.
            for (int i = Count - 1; i >= 0; i--) 
                RemoveAt(i);  
            
            _suppressNotification = false;
            OnPropertyChanged(new PropertyChangedEventArgs("Count"));
            OnPropertyChanged(new PropertyChangedEventArgs("Item[]"));
        }

        public void RemoveSeveral(int from, int to)
        {
            _suppressNotification = true;

            // Removes indices from `to` down to `from` inclusive; for example, from 2 and to 4
            // removes items 4, 3 and 2. With from above to, nothing is removed but the
            // notifications still fire.
            for (int i = to; i >= from; i--)
                RemoveAt(i);

            _suppressNotification = false;
            OnPropertyChanged(new PropertyChangedEventArgs("Count"));
            OnPropertyChanged(new PropertyChangedEventArgs("Item[]"));
        }

    }
}
