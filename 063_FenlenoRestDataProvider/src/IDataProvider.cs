/*
 * Contract for listing items and for inserting, updating and deleting them by string id with JSON
 * bodies.
 */
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace Fenleno.RestDataProvider
{
    public interface IDataProvider
    {
        IEnumerable<ResponseData> GetAll();

        string Insert(JObject item);

        void Delete(string itemId);

        void Update(string itemId, JObject item);
    }
}
