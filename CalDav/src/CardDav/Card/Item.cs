using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace CardDav.Card
{
    /// <summary>
    /// A card line kept as it is: name (upper case), parameters text ("TYPE=WORK"), value (as
    /// written, escaped) and the Apple label of its item group (X-ABLabel), if any.
    /// </summary>
    public class Item
    {
        public string Name { get; set; }
        public string Parameters { get; set; }
        public string Value { get; set; }
        public string Label { get; set; }

        public Item(string name, string parameters, string value, string label = null)
        {
            Name = name;
            Parameters = parameters;
            Value = value;
            Label = label;
        }
    }

    public class ItemCollection : IEnumerable<Item>
    {
        readonly List<Item> _items = new List<Item>();

        public int Count
        {
            get { return _items.Count; }
        }

        public Item Add(string name, string parameters, string value)
        {
            return Add(name, parameters, value, null);
        }

        public Item Add(string name, string parameters, string value, string label)
        {
            var item = new Item(name, parameters, value, label);
            _items.Add(item);
            return item;
        }

        public bool Remove(Item item)
        {
            return _items.Remove(item);
        }

        /// <summary>
        /// The first item with the name (any case) and, when label is given, that label.
        /// </summary>
        public Item GetFirst(string name, string label)
        {
            return _items.FirstOrDefault(x => string.Compare(x.Name, name, true) == 0 && (label == null || x.Label == label));
        }

        public IEnumerator<Item> GetEnumerator()
        {
            return _items.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
