using CyviRel.Common.Types;
using Xunit;

namespace CyviRel.Tests.Batch
{
	/// <summary>The common data types that the batch processor's project takes in (020).</summary>
	public class CommonTypesTests
	{
		[Fact]
		public void AValueWithMetadataKeepsTheValueItIsMadeFrom()
		{
			Assert.Equal( "memo", new TypedValueWithMetadata( DataType.Text, "memo" ).Value.Text );
			Assert.Equal( 42, new TypedValueWithMetadata( 42 ).Value.Integer );
			var copy = new TypedValueWithMetadata( new TypedValueWithMetadata( new TypedValue( DataType.Lookup, new Lookup( 1, 7, "Customer" ) ) ) );
			Assert.Equal( "Customer", copy.GetDisplayValue() );
		}
	}
}
