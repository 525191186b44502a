// Stand-in for UIWidgets' ObservableList<T>: a list that raises OnChange on each change.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UIWidgets
{
    /// <summary>
    /// Only Add, Remove, RemoveAt, Clear and the indexer setter exist and raise OnChange;
    /// UIWidgets' list implements IList&lt;T&gt; with further members such as Insert and AddRange.
    /// </summary>
    public class ObservableList<T> : IEnumerable<T>
    {
        private readonly List<T> items = new List<T>();

        public event Action OnChange;

        public int Count => items.Count;

        public T this[int index]
        {
            get => items[index];
            set { items[index] = value; Changed(); }
        }

        public void Add(T item) { items.Add(item); Changed(); }

        public bool Remove(T item)
        {
            var removed = items.Remove(item);
            if (removed) Changed();
            return removed;
        }

        public void RemoveAt(int index) { items.RemoveAt(index); Changed(); }

        public void Clear() { items.Clear(); Changed(); }

        public IEnumerator<T> GetEnumerator() => items.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => items.GetEnumerator();

        private void Changed() => OnChange?.Invoke();
    }
}
