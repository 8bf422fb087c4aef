// Stand-in for the sync platform's item type library (Nokia.MPlatform.MItems): an item whose
// properties are values kept under a (name, namespace) pair.
using System;
using System.Collections.Generic;

namespace Nokia.MPlatform.MItems
{
    public interface MItem
    {
        MProperties Properties { get; }
    }

    public class MItemClass : MItem
    {
        private readonly MProperties properties = new MProperties();

        public MProperties Properties { get { return properties; } }
    }

    public class MProperties
    {
        private readonly Dictionary<Tuple<string, string>, object> values = new Dictionary<Tuple<string, string>, object>();

        /// <summary>
        /// A property never set reads null.
        /// </summary>
        public object this[string name, string nameSpace]
        {
            get
            {
                object value;
                return values.TryGetValue(Tuple.Create(name, nameSpace), out value) ? value : null;
            }
            set { values[Tuple.Create(name, nameSpace)] = value; }
        }
    }
}
