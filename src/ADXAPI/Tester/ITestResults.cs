/*
 * Declares a collection of test results with a file name and settable totals for successes,
 * failures, asserts and duration.
 */
using System.Collections.Generic;

namespace ADXAPI
{
    public interface ITestResults : ICollection<ITestResult>
    {
        string TestFileName { get; }
        int SuccessCount { get; set; }
        int FailureCount { get; set; }
        int AssertCount { get;  set; }
        double Duration { get;  set; }

    }
}
