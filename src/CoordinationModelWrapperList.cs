/*
 * Keeps an ordered list of model wrappers and announces each change through CollectionChanged, so
 * a bound WPF item control refreshes. Each mutating member edits the inner List first and raises
 * the event afterwards. Adds report the new item, while Clear, Remove and RemoveAt report a Reset.
 * The internal typed Add and Remove route through the explicit IList members, so they raise the
 * same events. GetModel finds an entry by file path.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;

namespace ZenteVel.RevitPlugin
{
    public class CoordinationModelWrapperList : IList, INotifyCollectionChanged
    {
        /// <summary>
        /// The IList members reach this list through the non-generic interface. Passing a
        /// non-wrapper object to Add, Insert or the indexer is therefore rejected by List&lt;T&gt;
        /// with an ArgumentException, before any event is raised.
        /// </summary>
        private List<CoordinationModelWrapper> m_CoordinationModels;

        public event NotifyCollectionChangedEventHandler CollectionChanged;

        public CoordinationModelWrapperList()
        {
            m_CoordinationModels = new List<CoordinationModelWrapper>();
        }

#region IList

        object IList.this[int index]
        {
            get
            {
                return ((IList)m_CoordinationModels)[index];
            }
            set
            {
                // The old value is captured first so the Replace event can report both items at
                // that index.
                object oldValue = ((IList)m_CoordinationModels)[index];
                ((IList)m_CoordinationModels)[index] = value;
                NotifyCollectionChangedEventArgs e = new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Replace, value, oldValue, index);
                OnCollectionChanged(e);
            }
        }

        bool IList.IsReadOnly
        {
            get
            {
                return ((IList)m_CoordinationModels).IsReadOnly;
            }
        }

        bool IList.IsFixedSize
        {
            get
            {
                return ((IList)m_CoordinationModels).IsFixedSize;
            }
        }

        int IList.Add(object value)
        {
            int result = ((IList)m_CoordinationModels).Add(value);
            // The Add event here carries no index; Insert below supplies one.
            NotifyCollectionChangedEventArgs e = new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Add, value);
            OnCollectionChanged(e);
            return result;
        }

        public void Clear()
        {
            m_CoordinationModels.Clear();
            NotifyCollectionChangedEventArgs e = new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset);
            OnCollectionChanged(e);
        }

        public Boolean Contains(object value)
        {
            return ((IList)m_CoordinationModels).Contains(value);
        }

        int IList.IndexOf(object value)
        {
            return ((IList)m_CoordinationModels).IndexOf(value);
        }

        void IList.Insert(int index, object value)
        {
            ((IList)m_CoordinationModels).Insert(index, value);
            NotifyCollectionChangedEventArgs e = new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Add, value, index);
            OnCollectionChanged(e);
        }

        void IList.Remove(object value)
        {
            ((IList)m_CoordinationModels).Remove(value);
            // Reports Reset instead of a Remove with an index, so listeners reload everything. It
            // is raised even when value was not in the list.
            NotifyCollectionChangedEventArgs e = new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset);
            OnCollectionChanged(e);
        }

        public void RemoveAt(int index)
        {
            // An out-of-range index throws before the event is raised, so listeners see no change.
            m_CoordinationModels.RemoveAt(index);
            NotifyCollectionChangedEventArgs e = new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset);
            OnCollectionChanged(e);
        }
#endregion

#region ICollection

        public int Count
        {
            get
            {
                return m_CoordinationModels.Count;
            }
        }

        object ICollection.SyncRoot
        {
            get
            {
                return ((ICollection)m_CoordinationModels).SyncRoot;
            }
        }

        bool ICollection.IsSynchronized
        {
            get
            {
                return ((ICollection)m_CoordinationModels).IsSynchronized;
            }
        }

        void ICollection.CopyTo(Array array, int index)
        {
            ((ICollection)m_CoordinationModels).CopyTo(array, index);
        }
#endregion

#region IEnumerable

        IEnumerator IEnumerable.GetEnumerator()
        {
            return ((IEnumerable)m_CoordinationModels).GetEnumerator();
        }
#endregion

        /// <summary>
        /// Casting to IList selects the explicit member, which is the one that raises
        /// CollectionChanged.
        /// </summary>
        internal void Add(CoordinationModelWrapper coordinationModelWrapper)
        {
            ((IList)this).Add(coordinationModelWrapper);
        }

        internal void Remove(CoordinationModelWrapper coordinationModelWrapper)
        {
            ((IList)this).Remove(coordinationModelWrapper);
        }

        internal CoordinationModelWrapper GetModel(String filePath)
        {
            // A linear scan using ordinal, case-sensitive string equality, so "C:\A.prf" and
            // "c:\a.prf" count as different files. Returns the first match, or null when none
            // matches.
            foreach (CoordinationModelWrapper coordinationModelWrapper in m_CoordinationModels)
            {
                if (coordinationModelWrapper.FilePath == filePath)
                {
                    return coordinationModelWrapper;
                }
            }
            return null;
        }

        private void OnCollectionChanged(NotifyCollectionChangedEventArgs e)
        {
            // Listeners run synchronously on the calling thread; with none attached, nothing
            // happens.
            if (CollectionChanged != null)
            {
                CollectionChanged(this, e);
            }
        }
    }
}
