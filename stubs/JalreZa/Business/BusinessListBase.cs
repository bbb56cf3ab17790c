// Stands in for the JalreZa framework: the base of lists of business objects.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Runtime.Serialization;
using JalreZa.Data;

namespace JalreZa.Business
{
    /// <summary>
    /// A list that its children report their changes to.
    /// </summary>
    public interface IParent
    {
        void OnChildChanged(object child, string propertyName);
    }

    public class ChildChangedEventArgs : EventArgs
    {
        public ChildChangedEventArgs(object childObject, string propertyName)
        {
            ChildObject = childObject;
            PropertyName = propertyName;
        }

        public object ChildObject { get; }

        public string PropertyName { get; }
    }

    /// <summary>
    /// The type of the items of a business list.
    /// </summary>
    internal interface IBusinessList
    {
        Type ItemType { get; }
    }

    /// <summary>
    /// An observable list of business objects; it serializes with its items.
    /// </summary>
    [Serializable]
    public abstract class BusinessListBase<TList, TItem> : Collection<TItem>, INotifyCollectionChanged, INotifyPropertyChanged, IParent, IBusinessList, ISerializable, IDataPortalFetchable
        where TList : BusinessListBase<TList, TItem>
        where TItem : BusinessBase<TItem>
    {
        [NonSerialized]
        private int _batchDepth;
        [NonSerialized]
        private bool _batchChanged;

        protected BusinessListBase()
        {
        }

        protected BusinessListBase(SerializationInfo info, StreamingContext context)
        {
            foreach (TItem item in (TItem[])info.GetValue("Items", typeof(TItem[])))
            {
                Items.Add(item);
                item.Parent = this;
            }
        }

        public event NotifyCollectionChangedEventHandler CollectionChanged;

        public event PropertyChangedEventHandler PropertyChanged;

        public event EventHandler<ChildChangedEventArgs> ChildChanged;

        /// <summary>
        /// Children removed from the list while CompletelyRemoveChild is false.
        /// </summary>
        protected List<TItem> DeletedList { get; } = new List<TItem>();

        /// <summary>
        /// Whether a removed child is dropped outright rather than kept in DeletedList.
        /// </summary>
        protected virtual bool CompletelyRemoveChild => false;

        Type IBusinessList.ItemType => typeof(TItem);

        public void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            info.AddValue("Items", this.ToArray());
        }

        protected override void InsertItem(int index, TItem item)
        {
            item.Parent = this;
            base.InsertItem(index, item);
            RaiseCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Add, item, index));
        }

        protected override void RemoveItem(int index)
        {
            TItem item = this[index];
            base.RemoveItem(index);
            item.Parent = null;
            if (!CompletelyRemoveChild)
                DeletedList.Add(item);
            RaiseCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Remove, item, index));
        }

        /// <summary>
        /// The changes made while the returned object lives raise one Reset notice when it is disposed.
        /// </summary>
        protected IDisposable CollectionChangedBatch()
        {
            _batchDepth++;
            return new BatchScope(this);
        }

        /// <summary>
        /// Adds a child made by the factory from each row, in one batch.
        /// </summary>
        protected void Fetch(DataMap[] rows, Func<DataMap, TItem> factory)
        {
            using (CollectionChangedBatch())
            {
                foreach (DataMap row in rows)
                    Add(factory(row));
            }
        }

        protected virtual void DataPortalFetch(object criteria)
        {
        }

        protected virtual void OnCollectionChanged(NotifyCollectionChangedEventArgs e)
        {
            CollectionChanged?.Invoke(this, e);
        }

        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        protected virtual void OnChildChanged(ChildChangedEventArgs e)
        {
            ChildChanged?.Invoke(this, e);
        }

        void IParent.OnChildChanged(object child, string propertyName)
        {
            OnChildChanged(new ChildChangedEventArgs(child, propertyName));
        }

        void IDataPortalFetchable.Fetch(object criteria)
        {
            DataPortalFetch(criteria);
        }

        private void RaiseCollectionChanged(NotifyCollectionChangedEventArgs e)
        {
            if (_batchDepth > 0)
                _batchChanged = true;
            else
                OnCollectionChanged(e);
        }

        private sealed class BatchScope : IDisposable
        {
            private BusinessListBase<TList, TItem> _owner;

            public BatchScope(BusinessListBase<TList, TItem> owner)
            {
                _owner = owner;
            }

            public void Dispose()
            {
                BusinessListBase<TList, TItem> owner = _owner;
                _owner = null;
                if (owner != null && --owner._batchDepth == 0 && owner._batchChanged)
                {
                    owner._batchChanged = false;
                    owner.OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
                }
            }
        }
    }
}
