/*
 * Maps names to their zero-based insertion index, built from a list or added one at a time.
 */
using System.Collections.Generic;
using System.Linq;

namespace MfOaBoolExpParser
{
    class ListDictionaryAccessor
    {
        public ListDictionaryAccessor() {   }

        /// <summary>
        /// Like Add, the list constructor throws on a repeated name, since Dictionary.Add rejects
        /// duplicate keys.
        /// </summary>
        public ListDictionaryAccessor(List<string> list)
        {
            for (int i = 0; i < list.Count; i++)
            {
                this.IndexByName.Add(list.ElementAt(i), i);
            }
        }

        private Dictionary<string, int> IndexByName { get; set; } = new Dictionary<string, int>();

        public void Add(string name)
        {
            this.IndexByName.Add(name, this.IndexByName.Count);
        }

        /// <summary>
        /// An unknown name returns 0, the same as the first name's index, so call ContainsName when
        /// the difference matters.
        /// </summary>
        public int GetIndexByName(string name)
        {
            int index;
            this.IndexByName.TryGetValue(name, out index);
            return index;
        }

        public bool ContainsName(string name)
        {
            return this.IndexByName.ContainsKey(name);
        }  
    }
}
