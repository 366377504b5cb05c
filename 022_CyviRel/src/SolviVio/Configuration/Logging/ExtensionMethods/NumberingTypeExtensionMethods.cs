/*
 * Maps the configuration's numbering type onto NLog's ArchiveNumberingMode, pairing each of the
 * four named values with the NLog mode of the same name, for numbering archived log files.
 */
using System;
using SolviVio.Configuration.Logging.NLog.Resources;
using NLog.Targets;

namespace SolviVio.Configuration.Logging.ExtensionMethods
{
	internal static class NumberingTypeExtensionMethods
	{
		public static ArchiveNumberingMode ToNLogNumberingMode(this Targets.FileTargetConfigurationBase.NumberingType numberingType)
		{
			switch (numberingType)
			{
				case Targets.FileTargetConfigurationBase.NumberingType.Date:
					return ArchiveNumberingMode.Date;
				case Targets.FileTargetConfigurationBase.NumberingType.Rolling:
					return ArchiveNumberingMode.Rolling;
				case Targets.FileTargetConfigurationBase.NumberingType.Sequence:
					return ArchiveNumberingMode.Sequence;
				case Targets.FileTargetConfigurationBase.NumberingType.DateAndSequence:
					return ArchiveNumberingMode.DateAndSequence;
				default:
					// Unlisted values, such as an out-of-range integer cast to the enum, throw
					// NotImplementedException rather than picking a default mode.
					throw new NotImplementedException(string.Format(Exceptions.NumberingTypeCouldNotBeConverted, numberingType));
			}
		}
	}
}
