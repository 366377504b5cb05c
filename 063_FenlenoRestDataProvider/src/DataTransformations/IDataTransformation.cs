/*
 * Contract turning one response string into a sequence of strings.
 */
using System.Collections.Generic;

namespace Fenleno.RestDataProvider.DataTransformations
{
    public interface IDataTransformation
    {
        IEnumerable<string> Transform(string response);
    }
}
