/*
 * Contract turning one list of EntityAnnotation-derived annotations into another list of the same
 * type.
 */
using System.Collections.Generic;
using CyviRel.ExternalConnectors.Libs.EntityExtractors.Model;

namespace CyviRel.ExternalConnectors.Libs.EntityExtractors
{
	public interface IMerger<T> where T : EntityAnnotation
	{
		List<T> Merge(List<T> input);
	}
}
