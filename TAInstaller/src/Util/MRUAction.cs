using System;
using System.Collections.Generic;

namespace TAInstaller.Util
{
    /// <summary>
    /// Tries items most recently successful first: the items the store ranks come first, in its
    /// order, then the others in the order given. The item whose action succeeds is moved to the
    /// front and the new order is saved to the store.
    /// </summary>
    public class MRUAction<T>
    {
        private readonly List<T> _items;
        private readonly IEqualityComparer<T> _comparer;
        private readonly IMRUStore<T> _store;

        public MRUAction(List<T> items, IEqualityComparer<T> comparer, IMRUStore<T> store)
        {
            _items = items;
            _comparer = comparer;
            _store = store;
        }

        /// <summary>
        /// Runs action on each item in turn and yields the item tried; the enumeration ends after
        /// the first item for which action returns true.
        /// </summary>
        public IEnumerable<T> TryNextAction(Func<T, bool> action)
        {
            LinkedList<T> ranks = Rank();
            for (LinkedListNode<T> node = ranks.First; node != null; node = node.Next)
            {
                bool succeeded = action(node.Value);
                if (succeeded)
                {
                    ranks.Remove(node);
                    ranks.AddFirst(node);
                    try
                    {
                        _store.Save(ranks);
                    }
                    catch (Exception ex)
                    {
                        Log.Warning("Unable to save the most recently used order: " + ex.Message);
                    }
                }
                yield return node.Value;
                if (succeeded)
                {
                    yield break;
                }
            }
        }

        private LinkedList<T> Rank()
        {
            var pending = new List<T>(_items);
            var ranks = new LinkedList<T>();
            foreach (T ranked in _store.Load())
            {
                int index = pending.FindIndex(item => _comparer.Equals(item, ranked));
                if (index >= 0)
                {
                    ranks.AddLast(pending[index]);
                    pending.RemoveAt(index);
                }
            }
            foreach (T item in pending)
            {
                ranks.AddLast(item);
            }
            return ranks;
        }
    }
}
