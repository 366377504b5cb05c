/*
 * One log entry holding a local-time stamp, a text form of the object ID and a message, printed as
 * "time - 'object ': message".
 */
using System;

namespace CyviRel.BatchProcessor.Helpers
{
    public class LogData
    {
        public LogData(string message, MFilesAPI.ObjID objId)
        {
            TimeStamp = DateTime.Now;
            // NUL characters become spaces; a null ID or a null JSON result gives "<no object>".
            ObjectInfo = objId?.ToJSON()?.Replace('\0', ' ') ?? "<no object>";
            
            ActionDescription = message;
        }

        public DateTime TimeStamp { get; set; }

        public string ObjectInfo { get; set; }

        public string ActionDescription { get; set; }

        public override string ToString()
        {
            return $"{TimeStamp} - '{ObjectInfo} ': {ActionDescription}";
        }
    }
}
