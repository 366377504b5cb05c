/*
 * Contract with one void method that receives a text and the annotations of an EntityAnnotation
 * subtype found in it.
 */
using CyviRel.ExternalConnectors.Libs.EntityExtractors.Model;
using System.Collections.Generic;

namespace CyviRel.ExternalConnectors.Libs.EntityExtractors
{
	public interface IConfidenceCalculator<T> where T : EntityAnnotation
	{
		void CalculateConfidence(string text, IEnumerable<T> annotations);
	}
}
