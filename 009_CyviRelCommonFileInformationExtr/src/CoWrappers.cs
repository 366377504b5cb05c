/*
 * Exposes the extractor to COM. A caller passes a path to ExtractFromFile, which asks the static
 * Extractor whether any registered extractor handles the file, creates that extractor, and wraps
 * its file type and extracted field dictionary in a CoFileInformation. CoFileInformation keeps its
 * own copy of that dictionary and lists its keys as Fields, so a COM client can enumerate the
 * field types and then fetch each value by key.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

namespace CyviRel.Common.FileInformationExtractor
{
    [
    System.Runtime.InteropServices.Guid("98478668-7875-50E6-84E0-E74496F46CEE"),
    ComVisible(true)
    ]
    public class CoFileInformationExtractor : IMFFileInformationExtractor
    {
        public CoFileInformationExtractor()
        {           
        }

        public IMFFileInformation ExtractFromFile(string pathToFile)
        {
            if (Extractor.CanExtract(pathToFile))
            {
                var extractor = Extractor.Create(pathToFile);
                return new CoFileInformation(extractor.FileType, extractor.ExtractFields());
            }
            // An unsupported extension gives null rather than an exception, but a missing file
            // still throws from CanExtract.
            return null;            
        }
    }

    [
    System.Runtime.InteropServices.Guid("469243E7-5232-55CE-BC11-7EC041C97201"),
    ComVisible(true)
    ]
    public class CoFileInformation : IMFFileInformation
    {
        readonly Dictionary<FieldType, object> m_extractedValues;
        public CoFileInformation(FileType filetype, IDictionary<FieldType, object> values)
        {
            FileType = filetype;
            Fields = values.Keys.ToArray();
            m_extractedValues = values.ToDictionary((key) => key.Key, (value) => value.Value);
        }
        public FileType FileType
        {
            get;
            private set;
        }

        public FieldType[] Fields
        {
            get;
            private set;
        }

        public object GetValueOfField(FieldType field)
        {
            object result = null;
            if (m_extractedValues.TryGetValue(field, out result))
                return result;

            return null;
        }
    }
}
