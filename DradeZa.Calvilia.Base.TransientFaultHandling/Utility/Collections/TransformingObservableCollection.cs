using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Diagnostics.CodeAnalysis;
using System.Linq;

namespace DradeZa.Calvilia.Base.Utility.Collections
{
    [ExcludeFromCodeCoverage]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("Utility", "1.0")]
    internal class TransformingObservableCollection<TSource,TTarget, TUnderlying> : IReadOnlyList<TTarget>, INotifyCollectionChanged where TUnderlying : IReadOnlyCollection<TSource>, INotifyCollectionChanged
    {
        private readonly TUnderlying _underlyingCollection;
        private readonly List<TTarget> _delegatedImplementation;
        private readonly Func<TSource, TTarget> _transform;

        public TransformingObservableCollection(TUnderlying underlyingCollection, Func<TSource, TTarget> transform)
        {
            Guard.ArgumentNotNull(underlyingCollection, nameof(underlyingCollection));
            Guard.ArgumentNotNull(transform, nameof(transform));

            _underlyingCollection = underlyingCollection;
            _transform = transform;
            _delegatedImplementation = new List<TTarget>();

            foreach (var underLyingItem in underlyingCollection)
            {
                var transformedItem = _transform(underLyingItem);
                _delegatedImplementation.Add(transformedItem);
            }
            
            _underlyingCollection.CollectionChanged += UnderlyingCollectionOnCollectionChanged;
        }

        private void UnderlyingCollectionOnCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            switch (e.Action)
            {
                case NotifyCollectionChangedAction.Add:
                {
                    var index = e.NewStartingIndex;
                    var transformedItems = new List<TTarget>();
                    foreach (var addedItem in e.NewItems.OfType<TSource>())
                    {
                        var transformedItem = _transform(addedItem);
                        _delegatedImplementation.Insert(index, transformedItem);
                        transformedItems.Add(transformedItem);
                        index++;
                    }

                    FireCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Add, transformedItems, e.NewStartingIndex));
                    break;
                }
                case NotifyCollectionChangedAction.Remove:
                {
                    var removedItems = new List<TTarget>(e.OldItems.Count);
                    for (int i = 0; i < e.OldItems.Count; i++)
                    {
                        removedItems.Add(_delegatedImplementation[e.OldStartingIndex]);
                        _delegatedImplementation.RemoveAt(e.OldStartingIndex);
                    }

                    FireCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Remove, removedItems, e.OldStartingIndex));
                    break;
                }
                case NotifyCollectionChangedAction.Replace:
                {
                    var index = e.OldStartingIndex;
                    var oldTransformedItems = new List<TTarget>(e.OldItems.Count);
                    var newTransformedItems = new List<TTarget>(e.OldItems.Count);

                    foreach (var replacedItem in e.NewItems.OfType<TSource>())
                    {
                        var newTransformedItem = _transform(replacedItem);
                        newTransformedItems.Add(newTransformedItem);
                        oldTransformedItems.Add(_delegatedImplementation[index]);
                        _delegatedImplementation[index] = newTransformedItem;
                        index++;
                    }

                    FireCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Replace, newTransformedItems, oldTransformedItems, e.OldStartingIndex));
                    break;
                }
                case NotifyCollectionChangedAction.Move:
                {
                    var movedItems = new List<TTarget>(e.OldItems.Count);
                    var oldIndex = e.OldStartingIndex;
                    for (int i = e.OldItems.Count; i != 0; --i)
                    {
                        movedItems.Add(_delegatedImplementation[oldIndex]);
                        _delegatedImplementation.RemoveAt(oldIndex);
                    }

                    var newIndex = e.NewStartingIndex;
                    foreach (var movedItem in movedItems)
                    {
                        _delegatedImplementation.Insert(newIndex, movedItem);
                        newIndex++;
                    }

                    FireCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Move, movedItems, e.NewStartingIndex, e.OldStartingIndex));
                    break;
                }
                case NotifyCollectionChangedAction.Reset:
                {
                    _delegatedImplementation.Clear();
                    foreach (var underlyingItem in _underlyingCollection)
                    {
                        _delegatedImplementation.Add(_transform(underlyingItem));
                    }

                    FireCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
                    break;
                }
                default:
                    throw new ArgumentOutOfRangeException(nameof(e), "NotifyCollectionChangedEventArgs.Action is out of the range of allowed values.");
            }
        }

        public event NotifyCollectionChangedEventHandler CollectionChanged;
        public IEnumerator<TTarget> GetEnumerator()
        {
            return _delegatedImplementation.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return ((IEnumerable)_delegatedImplementation).GetEnumerator();
        }

        public int Count => _delegatedImplementation.Count;

        protected virtual void FireCollectionChanged(NotifyCollectionChangedEventArgs e)
        {
            CollectionChanged?.Invoke(this, e);
        }

        public TTarget this[int index] => _delegatedImplementation[index];

    }
}
