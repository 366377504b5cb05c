using MFilesAPI;
using System;
using System.Collections;
using System.Collections.Generic;

namespace SolviVio.Common
{
    /// <summary>
    /// This class holds all the configure reference trees.
    /// </summary>
    [Obsolete("Use the PlaceholderTemplate classes instead.")]
    public class ReferenceTrees : IEnumerable<ReferenceTree>
    {
        /// <summary>
        /// List of trees.
        /// </summary>
        List<ReferenceTree> Trees { get; set; }

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="vault">The vault where to search for.</param>
        /// <param name="objVerStr">The object to determine output format as string.</param>
        /// <param name="contextProps">Context properties.</param>
        /// <param name="refTreesString">Reference tree string as Pipe, Space and Comma (|,) delimited values.</param>
        /// <param name="type">Decides the output format.</param>
        /// <param name="hideMissingValues">Decides if missing values are hidden.</param>
        public ReferenceTrees(
            Vault vault,
            string objVerStr,
            PropertyValues contextProps,
            string refTreesString,
            ReferenceTree.ResolutionType type,
            bool hideMissingValues = true
        )
        {
            Trees = new List<ReferenceTree>();
            // The delimited string is parsed into one TreeMap per tree; a null or empty result
            // leaves the collection empty rather than throwing.
            var definitions = ReferenceTree.TreeMap.ParseIDs(vault, refTreesString, hideMissingValues);
            if (definitions != null && definitions.Count > 0)
            {
                foreach (var definition in definitions)
                {
                    // Each tree is resolved on construction against the same vault, object string
                    // and context properties.
                    Trees.Add(new ReferenceTree(vault, objVerStr, contextProps, definition, type, hideMissingValues));
                }
            }
        }

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="vault">The vault where to search for.</param>
        /// <param name="objVerStr">The object to determine output format as string.</param>
        /// <param name="contextProps">Context properties.</param>
        /// <param name="treeMap">Reference tree as an array of integers.</param>
        /// <param name="type">Decides the output format.</param>
        /// <param name="hideMissingValues">Decides if missing values are hidden.</param>
        public ReferenceTrees(Vault vault, string objVerStr, PropertyValues contextProps, ReferenceTree.TreeMap treeMap, ReferenceTree.ResolutionType type, bool hideMissingValues = true)
        {
            Trees = new List<ReferenceTree>();
            // A single map produces a one-element collection.
            Trees.Add(new ReferenceTree(vault, objVerStr, contextProps, treeMap, type, hideMissingValues));
        }

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="vault">The vault where to search for.</param>
        /// <param name="objVerStr">The object to determine output format as string.</param>
        /// <param name="contextProps">Context properties.</param>
        /// <param name="treeMaps">List of reference trees as an array of integers.</param>
        /// <param name="type">Decides the output format.</param>
        /// <param name="hideMissingValues">Decides if missing values are hidden.</param>
        public ReferenceTrees(Vault vault, string objVerStr, PropertyValues contextProps, ReferenceTree.TreeMap[] treeMaps, ReferenceTree.ResolutionType type, bool hideMissingValues = true)
        {
            Trees = new List<ReferenceTree>();
            // A null treeMaps array throws here; an empty array leaves the collection empty.
            foreach (var map in treeMaps)
            {
                Trees.Add(new ReferenceTree(vault, objVerStr, contextProps, map, type, hideMissingValues));
            }
        }

        /// <summary>
        /// Works as index for Trees.
        /// </summary>
        /// <param name="index">index value.</param>
        /// <returns>Member of the Trees list.</returns>
        public ReferenceTree this[int index]
        {
            get
            {
                // Bounds are checked explicitly so callers get IndexOutOfRangeException, as with
                // arrays, instead of the list's ArgumentOutOfRangeException.
                if (index >= 0 && index < Trees.Count)
                {
                    return Trees[index];
                }
                throw new IndexOutOfRangeException();
            }
            set
            {
                // The setter only replaces existing entries; it cannot grow the collection.
                if (index >= 0 && index < Trees.Count)
                {
                    Trees[index] = value;
                    return;
                }
                throw new IndexOutOfRangeException();
            }
        }

        /// <summary>
        /// <see cref="IEnumerable"/> funtion.
        /// </summary>
        /// <returns><see cref="IEnumerator"/> of <see cref="Trees"/>.</returns>
        public IEnumerator<ReferenceTree> GetEnumerator()
        {
            return Trees.GetEnumerator();
        }

        /// <summary>
        /// <see cref="IEnumerable"/> funtion.
        /// </summary>
        /// <returns><see cref="IEnumerator"/> of <see cref="Trees"/>.</returns>
        IEnumerator IEnumerable.GetEnumerator()
        {
            // The non-generic enumerator delegates to the generic one so both enumerate the same
            // list.
            return GetEnumerator();
        }
    }
}
