/*
 * Maps the logging configuration's file archive type onto NLog's FileArchivePeriod, one case per
 * value, so file target settings can be passed to NLog.
 */
using SolviVio.Configuration.Logging.NLog.Resources;
using NLog.Targets;
using System;

namespace SolviVio.Configuration.Logging.ExtensionMethods
{
	internal static class FileArchiveTypeExtensionMethods
	{
		public static FileArchivePeriod ToNLogArchivePeriod(this Targets.FileTargetConfigurationBase.FileArchiveType archiveType)
		{
			switch (archiveType)
			{
				// None maps to NLog's None, which turns time-based archiving off rather than
				// choosing a period.
				case Targets.FileTargetConfigurationBase.FileArchiveType.None:
					return FileArchivePeriod.None;
				case Targets.FileTargetConfigurationBase.FileArchiveType.Day:
					return FileArchivePeriod.Day;
				case Targets.FileTargetConfigurationBase.FileArchiveType.Hour:
					return FileArchivePeriod.Hour;
				case Targets.FileTargetConfigurationBase.FileArchiveType.Minute:
					return FileArchivePeriod.Minute;
				case Targets.FileTargetConfigurationBase.FileArchiveType.Month:
					return FileArchivePeriod.Month;
				case Targets.FileTargetConfigurationBase.FileArchiveType.Year:
					return FileArchivePeriod.Year;
				default:
					// Any value not listed, such as an integer cast to the enum, throws
					// NotImplementedException with a message built from
					// Exceptions.FileArchiveTypeCouldNotBeConverted rather than falling back to a
					// period.
					throw new NotImplementedException(string.Format(Exceptions.FileArchiveTypeCouldNotBeConverted, archiveType));
			}
		}
	}
}
