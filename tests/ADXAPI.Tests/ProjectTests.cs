/*
 * Loads project folders into ADXMeta and the tests generated by Tester. The root element of
 * config.xml sets the project type: control gives ADC and page gives ADP. The checks run in order
 * from the folder down to the root element, and each failure leaves its own message in
 * LastException.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace ADXAPI.Tests
{
    public class ProjectTests
    {
        [Fact]
        public void LoadsTheSampleAdcAndAdp()
        {
            var adc = TestProject.Load(TestProject.Sample("sample-adc"));
            Assert.Equal(ProjectType.ADC, adc.ProjectType);
            Assert.Equal(Path.Combine(adc.ProjectPath, "config.xml"), adc.ConfigPath);
            Assert.Equal("control", adc.Config.DocumentElement.Name);

            Assert.Equal(ProjectType.ADP, TestProject.Load(TestProject.Sample("sample-adp")).ProjectType);
        }

        [Fact]
        public void LoadReportsWhatIsWrong()
        {
            var meta = new ADXMeta();
            // The same meta is reused for every case, and each failed Load replaces LastException.
            // The expected order of checks is folder, config.xml, valid XML, then root name.
            Assert.False(meta.Load(Path.Combine(Path.GetTempPath(), "no-such-project")));
            Assert.Contains("project folder", meta.LastException.Message);
            Assert.False(meta.Load(TestProject.Create("readme.txt", "")));
            Assert.Contains("config.xml", meta.LastException.Message);
            Assert.False(meta.Load(TestProject.Create("config.xml", "<control>")));
            Assert.Contains("not a valid XML", meta.LastException.Message);
            Assert.False(meta.Load(TestProject.Create("config.xml", "<survey />")));
            Assert.Contains("`control` (ADC) or `page` (ADP)", meta.LastException.Message);

            // A tester over a meta that failed to load does not load either, and it reports the
            // very same exception object.
            var tester = new Tester(meta);
            Assert.False(tester.Load());
            Assert.Same(meta.LastException, tester.LastException);
        }

        [Fact]
        public void GeneratesTestsFromTheConstraintsAndOutputs()
        {
            var tester = new Tester(TestProject.Load(TestProject.Sample("sample-adc")));
            Assert.True(tester.Load(), tester.LastException?.Message);

            // single and multiple questions (open is false) times the outputs main and fallback, two tests each
            Assert.Equal(8, tester.Tests.Count);
            Assert.Contains(tester.Tests, test => test.Id == "auto_test_not_error_main_with_single");
            Assert.Contains(tester.Tests, test => test.Id == "auto_test_not_empty_fallback_with_multiple");
            var results = tester.RunAll();
            Assert.Equal(8, results.SuccessCount);
            Assert.Equal("auto", results.TestFileName);
        }

        [Fact]
        public void GenerationNeedsAQuestionsConstraint()
        {
            // The config has outputs but no constraints, and generation refuses to run without a
            // questions constraint.
            string project = TestProject.Create("config.xml",
                "<control><info><name>x</name></info><outputs><output id='main' /></outputs></control>");
            var tester = new Tester(TestProject.Load(project));

            Assert.False(tester.Load());
            Assert.Equal("Constraints on questions is required", tester.LastException.Message);
        }
    }
}
