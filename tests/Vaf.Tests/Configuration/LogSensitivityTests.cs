using System.Collections.Generic;
using MFilesAPI;
using SolviVio.Configuration.Logging;
using SolviVio.Configuration.Logging.SensitivityFilters;
using Xunit;

namespace Vaf.Tests.Configuration
{
	public class LogSensitivityTests
	{
		private static string Log( ObjectVersion version, LogSensitivity level, params SensitivityFlag[] flags )
		{
			// The formatter asks this factory for the filter that matches each argument's type.
			var factory = new LogSensitivityFilterFactory( new ILogSensitivityFilter[] { new ObjectVersionLogSensitivityFilter(), new ObjVerLogSensitivityFilter(), new LookupLogSensitivityFilter() } );
			var formatter = new LogSensitivityCustomFormatter( level, new List<SensitivityFlag>( flags ), factory );
			return string.Format( formatter, "Saved {0}", version );
		}

		[Fact]
		public void ObjectTitlesReachTheLogOnlyWhenTheSensitivityAllowsIt()
		{
			var version = new ObjectVersion { Title = "Salary review", ObjVer = new ObjVer { Type = 0, ID = 7, Version = 2 } };

			// Maximum sensitivity hides the title but keeps the object ID 7.
			var strict = Log( version, LogSensitivity.Maximum );
			Assert.DoesNotContain( "Salary review", strict );
			Assert.Contains( "7", strict );

			// The title is shown in quotes at Minimum, or at Custom with the Title flag. The
			// UserName flag alone does not show it.
			Assert.Contains( "'Salary review'", Log( version, LogSensitivity.Minimum ) );
			Assert.Contains( "'Salary review'", Log( version, LogSensitivity.Custom, SensitivityFlag.Title ) );
			Assert.DoesNotContain( "Salary review", Log( version, LogSensitivity.Custom, SensitivityFlag.UserName ) );
		}
	}
}
