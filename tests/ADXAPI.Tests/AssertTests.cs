/*
 * Checks each assert of the test file format, once where it should pass and once where it should
 * fail. Run wraps the given asserts in a single test 't' whose fake output 'main' always holds the
 * same head, placeholder and a foot of "end", followed by any fake error nodes. Each theory case
 * compares the expected flag with the result's Success and shows its ErrorMessage when they
 * differ.
 */
using Xunit;

namespace ADXAPI.Tests
{
    /// <summary>
    /// Each assert once passing and once failing, against fake outputs
    /// </summary>
    public class AssertTests
    {
        /// <summary>
        /// Head holds one link tag, so a head assert sees href='a.css' but not "One".
        /// </summary>
        private const string Head = "<head><![CDATA[<link rel='stylesheet' href='a.css' />]]></head>";
        /// <summary>
        /// The placeholder holds two li nodes, "One" with classes 'x one' and "Two" with class 'x'.
        /// So //li gives 2 nodes, //li[1] is "One", and only the second node has a class exactly
        /// equal to 'x'.
        /// </summary>
        private const string Placeholder = "<placeholder><![CDATA[<ul><li class='x one'>One</li><li class='x'>Two</li></ul>]]></placeholder>";

        /// <summary>
        /// fakeErrors and asserts are spliced in as raw text, so each must be a well-formed XML
        /// fragment; a literal '&lt;' inside them has to be written as &amp;lt;.
        /// </summary>
        private static ITestResult Run(string fakeErrors, string asserts)
        {
            var tester = TestProject.LoadTests(TestProject.Sample("sample-adc"), "<tests><units><test id='t'><asserts>" + asserts +
                "</asserts><fake_output id='main'>" + Head + Placeholder + "<foot>end</foot>" + fakeErrors + "</fake_output></test></units></tests>");
            // The flag is set between loading and running; every case below expects the asserts to
            // see the fake output defined in Run.
            tester.TestAgainstFake = true;
            return tester.Run("t");
        }

        /// <summary>
        /// The whole-output cases show two things: assert_not_match 'end$' fails because the output
        /// ends with the foot text "end", and a page absent from the fake output counts as empty.
        /// For select_nodes, every selected node must pass, matched against its markup: on //li,
        /// assert_equals "One" fails because of "Two", and assert_contains "class" passes. An
        /// unknown 'is' value such as 'above' makes assert_count fail.
        /// </summary>
        [Theory]
        [InlineData(true, "<assert_output id='main' />")]
        [InlineData(false, "<assert_not_output id='main' />")]
        [InlineData(true, "<assert_not_empty />")]
        [InlineData(false, "<assert_empty />")]
        [InlineData(true, "<assert_match>li class</assert_match>")]
        [InlineData(false, "<assert_not_match>end$</assert_not_match>")]
        [InlineData(true, "<placeholder><assert_contains insensitive='true'>ONE</assert_contains></placeholder>")]
        [InlineData(false, "<head><assert_contains>One</assert_contains></head>")]
        [InlineData(true, "<foot><assert_equals>end</assert_equals></foot>")]
        [InlineData(false, "<foot><assert_not_equals>end</assert_not_equals></foot>")]
        [InlineData(true, "<head><assert_match>href='a\\.css'</assert_match></head>")]
        [InlineData(false, "<head><assert_not_match>a\\.css</assert_not_match></head>")]
        [InlineData(true, "<page><assert_empty /></page>")]
        [InlineData(false, "<head><assert_empty /></head>")]
        [InlineData(true, "<placeholder><select_nodes xPath='//li'><assert_count value='2' /><assert_count is='different' value='3' />" +
            "<assert_count is='lowerThan' value='3' /><assert_count is='lowerOrEqualThan' value='2' />" +
            "<assert_count is='greatherThan' value='1' /><assert_count is='greatherOrEqualThan' value='2' /></select_nodes></placeholder>")]
        [InlineData(false, "<placeholder><select_nodes xPath='//li'><assert_count is='lowerThan' value='2' /></select_nodes></placeholder>")]
        [InlineData(false, "<placeholder><select_nodes xPath='//li'><assert_count is='above' value='1' /></select_nodes></placeholder>")]
        [InlineData(true, "<placeholder><select_nodes xPath='//ul'><assert_exist /></select_nodes></placeholder>")]
        [InlineData(false, "<placeholder><select_nodes xPath='//table'><assert_exist /></select_nodes></placeholder>")]
        [InlineData(true, "<placeholder><select_nodes xPath='//li[1]'><assert_equals>One</assert_equals></select_nodes></placeholder>")]
        [InlineData(false, "<placeholder><select_nodes xPath='//li'><assert_equals>One</assert_equals></select_nodes></placeholder>")]
        [InlineData(true, "<placeholder><select_nodes xPath='//li'><assert_contains>class</assert_contains></select_nodes></placeholder>")]
        [InlineData(false, "<placeholder><select_nodes xPath='//li'><assert_contains>One</assert_contains></select_nodes></placeholder>")]
        [InlineData(true, "<placeholder><select_nodes xPath='//li'><assert_match>^&lt;li class='x</assert_match></select_nodes></placeholder>")]
        [InlineData(false, "<placeholder><select_nodes xPath='//li'><assert_not_match>class</assert_not_match></select_nodes></placeholder>")]
        [InlineData(true, "<placeholder><select_nodes xPath='//li[2]'><assert_has_attr name='class' value='x' /></select_nodes></placeholder>")]
        [InlineData(false, "<placeholder><select_nodes xPath='//li'><assert_has_attr name='class' value='x' /></select_nodes></placeholder>")]
        [InlineData(true, "<placeholder><select_nodes xPath='//li'><assert_has_attr name='class' contains='x' /></select_nodes></placeholder>")]
        [InlineData(false, "<placeholder><select_nodes xPath='//li'><assert_has_attr name='class' contains='one' /></select_nodes></placeholder>")]
        public void Asserts(bool success, string asserts)
        {
            // An empty string adds no error nodes, so only the assert under test decides the
            // result.
            var result = Run("", asserts);

            Assert.True(success == result.Success, result.ErrorMessage);
        }

        /// <summary>
        /// An assert_error without a code passes on any error, while a coded one needs that code
        /// among the errors. assert_not_error fails on any error, here a scriptingError.
        /// </summary>
        [Theory]
        [InlineData(true, "<error code='missingFile' />", "<assert_error />")]
        [InlineData(false, "", "<assert_error />")]
        [InlineData(true, "<error code='noOutput' /><error code='missingFile' />", "<assert_error code='missingFile' />")]
        [InlineData(false, "<error code='noOutput' />", "<assert_error code='missingFile' />")]
        [InlineData(true, "", "<assert_not_error />")]
        [InlineData(false, "<error code='scriptingError'>Cannot evaluate</error>", "<assert_not_error />")]
        public void AssertsErrors(bool success, string fakeErrors, string asserts)
        {
            var result = Run(fakeErrors, asserts);

            Assert.True(success == result.Success, result.ErrorMessage);
        }
    }
}
