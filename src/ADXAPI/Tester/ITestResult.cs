/*
 * Declares one test's outcome: the test, assert count, error message, success, duration, and
 * whether it ran.
 */
namespace ADXAPI
{
    public interface ITestResult
    {
        ITest Test { get;  }
        int AssertCount { get;  }
        string ErrorMessage { get;  }
        bool Success { get;  }
        double Duration { get;  }

        bool WasRun { get;  }
    }
}
