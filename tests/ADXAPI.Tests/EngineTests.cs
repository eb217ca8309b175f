/*
 * Runs tests through Tester and ADXEngine on the sample ADC and on small projects written by
 * TestProject.Create. It covers how render errors are reported for each output, a test run through
 * an engine whose themes the caller set, and loads that fail and return false. Each project and
 * test file lives in its own temporary folder, so the tests share no files.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace ADXAPI.Tests
{
    public class EngineTests
    {
        [Fact]
        public void RunsTheSampleAdcTestFile()
        {
            string project = TestProject.Sample("sample-adc");
            var tester = TestProject.LoadTestFile(project, Path.Combine(project, "tests", "units", "tests.xml"));

            // the main output needs javascript, the fallback is taken without; a case's property beats the default
            var results = tester.RunAll();
            TestProject.AssertAllPassed(results);
            // The sample's tests.xml holds five tests with 16 asserts between them.
            Assert.Equal(5, results.SuccessCount);
            Assert.Equal(16, results.AssertCount);

            // An unknown id gives a failed result with a message; no exception is thrown.
            var unknown = tester.Run("nope");
            Assert.False(unknown.Success);
            Assert.Equal("Cannot found the test with the id 'nope'", unknown.ErrorMessage);
        }

        [Fact]
        public void ReportsTheRenderErrors()
        {
            // bad.html holds only script blocks, and the Interview stub rejects each of them.
            // Foo.Bar and the code block {% Dim i %} give scriptingError, the unknown property
            // gives missingProperty, and CurrentQuestion without a questionnaire gives
            // noQuestionnaire. Every failed block renders "", so the test expects an empty output.
            // The condition Browser.Version is not an expression the stub knows.
            string project = TestProject.Create(
                "config.xml", @"<control><outputs>
                  <output id='bad_condition' condition='Browser.Version'><content fileName='a.html' type='html' mode='static' position='placeholder' /></output>
                  <output id='static'><content fileName='a.html' type='html' mode='static' position='placeholder' /></output>
                  <output id='missing'><content fileName='gone.html' type='html' mode='dynamic' position='placeholder' /></output>
                  <output id='script'><content fileName='bad.html' type='html' mode='dynamic' position='placeholder' /></output>
                  <output id='nocontent' />
                </outputs></control>",
                "resources/static/a.html", "<p>static</p>",
                "resources/dynamic/bad.html", @"{%= Foo.Bar %}{% Dim i %}{%= CurrentADC.PropValue(""nope"") %}{%= CurrentQuestion.Caption %}");
            // The 'condition' test expects a failing output condition to raise
            // outputConditionError and fall through to 'static'. The other tests select a single
            // output each: a missing file gives missingFile, an output without content gives
            // missingContent, and an unknown output id gives noOutput.
            var tester = TestProject.LoadTests(project, @"<tests><units>
                <test id='condition'><asserts><assert_output id='static' /><assert_error code='outputConditionError' />
                  <placeholder><assert_equals>&lt;p&gt;static&lt;/p&gt;</assert_equals></placeholder></asserts></test>
                <test id='missing'><arrange><output id='missing' /></arrange><asserts><assert_error code='missingFile' /><assert_empty /></asserts></test>
                <test id='script'><arrange><output id='script' /></arrange><asserts><assert_error code='scriptingError' />
                  <assert_error code='missingProperty' /><assert_error code='noQuestionnaire' /><assert_empty /></asserts></test>
                <test id='nocontent'><arrange><output id='nocontent' /></arrange><asserts><assert_error code='missingContent' /></asserts></test>
                <test id='nooutput'><arrange><output id='nope' /></arrange><asserts><assert_error code='noOutput' /></asserts></test>
              </units></tests>");

            var results = tester.RunAll();
            TestProject.AssertAllPassed(results);
        }

        [Fact]
        public void RunsATestThroughTheCallersEngineWithItsThemes()
        {
            // The head and placeholder contents are dynamic. {%:= Theme.color %} is written as it
            // is, while {%= Theme.name %} is HTML-encoded, so "A & B" becomes "A &amp; B", written
            // &amp;amp; in the test XML. The static main.html is empty, yet the foot is expected
            // to hold the yield's result.
            string project = TestProject.Create(
                "config.xml", @"<control><outputs><output id='main'>
                  <content fileName='main.css' type='css' mode='dynamic' position='head' />
                  <content fileName='main.html' type='html' mode='dynamic' position='placeholder' />
                  <content fileName='main.html' type='html' mode='static' position='foot'><yield>&lt;i&gt;{%= Theme.name %}&lt;/i&gt;</yield></content>
                </output></outputs></control>",
                "resources/dynamic/main.css", "b { color: {%:= Theme.color %}; }",
                "resources/dynamic/main.html", "<b>{%= Theme.name %}</b>",
                "resources/static/main.html", "");
            var tester = TestProject.LoadTests(project, @"<tests><units><test id='themed'><asserts>
                <head><assert_equals>&lt;style type=""text/css""&gt;b { color: #f00; }&lt;/style&gt;</assert_equals></head>
                <placeholder><assert_equals>&lt;b&gt;A &amp;amp; B&lt;/b&gt;</assert_equals></placeholder>
                <foot><assert_equals>&lt;i&gt;A &amp;amp; B&lt;/i&gt;</assert_equals></foot>
              </asserts></test></units></tests>");
            // The engine is built by the caller so the themes set on it reach the test through
            // Run(engine).
            var engine = new ADXEngine(TestProject.Load(project), ADXEngine.Mode.Default);
            engine.SetTheme("color", "#f00");
            engine.SetTheme("name", "A & B");

            var result = tester.Tests.Single().Run(engine);
            Assert.True(result.Success, result.ErrorMessage);

            // without the caller's themes, the same test fails and RunAll counts it
            var results = tester.RunAll();
            Assert.Equal(0, results.SuccessCount);
            Assert.Equal(1, results.FailureCount);
        }

        [Fact]
        public void LoadsNothingWithoutAConfigOrAFixture()
        {
            // An ADXMeta that was never loaded gives false on LoadADX, with no project to read.
            Assert.False(new ADXEngine(new ADXMeta(), ADXEngine.Mode.Default).LoadADX());

            var engine = new ADXEngine(TestProject.Load(TestProject.Sample("sample-adc")), ADXEngine.Mode.Default);
            // A fixture that is missing gives false, and LastException names the file.
            Assert.False(engine.LoadFixture("gone.xml"));
            Assert.Contains("gone.xml", engine.LastException.Message);
        }
    }
}
