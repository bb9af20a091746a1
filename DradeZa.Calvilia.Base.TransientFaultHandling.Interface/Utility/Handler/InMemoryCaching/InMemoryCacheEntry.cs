using System;
using System.CodeDom.Compiler;
using System.Diagnostics.CodeAnalysis;

namespace DradeZa.Calvilia.Base.Utility.Handler.InMemoryCaching
{
    [ExcludeFromCodeCoverage]
    [GeneratedCode("Utility", "1.0")]
    internal class InMemoryCacheEntry<TKey, TValue>
    {
        private DateTime _lastGet;
        private DateTime _lastSet;
        private TKey _key;
        private TValue _value;

        public DateTime LastGet
        {
            get { return _lastGet; }
            internal set { _lastGet = value; }
        }

        public DateTime LastSet
        {
            get { return _lastSet; }
            internal set { _lastSet = value; }
        }

        public virtual TKey Key
        {
            get { return _key; }
            private set { _key = value; }
        }

        public virtual TValue Value
        {
            get
            {
                LastGet = DateTime.UtcNow;
                return _value;
            }
            private set
            {
                LastSet = DateTime.UtcNow;
                LastGet = LastSet;
                _value = value;
            }
        }

        public InMemoryCacheEntry(TKey key, TValue value)
        {
            Key = key;
            Value = value;
        }
    }
}
