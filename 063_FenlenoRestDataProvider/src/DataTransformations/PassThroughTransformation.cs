/*
 * Returns the whole response, unchanged, as the only result.
 */
using System.Collections.Generic;


namespace Fenleno.RestDataProvider.DataTransformations
{
	public class PassThroughTransformation : IDataTransformation 
	{
		public IEnumerable<string> Transform( string response )
		{
			return new string[] { response };
		}
	}
}
