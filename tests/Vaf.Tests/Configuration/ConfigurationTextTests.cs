using System;
using System.Globalization;
using System.Runtime.Serialization;
using Newtonsoft.Json;
using SolviVio.Configuration;
using SolviVio.Configuration.Domain.Dashboards;
using SolviVio.Configuration.Logging;
using Xunit;

namespace Vaf.Tests.Configuration
{
	[Flags]
	public enum SampleRights
	{
		None = 0,
		Read = 1,
		Write = 2,
		All = 3
	}

	[DataContract]
	public class Notice
	{
		[DataMember]
		public TranslatableContent Title { get; set; }
	}

	public class ConfigurationTextTests
	{
		[Fact]
		public void MergedTextsKeepEachPartsFormattedValue()
		{
			var merged = new FormattableString[] { $"a{1}", $"b{2.5:F1}" }.Merge();

			Assert.Equal( "a1b2.5", merged.ToString( CultureInfo.InvariantCulture ) );
		}

		[Fact]
		public void ADashboardFormatsAMissingValueAsEmptyText()
		{
			Assert.Equal( "Owner: x, ", string.Format( new DashboardFormatProvider(), "Owner: {0}, {1}", "x", null ) );
		}

		[Fact]
		public void FlagsWrittenAsAnObjectAreRead()
		{
			var rights = JsonConvert.DeserializeObject<SampleRights>( "{\"Read\":true,\"Write\":true}", new JsonConfFlagConverter() );

			Assert.Equal( SampleRights.Read | SampleRights.Write, rights );
			var written = JsonConvert.SerializeObject( SampleRights.Read, new JsonConfFlagConverter() );
			Assert.Equal( SampleRights.Read, JsonConvert.DeserializeObject<SampleRights>( written, new JsonConfFlagConverter() ) );
		}

		[Fact]
		public void AnEmptyTranslatableTextSurvivesTheRoundTrip()
		{
			var json = JsonConvert.SerializeObject( new Notice { Title = new TranslatableContent() } );

			Assert.Empty( JsonConvert.DeserializeObject<Notice>( json ).Title );
		}
	}
}
