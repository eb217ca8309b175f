/*
 * Loads test files that use fixtures, cases, ignore flags and malformed content, against a
 * one-output ADC project. The rendered paragraph shows the color property and the current
 * question's shortcut. Which fixture or property applies can therefore be read from the
 * placeholder text.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace ADXAPI.Tests
{
    public class TestFileTests
    {
        private static string Project()
        {
            // The Interview stub matches the attribute named by CurrentQuestion.Shortcut
            // case-insensitively, so one.xml renders "Q1". The class comes from the property
            // color, "red" unless a case sets it.
            return TestProject.Create(
                "config.xml", @"<control><outputs><output id='main'>
                    <content fileName='main.html' type='html' mode='dynamic' position='placeholder' />
                  </output></outputs>
                  <properties><property id='color'><value>red</value></property></properties></control>",
                "resources/dynamic/main.html", @"<p class='{%= CurrentADC.PropValue(""color"") %}'>{%= CurrentQuestion.Shortcut %}</p>",
                "tests/fixtures/one.xml", "<fixture><arrange><questionnaire><question id='1' shortcut='Q1' /></questionnaire></arrange></fixture>",
                "tests/fixtures/two.xml", "<fixture><arrange><questionnaire><question id='2' shortcut='Q2' /></questionnaire></arrange></fixture>",
                "tests/fixtures/case.xml", "<fixture><arrange><questionnaire><question id='9' shortcut='Q9' /></questionnaire></arrange></fixture>");
        }

        private static string Contains(string text)
        {
            return "<asserts><placeholder><assert_contains>" + text + "</assert_contains></placeholder></asserts>";
        }

        [Fact]
        public void LoadsFixturesCasesAndIgnore()
        {
            // A test without its own fixture takes the units' one.xml, and two.xml overrides it.
            // gone.xml is still expected to pass with "Q1", falling back to the units fixture.
            // 'cased' expands into one test per case, each described as "<case> in a test".
            var tester = TestProject.LoadTests(Project(), @"<tests>
              <units fixture='one.xml'>
                <test id='units_fixture'>" + Contains("Q1") + @"</test>
                <test id='test_fixture' fixture='two.xml'>" + Contains("Q2") + @"</test>
                <test id='missing_fixture' fixture='gone.xml'>" + Contains("Q1") + @"</test>
                <test id='ignored' ignore='true'>" + Contains("Q1") + @"</test>
                <test id='cased' description='in a test' cases='colors, base'><asserts><assert_not_error /></asserts></test>
              </units>
              <testCases>
                <cases id='base'>
                  <case description='Fixture first' fixture='case.xml'>" + Contains("Q9") + @"</case>
                  <case description='Wrong'>" + Contains("green") + @"</case>
                </cases>
                <cases id='colors' useCases='base'>
                  <case description='Blue'><arrange><property id='color' value='blue' /></arrange>" + Contains("blue") + @"</case>
                </cases>
              </testCases>
            </tests>");

            // colors uses base, whose cases come first; base, named again, is not taken twice
            Assert.Equal(new[] { "", "", "", "", "Fixture first in a test", "Wrong in a test", "Blue in a test" },
                tester.Tests.Select(test => test.Description));
            var results = tester.RunAll().ToList();
            // Seven results: index 3 is the ignored test, which is not run and counts as failed.
            // Index 5 is 'Wrong', which looks for "green" while the color stays "red".
            Assert.Equal(new[] { true, true, true, false, true, false, true }, results.Select(result => result.Success));
            Assert.False(results[3].WasRun);
            Assert.Contains("Expected the `placeholder` contains `green`", results[5].ErrorMessage);
        }

        [Fact]
        public void IgnoreOnTheUnitsIgnoresEachTest()
        {
            var tester = TestProject.LoadTests(Project(),
                "<tests><units ignore='true' fixture='one.xml'><test id='a'>" + Contains("Q1") + "</test></units></tests>");

            // An ignore flag on the units is kept on the tester and stops each of its tests from
            // running.
            Assert.True(tester.Ignore);
            Assert.False(tester.Run("a").WasRun);
        }

        [Fact]
        public void ReportsLoadErrors()
        {
            string project = Project();
            var tester = new Tester(TestProject.Load(project));
            string file = Path.Combine(project, "tests", "units", "tests.xml");
            // Only the folder is created, so the first Load finds no file. The file is written
            // next, once for each later case.
            Directory.CreateDirectory(Path.GetDirectoryName(file));

            // The expected order of checks is file, valid XML, a units node, then at least one
            // test.
            Assert.False(tester.Load(file));
            Assert.Contains("doesn't exist", tester.LastException.Message);
            File.WriteAllText(file, "<tests><units>");
            Assert.False(tester.Load(file));
            File.WriteAllText(file, "<tests><other /></tests>");
            Assert.False(tester.Load(file));
            Assert.Contains("Cannot found the 'units' node", tester.LastException.Message);
            File.WriteAllText(file, "<tests><units /></tests>");
            Assert.False(tester.Load(file));
            Assert.Contains("No unit tests found", tester.LastException.Message);

            // A test without asserts still loads. It fails only when it is run.
            File.WriteAllText(file, "<tests><units><test id='no_asserts' /></units></tests>");
            Assert.True(tester.Load(file));
            Assert.Equal("Missing 'asserts' node", tester.Run("no_asserts").ErrorMessage);
        }
    }
}
