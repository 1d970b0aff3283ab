/*
 * Keeps a TileCombo's items in a private list and reports every change to the owner's 内容变了.
 * Whole-list changes (indexer set, Add, AddRange, Clear) pass no position. Insert and RemoveAt
 * pass the index with +1 or -1 so the owner can move its selection with the item.
 */
using System;
using System.Collections.Generic;

namespace Talvira {
    // 选择框的项目集合；每次增删改都通知选择框重新排版和重画。
    public sealed class ComboItemList {
        private readonly TileCombo _owner;
        private readonly List<object> _list = new List<object>();

        internal ComboItemList(TileCombo owner) {
            _owner = owner;
        }

        public int Count
        {
            get { return _list.Count; }
        }

        public object this[int index]
        {
            // Out-of-range reads return null instead of throwing. Out-of-range writes are ignored
            // without notifying the owner.
            get { return (index >= 0 && index < _list.Count) ? _list[index] : null; }
            set {
                if (index < 0 || index >= _list.Count) return;
                _list[index] = value;
                _owner.内容变了();
            }
        }

        public void Add(object item) {
            _list.Add(item);
            _owner.内容变了();
        }

        public void AddRange(object[] items) {
            if (items == null) return;
            _list.AddRange(items);
            _owner.内容变了();
        }

        public void Insert(int index, object item) {
            // The index is clamped into 0..Count, so Insert(-5, x) puts x first, and Insert(99, x)
            // on three items appends it at 3.
            if (index < 0) index = 0;
            if (index > _list.Count) index = _list.Count;
            _list.Insert(index, item);
            _owner.内容变了(index, 1);
        }

        public void RemoveAt(int index) {
            if (index < 0 || index >= _list.Count) return;
            _list.RemoveAt(index);
            _owner.内容变了(index, -1);
        }

        public bool Contains(object item) {
            return _list.Contains(item);
        }

        public IEnumerator<object> GetEnumerator() {
            return _list.GetEnumerator();
        }

        public void Clear() {
            _list.Clear();
            _owner.内容变了();
        }

        /// <summary>
        /// Returns the live list rather than a copy, for the popup to read; anything changed
        /// through it does not reach 内容变了.
        /// </summary>
        internal List<object> 原始
        {
            get { return _list; }
        }
    }
}
