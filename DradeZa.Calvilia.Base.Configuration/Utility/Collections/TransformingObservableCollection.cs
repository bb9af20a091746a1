using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.CodeDom.Compiler;
using System.Diagnostics.CodeAnalysis;
using System.Linq;

namespace DradeZa.Calvilia.Base.Utility.Collections
{
    /// <summary>
    /// A special purpose read-only adapter type that looks like an
    /// <see cref="INotifyCollectionChanged"/> collection over some other
    /// underlying collection type. It provides read access to the items
    /// in the collection after they've been transformed by the given
    /// <see cref="Func{T,TResult}"/>.
    /// </summary>
    /// <remarks>This collection exactly mimics the underlying collection's changes
    /// to order, etc. </remarks>
    [ExcludeFromCodeCoverage]
    [GeneratedCode("Utility", "1.0")]
    class TransformingObservableCollection<TSource, TTarget, TUnderlying>
        : IReadOnlyList<TTarget>, INotifyCollectionChanged
        where TUnderlying : IReadOnlyCollection<TSource>, INotifyCollectionChanged
    {
        private readonly TUnderlying _underlyingCollection;
        private readonly List<TTarget> _delegatedImplementation;
        private readonly Func<TSource, TTarget> _transform;

        /// <summary>
        /// Constructs a <see cref="TransformingObservableCollection{TSource,TTarget,TUnderlying}"/>
        /// tied to the given observable <paramref name="underlyingCollection"/>. This instance will
        /// provide an <see cref="INotifyCollectionChanged"/> collection whose items are transformed
        /// by the given <paramref name="transform"/>.
        /// </summary>
        /// <param name="underlyingCollection">The observable collection that is adapted.</param>
        /// <param name="transform">The function that transforms the items from the underlying collection.</param>
        public TransformingObservableCollection(
            TUnderlying underlyingCollection,
            Func<TSource, TTarget> transform)
        {
            Guard.ArgumentNotNull(underlyingCollection, "underlyingCollection");
            Guard.ArgumentNotNull(transform, "transform");

            _underlyingCollection = underlyingCollection;
            _transform = transform;
            _delegatedImplementation = new List<TTarget>();

            // bootstrap our collection with a transformed copy of the
            // items from the underlying collection.
            foreach (var underlyingItem in underlyingCollection)
            {
                var convertedItem = _transform(underlyingItem);
                _delegatedImplementation.Add(convertedItem);
            }

            // start watching for added/removed items from the collection.
            _underlyingCollection.CollectionChanged += UnderlyingCollectionOnCollectionChanged;
        }

        void UnderlyingCollectionOnCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            switch (e.Action)
            {
                case NotifyCollectionChangedAction.Add:
                    var newIndex = e.NewStartingIndex;
                    var addedItems = new List<TTarget>();
                    foreach (var newItem in e.NewItems.OfType<TSource>())
                    {
                        var convertedItem = _transform(newItem);
                        _delegatedImplementation.Insert(newIndex, convertedItem);
                        addedItems.Add(convertedItem);
                        newIndex++;
                    }
                    FireCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Add,
                        addedItems, e.NewStartingIndex));
                    break;
                case NotifyCollectionChangedAction.Remove:
                    var removedItems = new List<TTarget>(e.OldItems.Count);
                    for (var i = e.OldItems.Count; i > 0; i--)
                    {
                        removedItems.Add(_delegatedImplementation[e.OldStartingIndex]);
                        _delegatedImplementation.RemoveAt(e.OldStartingIndex);
                    }
                    FireCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Remove,
                        removedItems, e.OldStartingIndex));
                    break;
                case NotifyCollectionChangedAction.Replace:
                    var oldIndex = e.OldStartingIndex;
                    var oldItems = new List<TTarget>(e.OldItems.Count);
                    var newItems = new List<TTarget>(e.OldItems.Count);
                    foreach (var newItem in e.NewItems.OfType<TSource>())
                    {
                        var convertedItem = _transform(newItem);
                        newItems.Add(convertedItem);
                        oldItems.Add(_delegatedImplementation[oldIndex]);
                        _delegatedImplementation[oldIndex] = convertedItem;
                        oldIndex++;
                    }
                    FireCollectionChanged(new NotifyCollectionChangedEventArgs(
                        NotifyCollectionChangedAction.Replace, newItems, oldItems,
                        e.OldStartingIndex));
                    break;
                case NotifyCollectionChangedAction.Move:
                    var movedItems = new List<TTarget>(e.OldItems.Count);
                    oldIndex = e.OldStartingIndex;
                    for (var i = e.OldItems.Count; i > 0; i--)
                    {
                        movedItems.Add(_delegatedImplementation[oldIndex]);
                        _delegatedImplementation.RemoveAt(oldIndex);
                    }
                    var movedToIndex = e.NewStartingIndex;
                    foreach (var t in movedItems)
                    {
                        _delegatedImplementation.Insert(movedToIndex, t);
                        movedToIndex++;
                    }
                    FireCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Move,
                        movedItems, e.NewStartingIndex, e.OldStartingIndex));
                    break;
                case NotifyCollectionChangedAction.Reset:
                    _delegatedImplementation.Clear();
                    foreach (var underlyingItem in _underlyingCollection)
                    {
                        _delegatedImplementation.Add(_transform(underlyingItem));
                    }
                    FireCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
                    break;
                default:
                    throw new ArgumentOutOfRangeException("e",
                        "NotifyCollectionChangedEventArgs.Action is out of the range of allowed values.");
            }
        }

        /// <inheritdoc/>
        public event NotifyCollectionChangedEventHandler CollectionChanged;

        /// <inheritdoc/>
        public IEnumerator<TTarget> GetEnumerator()
        {
            return _delegatedImplementation.GetEnumerator();
        }
        
        /// <inheritdoc/>
        IEnumerator IEnumerable.GetEnumerator()
        {
            return _delegatedImplementation.GetEnumerator();
        }

        /// <inheritdoc/>
        public int Count
        {
            get { return _delegatedImplementation.Count; }
        }

        /// <summary>
        /// Called internally to fire the <see cref="CollectionChanged"/> event.
        /// This forwards the given event argument instance to all connected event
        /// handlers.
        /// </summary>
        protected virtual void FireCollectionChanged(NotifyCollectionChangedEventArgs e)
        {
            CollectionChanged?.Invoke(this, e);
        }

        /// <inheritdoc/>
        public TTarget this[int index]
        {
            get
            {
                return _delegatedImplementation[index];
            }
        }
    }
}
