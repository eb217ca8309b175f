/*
 * Keeps test results in a list, together with a file name and four aggregate counters. Callers
 * such as Tester.RunAll fill in the counters after adding results; nothing here computes them from
 * the list items.
 */
using System.Collections.Generic;

namespace ADXAPI
{
    public class TestResults : List<ITestResult>, ITestResults
    {
        private readonly string _testFileName;

        public TestResults(string testFileName)
        {
            Duration = SuccessCount = FailureCount= AssertCount = 0;
            _testFileName = testFileName;
        }

        public string TestFileName
        {
            get { return _testFileName; }
        }

        public int SuccessCount
        {
            get;set;
        }

        public int FailureCount
        {
            get;set;
        }
        
        public int AssertCount
        {
            get; set;
        }

        public double Duration
        {
            get; set;
        }
    }
}
