using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace CyviRel.Extensibility.IntelligenceServices
{
    /// <summary>
    /// Annotation
    /// </summary>
    [Serializable]
    public class Annotation
    {
        /// <summary>
        /// Start index of the annotation.
        /// </summary>
        public uint StartIndex { get; private set; }

        /// <summary>
        /// End index of the annotation (exclusive).
        /// </summary>
        public uint EndIndex { get; private set; }

        /// <summary>
        /// Text covered by this annotation ("matched text")
        /// </summary>
        public string CoveredText { get; private set; }

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="coveredText">Annotated text.</param>
        /// <param name="startIndex">Start index.</param>
        /// <param name="endIndex">End index.</param>
        public Annotation(string coveredText, uint startIndex, uint endIndex)
        {
            // Nothing checks that startIndex is no greater than endIndex or that the span length
            // matches coveredText.
            this.CoveredText = coveredText;
            this.StartIndex = startIndex;
            this.EndIndex = endIndex;
        }

        /// <summary>
        /// Constructor for non-overlapping annotations.
        /// </summary>
        /// <param name="coveredText">Annotated text.</param>
        /// <param name="startIndex">Start index</param>
        public Annotation(string coveredText, uint startIndex)
            : this( coveredText, startIndex, (uint) (startIndex + coveredText.Length) )
        {
        }

        /// <summary>
        /// Constructor that copies another object.
        /// </summary>
        /// <param name="r">Other object.</param>
        public Annotation( Annotation r )
            : this(r.CoveredText, r.StartIndex, r.EndIndex)
        {
        }
    }

	/// <summary>
	/// Collection of annotations
	/// </summary>
	[Serializable]
    public class AnnotationCollection
        : Collection<Annotation>
    {
        /// <summary>
        /// Constructor.
        /// </summary>
        public AnnotationCollection()
        {
        }

		/// <summary>
		/// Constructor.
		/// </summary>
		/// <param name="annotations">Collection of annotations</param>
		public AnnotationCollection( IEnumerable<Annotation> annotations )
			: base( annotations.ToList() )
		{
		}

	}
}
