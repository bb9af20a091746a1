using System;
using System.CodeDom.Compiler;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Diagnostics.CodeAnalysis;
using System.Linq;

namespace DradeZa.Calvilia.Base.Utility.Collections
{
    /// <summary>
    /// An INotifyCollectionChanged collection that wraps an existing INotifyCollectionChanged collection access
    /// to its members. Allows for more customized binding access to a collections properties. 
    /// </summary>
    [ExcludeFromCodeCoverage]
    [GeneratedCode("Utility", "1.0")]
    internal class TransformingObservableCollection<TSource, TTarget, TUnderlying> 
        : IReadOnlyList<TTarget>, INotifyCollectionChanged
        where TUnderlying : IReadOnlyCollection<TSource>, INotifyCollectionChanged
    {
        #region fields

        private readonly TUnderlying _underlyingCollection;
        private readonly List<TTarget> _delegatedImplementation;
        private readonly Func<TSource, TTarget> _transform;

        #endregion

        #region construction

        public TransformingObservableCollection(TUnderlying underlyingCollection, Func<TSource, TTarget> transform)
        {
            Guard.ArgumentNotNull(underlyingCollection, nameof(underlyingCollection));
            Guard.ArgumentNotNull(transform, nameof(transform));

            _underlyingCollection = underlyingCollection;
            _transform = transform;

            _delegatedImplementation = new List<TTarget>();

            // Initialize with the existing collection.
            foreach (var oneUnderlyingElement in underlyingCollection)
            {
                var target = _transform(oneUnderlyingElement);
                _delegatedImplementation.Add(target);
            }

            _underlyingCollection.CollectionChanged += UnderlyingCollectionOnCollectionChanged;
        }

        #endregion

        #region event handlers

        private void UnderlyingCollectionOnCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            switch (e.Action)
            {
                // For the Add action the e.NewStartingIndex always points at the existing item in the collection at the given position, and the new
                // item is inserted before this existing item).
                case NotifyCollectionChangedAction.Add:
                    {
                        var index = e.NewStartingIndex;
                        var addedItems = new List<TTarget>();

                        foreach (var oneItemAdded in e.NewItems.OfType<TSource>())
                        {
                            var target = _transform(oneItemAdded);
                            _delegatedImplementation.Insert(index, target);
                            addedItems.Add(target);
                            ++index;
                        }

                        FireCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Add, addedItems, e.NewStartingIndex));
                    }
                    break;

                // For the Remove action the e.OldStartingIndex points at the first item to remove which was in the collection before the call to remove.
                // Note the NotifyCollectionChangedEventArgs may have more than one item specified in the OldItems as you are allowed to remove more than
                // one item at a time with some collections. 
                case NotifyCollectionChangedAction.Remove:
                    {
                        var removedItems = new List<TTarget>(e.OldItems.Count);

                        for (var i = e.OldItems.Count; i > 0; --i)
                        {
                            removedItems.Add(_delegatedImplementation[e.OldStartingIndex]);
                            _delegatedImplementation.RemoveAt(e.OldStartingIndex);
                        }

                        FireCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Remove, removedItems, e.OldStartingIndex));
                    }
                    break;

                // For the Replace action the e.OldStartingIndex points at the first item that will be replaced and the e.NewStartingIndex
                // is not used as number of items will always the same and they will be overwritten forward from the old index starting point. 
                case NotifyCollectionChangedAction.Replace:
                    {
                        var index = e.OldStartingIndex;
                        var oldTargets = new List<TTarget>(e.OldItems.Count);
                        var newTargets = new List<TTarget>(e.OldItems.Count);

                        foreach (var oneItemReplaced in e.NewItems.OfType<TSource>())
                        {
                            var newTarget = _transform(oneItemReplaced);
                            newTargets.Add(newTarget);
                            oldTargets.Add(_delegatedImplementation[index]);
                            _delegatedImplementation[index] = newTarget;
                            ++index;
                        }

                        FireCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Replace, newTargets, oldTargets, e.OldStartingIndex));
                    }
                    break;

                // For the Move action the items have been moved within the underlying collection and the e.NewStartingIndex and
                // e.OldStartingIndex point at the new and old locations. The moved items are removed from their old position
                // and then inserted at the new one, keeping their original order.
                case NotifyCollectionChangedAction.Move:
                    {
                        // All moved items are collected and removed first, then inserted at the new position.
                        var movedItems = new List<TTarget>(e.OldItems.Count);
                        var oldIndex = e.OldStartingIndex;

                        for (var i = e.OldItems.Count; i != 0; --i)
                        {
                            movedItems.Add(_delegatedImplementation[oldIndex]);
                            _delegatedImplementation.RemoveAt(oldIndex);
                        }

                        var newIndex = e.NewStartingIndex;
                        foreach (var movedItem in movedItems)
                        {
                            _delegatedImplementation.Insert(newIndex, movedItem);
                            ++newIndex;
                        }

                        FireCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Move,
                                                                                   movedItems,
                                                                                   e.NewStartingIndex,
                                                                                   e.OldStartingIndex));
                    }
                    break;

                // For the Reset action the collection is rebuilt from the underlying collection.
                case NotifyCollectionChangedAction.Reset:
                    {
                        _delegatedImplementation.Clear();

                        foreach (var oneUnderlyingElement in _underlyingCollection)
                        {
                            _delegatedImplementation.Add(_transform(oneUnderlyingElement));
                        }

                        FireCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
                    }
                    break;

                default:
                    throw new ArgumentOutOfRangeException("e", "NotifyCollectionChangedEventArgs.Action is out of the range of allowed values.");
            }
        }

        #endregion

        #region INotifyCollectionChanged Members

        ///<summary>
        /// Event raised if the collection changes.
        /// </summary>
        public event NotifyCollectionChangedEventHandler CollectionChanged;

        #endregion

        #region IEnumerable<TDerived> Members

        public IEnumerator<TTarget> GetEnumerator()
        {
            return _delegatedImplementation.GetEnumerator();
        }

        #endregion

        #region IEnumerable Members

        IEnumerator IEnumerable.GetEnumerator()
        {
            return ((IEnumerable)_delegatedImplementation).GetEnumerator();
        }

        #endregion

        #region ICollection<TDerived> Members

        public int Count
        {
            get
            {
                return _delegatedImplementation.Count;
            }
        }

        #endregion

        #region Event Publishers

        // NOTE: This is provided as for derived types there may be good reasons to be able to raise this event without
        // having to resort to private members, these should remain PROTECTED.
        protected virtual void FireCollectionChanged(NotifyCollectionChangedEventArgs e)
        {
            CollectionChanged?.Invoke(this, e);
        }

        #endregion

        #region IReadOnlyList<TTarget> implementation

        public TTarget this[int index] => _delegatedImplementation[index];

        #endregion
    }
}
