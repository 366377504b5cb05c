using System;
using System.Collections.Generic;
using CyviRel.Extensibility.ExternalRepositories.Exceptions;
using Mfiles.Connectors.Functional.Structures;
using Mfiles.Connectors.Functional.Utilities;
using Xunit;

namespace CyviRel.Tests.Common.Functional
{
    public class StepResultTests
    {
        [Fact]
        public void ChainTurnsExceptionsIntoConnectorFailuresThatHandlersRecoverFrom()
        {
            var logged = new List<string>();
            // The logger is static, so the finally block restores it for other tests.
            StepResultBase.ExceptionLogger = logged.Add;
            try
            {
                // "12" parses to 12, and 12 / (12 − 12) throws. The last step never runs, and the
                // exception is logged once.
                var failed = "12".AsStepResult()
                    .AndThen(int.Parse)
                    .AndThen(n => n / (n - 12))
                    .AndThen(n => n + 1);

                Assert.False(failed.Successful);
                Assert.Single(logged);
                Assert.Contains("Attempted to divide by zero", logged[0]);
                var thrown = Assert.Throws<ConnectorException>(() => failed.GetOrThrow());
                Assert.IsType<DivideByZeroException>(thrown.InnerException);

                // The handler turns the failure into the value -1.
                Assert.Equal(-1, failed.AndHandle<ConnectorException>(e => -1).GetOrThrow());
                // 12 > 10, so the first branch runs and gives 13.
                Assert.Equal(13, "12".AsStepResult().AndThen(int.Parse).AndChoose(n => n > 10, n => n + 1, n => n - 1).GetOrThrow());
                // With the flag, null becomes a failed result; without it, AsStepResult throws.
                Assert.False(((string)null).AsStepResult(true).Successful);
                Assert.Throws<ArgumentNullException>(() => ((string)null).AsStepResult());
            }
            finally
            {
                StepResultBase.ExceptionLogger = message => { };
            }
        }
    }
}
