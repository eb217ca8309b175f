/*
 * Loads ADX unit tests and runs them against the project described by an IADXMeta. Given a path,
 * Load reads a test XML file, registers its case collections with the CasesManager instance, and
 * expands each test element into one Test per referenced case. Given no path, Load builds a test
 * XML in memory from the config's question constraints and outputs. Both routes fill the _tests
 * list that Run and RunAll walk, and TestAgainstFake is copied onto each test before it runs.
 * Loading reports each problem it detects by setting LastException and returning false. Two static
 * helpers map between camelCase code strings and ErrorType values.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security;
using System.Text;
using System.Xml;
using AskiaCore;

namespace ADXAPI
{
    /// <summary>
    /// ADX Tester 
    /// </summary>
    public class Tester : ITester, IExceptionnable
    {
        /// <summary>
        /// Holds the path from the last Load: the test file path, or "auto" for generated tests.
        /// RunAll builds the results' file name from it, so it must be non-empty by then, because
        /// FileInfo rejects an empty path.
        /// </summary>
        private string _testFilePath = "";
        /// <summary>
        /// Filled by Load and cleared at the start of each successful metadata check, so reloading
        /// replaces the tests rather than appending to them.
        /// </summary>
        private readonly List<ITest> _tests = new List<ITest>();
        /// <summary>
        /// Supplies the config XML for generated tests and any load error that blocks Load; it is
        /// also passed to every Test and to FixtureHelper.
        /// </summary>
        private readonly IADXMeta _meta;
        /// <summary>
        /// Matches codes case-sensitively, so "NoPage" does not match "noPage"; any unknown string,
        /// including null, returns ErrorType.Undefined.
        /// </summary>
        public static ErrorType StringToErrorType(string codeAsString)
        {
            switch (codeAsString)
            {
                case "noQuestionnaire":
                    return ErrorType.NoQuestionnaire_Err;

                case "noControl":
                    return ErrorType.NoControl_Err;

                case "scriptingError":
                    return ErrorType.ScriptingError_Err;

                case "missingProperty":
                    return ErrorType.MissingProperty_Err;

                case "missingContent":
                    return ErrorType.MissingContent_Err;

                case "infiniteLoop":
                    return ErrorType.InfiniteLoop_Err;

                case "noPage":
                    return ErrorType.NoPage_Err;

                case "missingQuestion":
                    return ErrorType.MissingQuestion_Err;

                case "invalidZip":
                    return ErrorType.InvalidZip_Err;

                case "invalidXmlFile":
                    return ErrorType.InvalidXmlFile_Err;

                case "invalidSWFFile":
                    return ErrorType.InvalidSWFFile_Err;

                case "missingFile":
                    return ErrorType.MissingFile_Err;

                case "invalidXml":
                    return ErrorType.InvalidXml_Err;

                case "missingCachedFile":
                    return ErrorType.MissingCachedFile_Err;

                case "noOutput":
                    return ErrorType.NoOutput_Err;

                case "outputConditionError":
                    return ErrorType.OutputConditionError_Err;

                case "binaryNoDynamic":
                    return ErrorType.BinaryNoDynamic_Err;

                case "binaryNeedsYield":
                    return ErrorType.BinaryNeedsYield_Err;

                case "cannotCreateDirectory":
                    return ErrorType.CannotCreateDirectory_Err;

                case "textNoStaticOrShare":
                    return ErrorType.TextNoStaticOrShare_Err;

                case "missingAskiaHeadTag":
                    return ErrorType.MissingAskiaHeadTag_Err;

                case "missingAskiaFormTag":
                    return ErrorType.MissingAskiaFormTag_Err;

                case "missingAskiaFormCloseTag":
                    return ErrorType.MissingAskiaFormCloseTag_Err;

                case "missingAskiaQuestionsTag":
                    return ErrorType.MissingAskiaQuestionsTag_Err;

                case "missingAskiaFootTag":
                    return ErrorType.MissingAskiaFootTag_Err;
            }
            return ErrorType.Undefined;
        }

        /// <summary>
        /// Inverts StringToErrorType for the 25 mapped codes. Any other value, Undefined included,
        /// gives "undefined", which StringToErrorType maps back to Undefined.
        /// </summary>
        public static string ErrorTypeToString(ErrorType errorType)
        {
            switch (errorType)
            {
                case ErrorType.NoQuestionnaire_Err:
                    return "noQuestionnaire";

                case ErrorType.NoControl_Err:
                    return "noControl";

                case ErrorType.ScriptingError_Err:
                    return "scriptingError";

                case ErrorType.MissingProperty_Err:
                    return "missingProperty";

                case ErrorType.MissingContent_Err:
                    return "missingContent";

                case ErrorType.InfiniteLoop_Err:
                    return "infiniteLoop";

                case ErrorType.NoPage_Err:
                    return "noPage";

                case ErrorType.MissingQuestion_Err:
                    return "missingQuestion";

                case ErrorType.InvalidZip_Err:
                    return "invalidZip";

                case ErrorType.InvalidXmlFile_Err:
                    return "invalidXmlFile";

                case ErrorType.InvalidSWFFile_Err:
                    return "invalidSWFFile";

                case ErrorType.MissingFile_Err:
                    return "missingFile";

                case ErrorType.InvalidXml_Err:
                    return "invalidXml";

                case ErrorType.MissingCachedFile_Err:
                    return "missingCachedFile";

                case ErrorType.NoOutput_Err:
                    return "noOutput";

                case ErrorType.OutputConditionError_Err:
                    return "outputConditionError";

                case ErrorType.BinaryNoDynamic_Err:
                    return "binaryNoDynamic";

                case ErrorType.BinaryNeedsYield_Err:
                    return "binaryNeedsYield";

                case ErrorType.CannotCreateDirectory_Err:
                    return "cannotCreateDirectory";

                case ErrorType.TextNoStaticOrShare_Err:
                    return "textNoStaticOrShare";

                case ErrorType.MissingAskiaHeadTag_Err:
                    return "missingAskiaHeadTag";

                case ErrorType.MissingAskiaFormTag_Err:
                    return "missingAskiaFormTag";

                case ErrorType.MissingAskiaFormCloseTag_Err:
                    return "missingAskiaFormCloseTag";

                case ErrorType.MissingAskiaQuestionsTag_Err:
                    return "missingAskiaQuestionsTag";

                case ErrorType.MissingAskiaFootTag_Err:
                    return "missingAskiaFootTag";
            }
            return "undefined";
        }

        /// <summary>
        /// Only stores the metadata; nothing is read until Load, which first checks the metadata's
        /// own LastException.
        /// </summary>
        public Tester(IADXMeta meta)
        {
            _meta = meta;
            LastException = null;
        }

        /// <summary>
        /// Builds test XML text from the config and returns "" on any problem it detects, with
        /// LastException set; LoadTests treats that empty string as failure.
        /// </summary>
        string AutoGenerateTests()
        {
            // The config needs a root element with children before its info and outputs sections
            // can be searched.
            if (_meta.Config == null || _meta.Config.DocumentElement == null || !_meta.Config.DocumentElement.HasChildNodes)
            {
                LastException = new Exception("Incorrect config XML format.");
                return "";
            }

            XmlNode questionsConstraintsNode = null;
            XmlNode outputsNode = null;

            // Only the root's direct children are scanned. If several match, the last questions
            // constraint and the last outputs node win, because each match overwrites the
            // variable.
            foreach (XmlNode node in _meta.Config.DocumentElement.ChildNodes)
            {
                if (node.Name == "info")
                {
                    // Selects sub-elements of any constraints child of info whose on attribute is
                    // exactly "questions".
                    foreach (XmlNode constraint in from XmlNode child in node.ChildNodes where child.Name == "constraints" from XmlNode sub in child.ChildNodes where sub.Attributes != null && (sub.Attributes["on"] != null && sub.Attributes["on"].Value == "questions") select sub)
                    {
                        questionsConstraintsNode = constraint;
                    }
                }

                if (node.Name == "outputs")
                {
                    outputsNode = node;
                }
            }

            if (questionsConstraintsNode == null)
            {
                LastException = new Exception("Constraints on questions is required");
                return "";
            }

            // An outputs node with no children is rejected here. One with children but no output
            // elements passes, produces an empty units list, and LoadTests then rejects it for
            // having no tests.
            if (outputsNode == null || !outputsNode.HasChildNodes)
            {
                LastException = new Exception("Outputs is required");
                return "";
            }

            var resultXmlTest = new StringBuilder();

            // The XML header and the tests root carrying the unit-test schema namespace come
            // first; units then holds every generated test.
            resultXmlTest.AppendLine(@"<?xml version=""1.0"" encoding=""utf-8""?>");
            resultXmlTest.AppendLine(@"<tests xmlns=""http://schemas.example/2.1.0/ADXUnitTestSchema"" xmlns:xsi=""http://www.w3.org/2001/XMLSchema-instance"" xsi:schemaLocation=""http://schemas.example/2.1.0/ADXUnitTestSchema https://schemas.example/ADXSchema/2.1.0/ADXUnitTests.xsd"">");
            resultXmlTest.AppendLine("<units>");

            // If the constraints node has no attributes, no tests are generated and units stays
            // empty.
            if (questionsConstraintsNode.Attributes != null)
            {
                foreach (XmlNode outputNode in from XmlNode outputNode in outputsNode.ChildNodes where outputNode.Name == "output" select outputNode)
                {
                    // A missing id aborts the whole build, even if earlier outputs have already
                    // added tests.
                    if (outputNode.Attributes == null || outputNode.Attributes["id"] == null)
                    {
                        LastException = new Exception("Output must have an `id` attribute");
                        return "";
                    }
                    // The id is escaped so that characters such as & or < keep the generated
                    // attributes well-formed.
                    string outputId = SecurityElement.Escape(outputNode.Attributes["id"].Value);
                    // Every attribute except on counts as enabled unless its value is exactly
                    // "false" or "0". Its name becomes part of the test ids and the fixture file
                    // name.
                    foreach (string attributeName in from XmlAttribute attribute in questionsConstraintsNode.Attributes where attribute.Name != "on" where attribute.Value != "false" && attribute.Value != "0" select attribute.Name)
                    {
                        // Slot {0} is the escaped attribute name and {1} is the output id. For
                        // output "default" with single="true", this writes test
                        // auto_test_not_error_default_with_single, which uses fixture single.xml.
                        resultXmlTest.AppendFormat(@"<test id=""auto_test_not_error_{1}_with_{0}"" description=""The output of `{1}` should not be produce an error with `{0}` question"" fixture=""" + attributeName + @".xml""><arrange><output id=""{1}"" /></arrange>
<asserts><assert_not_error  /></asserts>
</test>
", SecurityElement.Escape(attributeName), outputId);

                        // A second test checks that the same output is not empty, so each enabled
                        // attribute adds two tests per output.
                        resultXmlTest.AppendFormat(@"<test id=""auto_test_not_empty_{1}_with_{0}"" description=""The output of `{1}` should not be empty with `{0}` question"" fixture=""" + attributeName + @".xml""><arrange><output id=""{1}"" /></arrange>
<asserts><assert_not_empty  /></asserts>
</test>
", SecurityElement.Escape(attributeName), outputId);
                    }
                }
            }


            resultXmlTest.AppendLine("</units>");
            resultXmlTest.AppendLine("</tests>");
            return resultXmlTest.ToString();
        }

        /// <summary>
        /// Loads generated tests, setting the path to "auto" before generating so that TestFilePath
        /// and RunAll's file name name the source even when loading fails.
        /// </summary>
        bool LoadTests()
        {
            _testFilePath = "auto";
            var strTest = AutoGenerateTests();
            // AutoGenerateTests has already set LastException when it returns an empty result.
            if (strTest == "")
            {
                return false;
            }

            var testDocument = new XmlDocument();
            try
            {
                // A parse error is kept in LastException and reported as false instead of escaping
                // Load.
                testDocument.LoadXml(strTest);
            }
            catch (Exception e)
            {
                LastException = e;
                return false;
            }

            if (testDocument.DocumentElement == null || !testDocument.DocumentElement.HasChildNodes)
            {
                LastException = new Exception("Incorrect XML format in auto-generated test");
                return false;
            }

            XmlNode unitsNode = null;
            // If more than one units child exists, the last one wins.
            foreach (var child in from XmlNode node in testDocument.DocumentElement.ChildNodes where node.Name == "units" select node)
            {
                unitsNode = child;
            }

            if (unitsNode == null)
            {
                LastException = new Exception("Cannot found the 'units' node in auto-generated test");
                return false;
            }

            // The fixture for units is resolved once and passed to every test built from it.
            var fixtureNode = FixtureHelper.GetFixture(_meta, unitsNode);
            foreach (var testNode in from XmlNode testNode in unitsNode.ChildNodes where testNode.Name == "test" select testNode)
            {
                // Generated tests carry no case and are never marked ignored. TestAgainstFake is
                // the value at load time, and it is refreshed before each run.
                _tests.Add(new Test(_meta, fixtureNode, testNode, null, TestAgainstFake, false));
            }
            // This happens when there is no output element or no enabled constraint attribute.
            if (_tests.Count == 0)
            {
                LastException = new Exception("No unit tests to run");
                return false;
            }
            return true;
        }

        /// <summary>
        /// Loads tests from an XML file: it checks the file, registers its cases, then builds one
        /// Test per test element, or one per case the element references.
        /// </summary>
        bool LoadTests(string testFilePath)
        {
            // The path is stored before validation so that TestFilePath reports the attempted path
            // even when loading fails.
            _testFilePath = testFilePath;

            // An empty path and a path that does not exist both fail, with LastException naming
            // the path.
            if (_testFilePath == "" || !File.Exists(_testFilePath))
            {
                LastException = new Exception("The '" + _testFilePath + "' doesn't exist");
                return false;
            }

            var testDocument = new XmlDocument();
            try
            {
                testDocument.Load(_testFilePath);
            }
            catch (Exception e)
            {
                LastException = e;
                return false;
            }

            if (testDocument.DocumentElement == null || !testDocument.DocumentElement.HasChildNodes)
            {
                LastException = new Exception("Incorrect XML format in test file '" + _testFilePath + "'");
                return false;
            }

            var casesManager = CasesManager.GetInstance();

            XmlNode unitsNode = null,testCasesNode = null;
            // Only direct children of the root are considered; a repeated units or testCases
            // element replaces the earlier one.
            foreach (XmlNode node in testDocument.DocumentElement.ChildNodes)
            {
                switch (node.Name)
                {
                    case "units":
                        unitsNode = node;
                        break;
                    case "testCases":
                        testCasesNode = node;
                        break;
                }
            }

            // Cases are registered before units are processed so that tests can refer to them.
            // Registration still happens if units turns out to be missing.
            if (testCasesNode != null)
            {
                foreach (var child in from XmlNode node in testCasesNode.ChildNodes where node.Name == "cases" select node)
                {
                    casesManager.RegisterCases(child);
                }
            }
           

            if (unitsNode == null)
            {
                LastException = new Exception("Cannot found the 'units' node in '" + _testFilePath + "'");
                return false;
            }

            var fixtureNode = FixtureHelper.GetFixture(_meta, unitsNode);
            var ignore = false;
            // The ignore attribute accepts "true" or "false" in any letter case. A missing or
            // unparsable value leaves it false, because TryParse writes false on failure.
            if (unitsNode.Attributes != null && unitsNode.Attributes["ignore"] != null)
            {
                bool.TryParse(unitsNode.Attributes["ignore"].Value, out ignore);
            }

            // This units-level flag is exposed on the tester and passed to every test created
            // below.
            Ignore = ignore;
            foreach (var testNode in from XmlNode testNode in unitsNode.ChildNodes where testNode.Name == "test" select testNode)
            {
                // A cases attribute expands one test element into one Test per case that GetCases
                // returns: two cases give two tests from the same node, and an empty result adds
                // none.
                if (testNode.Attributes != null && testNode.Attributes["cases"] != null)
                {
                    foreach (var @case in casesManager.GetCases(testNode.Attributes["cases"].Value))
                    {
                        _tests.Add(new Test(_meta, fixtureNode, testNode, @case, TestAgainstFake, ignore));
                    }
                }
                else
                {
                    // Without a cases attribute, the test is built once with a null case.
                    _tests.Add(new Test(_meta, fixtureNode, testNode, null, TestAgainstFake, ignore));
                }
               
            }
            // Also reached when every cases reference resolves to no cases at all.
            if (_tests.Count == 0)
            {
                LastException = new Exception("No unit tests found in '" + _testFilePath + "'");
                return false;
            }
            return true;
        }

        /// <summary>
        /// Copies the metadata's error first, which also clears any earlier error when the metadata
        /// loaded fine. An empty path selects generated tests.
        /// </summary>
        public bool Load(string testFilePath = "")
        {
            LastException = _meta.LastException;
            if (LastException != null)
            {
                return false;
            }
            // Existing tests are dropped only after the metadata check passes, so a failed
            // metadata load leaves the previous tests in place.
            _tests.Clear();
            if (testFilePath != "")
            {
                return LoadTests(testFilePath);
            }

            return LoadTests();
        }

        /// <summary>
        /// Exposes the live list rather than a copy.
        /// </summary>
        public ICollection<ITest> Tests => _tests;

        /// <summary>
        /// Only file loading assigns this; generated loading leaves the previous value unchanged.
        /// </summary>
        public bool Ignore { get; private set; }

        public string TestFilePath => _testFilePath;

        /// <summary>
        /// Copied onto each test just before it runs, so a change made after Load still applies.
        /// </summary>
        public bool TestAgainstFake { get; set; }

        /// <summary>
        /// Runs the first test whose Id matches. An unknown id returns a failed result with a null
        /// test, and its WasRun is true because it uses the five-argument constructor.
        /// </summary>
        public ITestResult Run(string id)
        {
            var test = _tests.FirstOrDefault(t => t.Id == id);
            if (test == null)
            {
                return new TestResult(null,false, "Cannot found the test with the id '" + id + "'", 0, 0);
            }
            test.TestAgainstFake = TestAgainstFake;
            return test.Run();
        }

        /// <summary>
        /// Runs every loaded test in order and aggregates the results; Load must have run first so
        /// that _testFilePath is non-empty.
        /// </summary>
        public ITestResults RunAll()
        {
            var stopwatch = new Stopwatch();
            stopwatch.Start();
            var successCount = 0;
            var failureCount = 0;
            var assertCount = 0;
            // Keeps only the file name: "auto" stays "auto", and a path ending in unit.xml gives
            // "unit.xml".
            var results = new TestResults(new FileInfo(_testFilePath).Name);
            foreach (var test in _tests)
            {
                test.TestAgainstFake = TestAgainstFake;
                var result = test.Run();
                results.Add(result);
                // Any result that is not a success counts as a failure, including one with WasRun
                // false. With three tests of which two pass, SuccessCount is 2 and FailureCount is
                // 1.
                if (result.Success)
                {
                    successCount++;
                }
                else
                {
                    failureCount++;
                }
                // Asserts are summed over every result, failed ones included.
                assertCount += result.AssertCount;
            }
            stopwatch.Stop();
            results.SuccessCount = successCount;
            results.FailureCount = failureCount;
            results.AssertCount = assertCount;
            // Wall-clock milliseconds for the whole loop, not the sum of per-test durations.
            results.Duration = stopwatch.Elapsed.TotalMilliseconds;
            return results;
        }

        /// <summary>
        /// Set by Load, either from the metadata or from the first loading problem detected; Run
        /// and RunAll do not change it.
        /// </summary>
        public Exception LastException { get; private set; }
    }
}
