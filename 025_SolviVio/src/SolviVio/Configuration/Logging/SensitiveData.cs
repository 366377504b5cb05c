/*
 * Wraps a value for logging together with the sensitivity flags that govern it and how those flags
 * combine. The overloads without a behavior default to SensitivityFlagBehavior.All.
 */
using System.Collections.Generic;
using System.Linq;

namespace SolviVio.Configuration.Logging
{
	public class SensitiveData
	{
        public object Value { get; }
		public SensitivityFlagBehavior FlagBehavior { get; }
		public IReadOnlyList<SensitivityFlag> Flags { get; }

		public SensitiveData(object value, params SensitivityFlag[] flags) :
            this(value, SensitivityFlagBehavior.All, flags)
        { }

		public SensitiveData(object value, IEnumerable<SensitivityFlag> flags) :
            this(value, SensitivityFlagBehavior.All, flags)
        { }

		public SensitiveData(object value, SensitivityFlagBehavior flagBehavior, params SensitivityFlag[] flags) : 
            this(value, flagBehavior, flags.AsEnumerable())
        { }

		public SensitiveData(object value, SensitivityFlagBehavior flagBehavior, IEnumerable<SensitivityFlag> flags)
		{
			Value = value;
			FlagBehavior = flagBehavior;
			// The flags are copied into a read-only list, so later changes to the caller's
			// sequence do not reach this object.
			Flags = flags.ToList().AsReadOnly();
        }
    }
}
