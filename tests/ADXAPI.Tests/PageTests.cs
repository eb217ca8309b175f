/*
 * Renders ADP pages and ADC outputs through ADXEngine: errors for each Askia tag a page lacks, and
 * interview pages built after LoadADX, LoadFixture and UpdateInterview. The fixture has to be
 * loaded before posting answers can succeed.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace ADXAPI.Tests
{
    public class PageTests
    {
        [Fact]
        public void RunsTheSampleAdpTestFile()
        {
            string project = TestProject.Sample("sample-adp");
            var tester = TestProject.LoadTestFile(project, Path.Combine(project, "tests", "units", "tests.xml"));

            var results = tester.RunAll();
            TestProject.AssertAllPassed(results);
        }

        [Fact]
        public void ReportsEachMissingAskiaTag()
        {
            string project = TestProject.Create(
                "config.xml", "<page><outputs><output id='main'><content fileName='main.html' type='html' mode='static' position='placeholder' /></output></outputs></page>",
                "resources/static/main.html", "<html><body><p>no tags</p></body></html>");
            var engine = new ADXEngine(TestProject.Load(project), ADXEngine.Mode.Default);
            engine.LoadADX();

            var render = engine.Render();
            // Five errors are expected, one for each absent tag and in this order. The HTML is
            // left exactly as written.
            Assert.Equal(new[] { "missingAskiaHeadTag", "missingAskiaFormTag", "missingAskiaFormCloseTag", "missingAskiaQuestionsTag", "missingAskiaFootTag" },
                render.Errors.Select(error => Tester.ErrorTypeToString(error.Type)));
            Assert.Equal("<html><body><p>no tags</p></body></html>", render.Html);
        }

        [Fact]
        public void RendersThePostedAnswersInTheInterviewPage()
        {
            var engine = new ADXEngine(TestProject.Load(TestProject.Sample("sample-adp")), ADXEngine.Mode.Default);
            Assert.True(engine.LoadADX());
            Assert.True(engine.LoadFixture("two-questions.xml"));
            // Answers are keyed by input name, "U" followed by the question id. The answer's '&'
            // must come out HTML-encoded in the input's value.
            Assert.True(engine.UpdateInterview(new Dictionary<string, string> { { "U2", "Paris & Lyon" } }));

            var render = engine.RenderInterviewPage();
            Assert.StartsWith("<form method=\"post\">", render.Form);
            Assert.Contains("<input type=\"text\" name=\"U2\" id=\"U2\" value=\"Paris &amp; Lyon\" />", render.Form);
            Assert.Contains("<link rel=\"stylesheet\" type=\"text/css\" href=\"resources/static/default.css\" />", render.Html);
            Assert.Empty(render.Errors);
        }

        [Fact]
        public void WrapsAnAdcOutputInTheInterviewPage()
        {
            var engine = new ADXEngine(TestProject.Load(TestProject.Sample("sample-adc")), ADXEngine.Mode.Default);
            engine.LoadADX();
            // Without a fixture there is no questionnaire, so posting answers fails and sets
            // LastException. The same call succeeds once single.xml is loaded.
            Assert.False(engine.UpdateInterview(new Dictionary<string, string> { { "U1", "yes" } }));
            Assert.NotNull(engine.LastException);
            Assert.True(engine.LoadFixture("single.xml"));
            Assert.True(engine.UpdateInterview(new Dictionary<string, string> { { "U1", "yes" } }));

            // The output 'main' is wrapped in a full page: a head with its link, a form ending in
            // a Next button, and a body closed after a script.
            var render = engine.RenderInterviewPage("main");
            Assert.StartsWith("<html><head><link ", render.Html);
            Assert.Contains("value=\"yes\"", render.Form);
            Assert.EndsWith("<input type=\"submit\" value=\"Next\" /></form>", render.Form);
            Assert.EndsWith("</script></body></html>", render.Html);
        }
    }
}
