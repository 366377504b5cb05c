using System;
using CyviRel.Common.Types.Attributes;

namespace CyviRel.Common.Types {
    [NativeType("CMF_DataFunctionCall", CustomSerializer = true)]
    public class DataFunctionCall {
        // Specifies the data function to be executed.
        public DataFunction DataFunction {
            get; 
            set;
        }

        /// <summary>
        /// Created lazily on first read, so Data never returns null even when nothing was assigned.
        /// </summary>
        DataFunctionCallData value;
        // Specifies the input for the data function.
        public DataFunctionCallData Data {
            get {
                if (value == null) {
                    value = new DataFunctionCallData();
                }
                return value;
            }
            set {
                this.value = value;
            }
        }

        // Specifies the data for a data function call.
        public class DataFunctionCallData {

            Int32? segmentSize;
            // Specifies the segment size. Usable with the TokenizeAndHash data function.
            public Int32? SegmentSize {
                get {
                    return segmentSize;
                }
                set {
                    // Setting any one field clears the others, so only the most recently set field
                    // survives.
                    Reset();
                    segmentSize = value;
                }
            }

            UInt32? chars;
            // Specifies the total length of the StartChars, Chars, and EndChars combined. Usable with the TokenizeAndHash data function.
            public UInt32? Chars {
                get {
                    return chars;
                }
                set 
                {
                    Reset();
                    chars = value;
                }
            }

            UInt32? lcidLocale;
            // Specifies the locale to use for tokenization. Usable with the TokenizeAndHash data function.
            public UInt32? LcidLocale {
                get {
                    return lcidLocale; 
                }
                set {
                    Reset();
                    lcidLocale = value;
                }
            }

            /// <summary>
            /// Keeps the fields mutually exclusive; setting Chars after SegmentSize leaves
            /// SegmentSize null.
            /// </summary>
            void Reset() {
                segmentSize = null;
                chars = null;
                lcidLocale = null;
            }
        }
    }
}
