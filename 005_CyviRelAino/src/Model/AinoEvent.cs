/*
 * Immutable record of one request: its type, a caller-supplied timestamp, and a new random GUID
 * string as Id.
 */
using System;

namespace CyviRel.Aino.Model
{
    public class AinoEvent
    {
        public string Id { get; }
        public AinoRequestType RequestType { get; }
        public DateTime TimeStamp { get; }

        public AinoEvent(AinoRequestType type, DateTime timeStamp)
        {
            Id = Guid.NewGuid().ToString();
            RequestType = type;
            TimeStamp = timeStamp;
        }
    }
}
