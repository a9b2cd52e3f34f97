/*
 * Extends ObservableCollection so that a property change on any contained item is raised again
 * through one ItemPropertyChanged event. Items are hooked as Add and Replace notifications pass
 * through OnCollectionChanged. They are unhooked on Remove, on Replace and before Clear, so the
 * subscriptions follow the collection's contents.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;

namespace LormeNix.Common.Utilities
{
    public class ItemsChangeObservableCollection<T> : ObservableCollection<T> where T : INotifyPropertyChanged
    {
        #region Events

        public event PropertyChangedEventHandler ItemPropertyChanged;

        #endregion

        #region Methods

        /// <summary>
        /// Adds one item at a time, so subscribers get one Add notification per item rather than a
        /// single batch.
        /// </summary>
        public void AddRange(IEnumerable<T> items)
        {
            foreach (var item in items)
            {
                Add(item);
            }
        }

        private void OnItemPropertyChanged(T sender, PropertyChangedEventArgs e)
        {
            ItemPropertyChanged?.Invoke(sender, e);
        }

        protected override void OnCollectionChanged(NotifyCollectionChangedEventArgs e)
        {
            if (e.Action == NotifyCollectionChangedAction.Add)
            {
                RegisterPropertyChanged(e.NewItems);
            }
            else if (e.Action == NotifyCollectionChangedAction.Remove)
            {
                UnRegisterPropertyChanged(e.OldItems);
            }
            else if (e.Action == NotifyCollectionChangedAction.Replace)
            {
                UnRegisterPropertyChanged(e.OldItems);
                RegisterPropertyChanged(e.NewItems);
            }
            // Handlers are attached before the base raises CollectionChanged, so listeners already
            // receive property changes from the items they are told about.
            base.OnCollectionChanged(e);
        }

        protected override void ClearItems()
        {
            // Clearing raises a Reset notification that carries no old items, so handlers must be
            // detached here while the items are still present.
            UnRegisterPropertyChanged(this);
            base.ClearItems();
        }

        private void RegisterPropertyChanged(IList items)
        {
            foreach (var item in items)
            {
                var notifyPropertyChanged = item as INotifyPropertyChanged;
                if (notifyPropertyChanged != null)
                {
                    // An item that is present twice is subscribed twice and raises each change
                    // twice; each removal detaches one of those subscriptions.
                    notifyPropertyChanged.PropertyChanged += item_PropertyChanged;
                }
            }
        }

        private void UnRegisterPropertyChanged(IList items)
        {
            foreach (var item in items)
            {
                var notifyPropertyChanged = item as INotifyPropertyChanged;
                if (notifyPropertyChanged != null)
                {
                    notifyPropertyChanged.PropertyChanged -= item_PropertyChanged;
                }
            }
        }

        private void item_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            OnItemPropertyChanged((T)sender, e);
        }
        #endregion
    }
}
