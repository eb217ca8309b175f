/*
 * Declares a test runner that loads tests from an optional file path, exposes the tests and flags,
 * and runs one test by id or all of them.
 */
using System.Collections.Generic;

namespace ADXAPI
{
    public interface ITester : IExceptionnable
    {
        bool Load(string testFilePath = "");

        ICollection<ITest> Tests { get;  }

        bool Ignore { get;  }

        string TestFilePath { get;  }

        bool TestAgainstFake { get; set; }

        

        ITestResult Run(string id);

        ITestResults RunAll();
    }
}
