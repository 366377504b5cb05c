using System;
using System.IO;
using CyviRel.Aino;
using CyviRel.Host.Extensibility;
using MFilesAPI;
using Xunit;

namespace Aino.Tests
{
	public class LicenceTests
	{
		/// <summary>
		/// A missing licence, an empty one, and one whose status field is 2 must all count as not
		/// valid.
		/// </summary>
		[Theory]
		[InlineData(null)]
		[InlineData("")]
		[InlineData("{\"LicenseStatus\":2}")]
		public void WithoutAValidLicenceTheApplicationStartsNothing(string licence)
		{
			var vault = HostVault.Create();
			var application = new AinoVaultApplication();
			var context = new HostApplicationContext(vault, Guid.NewGuid(), "AI assistant", licence, Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N")));

			application.Initialize(new HostOperationContext(vault), context);

			// Without a valid licence, Initialize must leave the LLM client, the service monitor
			// and the services unset.
			Assert.NotEqual(MFApplicationLicenseStatus.MFApplicationLicenseStatusValid, application.GetApplicationLicenseStatus());
			Assert.Null(application.LlmClient);
			Assert.Null(application.ServiceMonitor);
			Assert.Null(application.Services);
		}
	}
}
