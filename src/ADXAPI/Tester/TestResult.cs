/*
 * Holds one test's outcome, set only through its two constructors. The full constructor marks the
 * test as run with the given values. The single-argument constructor describes a test that was not
 * run: it fails with an empty message, zero duration and zero asserts.
 */
namespace ADXAPI
{
    public class TestResult : ITestResult
    {
        public TestResult(ITest test, bool success, string errorMessage, double duration, int assertCount)
        {
            Test = test;
            Success = success;
            ErrorMessage = errorMessage;
            Duration = duration;
            AssertCount = assertCount;
            WasRun = true;
        }

        public TestResult(ITest test)
        {
            Test = test;
            Success = false;
            ErrorMessage = "";
            Duration = 0;
            AssertCount = 0;
            WasRun = false;
        }

        public ITest Test { get; private set; }

        public int AssertCount { get; private set; }

        public string ErrorMessage { get; private set; }

        public bool Success { get; private set; }

        public double Duration { get; private set; }

        public bool WasRun { get; private set; }
    }
}
