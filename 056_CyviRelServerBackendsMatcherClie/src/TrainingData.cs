using System.Collections.Generic;

namespace CyviRel.ServerBackends.MatcherClient
{
    /// <summary>
    /// What the matcher is trained with: the terms, the value-list items each term stands for, and
    /// the GUIDs of those value lists.
    /// </summary>
    public class TrainingData
    {
        public Configuration Configuration { get; set; }

        public IDictionary<string, IEnumerable<TermId>> TermIdsByTerms { get; set; }

        public IDictionary<int, string> ValueListGUIDsByValueListIDs { get; set; }
    }

    /// <summary>
    /// How terms are matched: case, shortest term, and the characters allowed inside a term and
    /// at its boundaries.
    /// </summary>
    public class Configuration
    {
        public IEnumerable<char> CharacterWhiteList { get; set; }

        public bool EnableCaseSensitiveMatch { get; set; }

        public IEnumerable<char> LeftBoundaryWhiteList { get; set; }

        public ushort MinPatternLength { get; set; }

        public IEnumerable<char> RightBoundaryWhiteList { get; set; }
    }

    /// <summary>
    /// A value-list item that a term stands for.
    /// </summary>
    public class TermId
    {
        public TermId()
        {
        }

        public TermId(int valueListItemId, int valueListId)
        {
            this.ValueListItemId = valueListItemId;
            this.ValueListId = valueListId;
        }

        public int ValueListId { get; set; }

        public int ValueListItemId { get; set; }

        public override bool Equals(object obj)
        {
            return obj is TermId other && other.ValueListId == this.ValueListId && other.ValueListItemId == this.ValueListItemId;
        }

        public override int GetHashCode()
        {
            return this.ValueListId * 397 ^ this.ValueListItemId;
        }
    }

    /// <summary>
    /// A term found in the text: where, how well, and the value-list items it stands for.
    /// </summary>
    public class Match
    {
        public int Index { get; set; }

        public double QualityOfMatch { get; set; }

        public string Term { get; set; }

        public IEnumerable<TermId> Origins { get; set; }
    }
}
