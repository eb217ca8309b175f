using System;
using System.IO;
using System.Linq;
using Xunit;

// CasesManager is one shared instance: the test files load one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ADXAPI.Tests
{
    /// <summary>
    /// The sample projects, and small projects written in a temporary folder
    /// </summary>
    internal static class TestProject
    {
        public static string Sample(string name)
        {
            // Climbs from the build output to the nearest ancestor holding the examples folder.
            // One must exist, since Parent is null past the root.
            var folder = new DirectoryInfo(AppContext.BaseDirectory);
            while (!Directory.Exists(Path.Combine(folder.FullName, "examples")))
            {
                folder = folder.Parent;
            }
            return Path.Combine(folder.FullName, "examples", name);
        }

        /// <summary>
        /// A project folder holding the files given as pairs of relative path and content
        /// </summary>
        public static string Create(params string[] pathsAndContents)
        {
            // A new folder for each call, so no two projects share files.
            string project = Path.Combine(Path.GetTempPath(), "adxapi-" + Guid.NewGuid().ToString("N"));
            // Arguments come in pairs; an odd count leaves the last path without content.
            for (int i = 0; i < pathsAndContents.Length; i += 2)
            {
                string file = Path.Combine(project, pathsAndContents[i]);
                // Paths may hold subfolders, which must exist before the write.
                Directory.CreateDirectory(Path.GetDirectoryName(file));
                File.WriteAllText(file, pathsAndContents[i + 1]);
            }
            return project;
        }

        public static ADXMeta Load(string project)
        {
            var meta = new ADXMeta();
            // The load error becomes the assertion message.
            Assert.True(meta.Load(project), meta.LastException?.Message);
            return meta;
        }

        /// <summary>
        /// A tester of the project with the test file written from the XML
        /// </summary>
        public static Tester LoadTests(string project, string testsXml)
        {
            string testFile = Path.Combine(Path.GetTempPath(), "adxapi-" + Guid.NewGuid().ToString("N") + ".xml");
            File.WriteAllText(testFile, testsXml);
            return LoadTestFile(project, testFile);
        }

        public static Tester LoadTestFile(string project, string testFile)
        {
            var tester = new Tester(Load(project));
            Assert.True(tester.Load(testFile), tester.LastException?.Message);
            return tester;
        }

        public static void AssertAllPassed(ITestResults results)
        {
            // All error messages are joined, one per line, so a failure shows every one.
            Assert.True(results.All(result => result.Success), string.Join("\n", results.Select(result => result.ErrorMessage)));
        }
    }
}
