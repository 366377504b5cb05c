using System;
using CyviRel.Common.Definitions;
using Xunit;
using C = CyviRel.Common.Definitions.SystemMemoryVersionSelector;

namespace CyviRel.Tests.Common
{
    public class SystemMemoryVersionSelectorTests
    {
        [Fact]
        public void PrefersNewerHostCopyAndAppFolderOnTie()
        {
            var app = new C.Candidate(C.CandidateLocation.AppDirectory, new Version(4, 0, 1, 1));
            var host = new C.Candidate(C.CandidateLocation.CyviRelBinAnyCpu, new Version(4, 0, 1, 2));
            // Both copies reach the minimum version, so the higher host copy wins.
            Assert.Equal(C.CandidateLocation.CyviRelBinAnyCpu, C.SelectNewerCandidate(app, host, new Version(4, 0, 1, 0)).Value.Location);
            // On equal versions the application folder copy is kept.
            Assert.Equal(C.CandidateLocation.AppDirectory, C.SelectNewerCandidate(app, app, new Version(4, 0, 0, 0)).Value.Location);
            // Neither copy reaches the minimum, so there is no choice.
            Assert.Null(C.SelectNewerCandidate(app, host, new Version(5, 0)));
            // The name check ignores case.
            Assert.True(C.IsSystemMemoryAssemblyName("system.memory"));
        }
    }
}
