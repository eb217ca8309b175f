/*
 * Loads a project folder into an ADXMeta, passes it to a Tester with the optional test file, runs
 * the loaded tests and prints one line per result, then the totals. The exit code is 1 when
 * arguments are missing, loading fails, or a test that ran has failed; otherwise it is 0.
 */
using System;
using System.Linq;

namespace ADXAPI.Example
{
    /// <summary>
    /// Runs the unit tests of an ADC or ADP project:
    /// ADXAPI.Example &lt;project folder&gt; [&lt;test file&gt;], without a test file the auto-generated tests
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length == 0)
            {
                Console.WriteLine("Usage: ADXAPI.Example <project folder> [<test file>]");
                return 1;
            }

            var meta = new ADXMeta();
            meta.Load(args[0]);
            var tester = new Tester(meta);
            // The second argument is optional, and an empty string is passed when it is absent.
            if (!tester.Load(args.Length > 1 ? args[1] : ""))
            {
                Console.WriteLine("Load error: " + tester.LastException.Message);
                return 1;
            }

            var results = tester.RunAll();
            foreach (var result in results)
            {
                // A result that was not run is reported as ignored whatever its Success value, and
                // only run results are split into passed and failed.
                string state = !result.WasRun ? "ignored" : result.Success ? "passed" : "failed";
                Console.WriteLine(state + " " + result.Test.Id + ": " + result.Test.Description);
                if (result.WasRun && !result.Success)
                {
                    Console.WriteLine(result.ErrorMessage);
                }
            }
            Console.WriteLine(results.SuccessCount + " succeeded, " + results.FailureCount + " failed, " +
                results.AssertCount + " asserts in " + results.Duration.ToString("0.##") + " ms");
            // Ignored tests never affect the exit code; only a test that ran and failed makes it
            // 1.
            return results.Any(result => result.WasRun && !result.Success) ? 1 : 0;
        }
    }
}
