/*
 * A dictionary maps each toast id to its node in an oldest-first linked list, so looking up,
 * replacing or evicting an action touches one node. Set always forgets an id before adding it
 * again, which moves that id to the newest end.
 */
using System;
using System.Collections.Generic;

namespace SoldeZo.Core {
    // Remembers the action for each toast click by its id, up to a capacity; the oldest
    // one is forgotten first. An id that is no longer here runs nothing.
    internal sealed class ClickActions {
        public const int DefaultCapacity = 500;

        private readonly int _capacity;
        private readonly Dictionary<ToastId, LinkedListNode<(ToastId Id, Action Action)>> _byId =
            new Dictionary<ToastId, LinkedListNode<(ToastId Id, Action Action)>>();
        private readonly LinkedList<(ToastId Id, Action Action)> _oldestFirst =
            new LinkedList<(ToastId Id, Action Action)>();

        public ClickActions(int capacity = DefaultCapacity) {
            // A capacity of zero or less is raised to 1.
            _capacity = Math.Max(1, capacity);
        }

        public int Count => _byId.Count;

        public void Set(ToastId id, Action action) {
            Forget(id);
            // A null action only forgets the id.
            if (action == null) return;
            _byId[id] = _oldestFirst.AddLast((id, action));
            // Set adds a single action, so at most one action, the oldest, is evicted.
            if (_byId.Count <= _capacity) return;
            var oldest = _oldestFirst.First;
            if (oldest != null) Forget(oldest.Value.Id);
        }

        public bool TryGet(ToastId id, out Action action) {
            if (_byId.TryGetValue(id, out var node)) {
                action = node.Value.Action;
                return true;
            }
            // On a miss the action is a no-op, so a caller may invoke it without a null check.
            action = () => { };
            return false;
        }

        private void Forget(ToastId id) {
            if (!_byId.Remove(id, out var node)) return;
            _oldestFirst.Remove(node);
        }
    }
}
