/*
 * Runs one declarative XML test against a rendered ADX output and reports pass or fail with a
 * message, duration and assertion count. The constructor reads the test node's attributes and its
 * arrange, asserts and fake_output children, optionally merged with a shared case and a fixture,
 * and stores setup errors instead of throwing them. Run picks or builds an engine, applies the
 * arrange nodes in a fixed order, renders, then walks the assert tree. The assert methods share
 * the render, the running assert count and the error message held in instance fields, and every
 * walker stops at its first failing check.
 */
using AskiaCore;
using HtmlAgilityPack;
using System;
using System.Diagnostics;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml;

namespace ADXAPI
{
    public class Test: ITest, IExceptionnable
    {
        #region Const
        /// <summary>
        /// Element names recognised in asserts nodes. Matching is exact and case-sensitive, and the
        /// switches skip unknown names without counting them or failing.
        /// </summary>
        private const string ASSERT_OUTPUT = "assert_output";
        private const string ASSERT_OUTPUT_NOT = "assert_not_output";
        private const string ASSERT_EMPTY = "assert_empty";
        private const string ASSERT_NOT_EMPTY = "assert_not_empty";
        private const string ASSERT_MATCH = "assert_match";
        private const string ASSERT_NOT_MATCH = "assert_not_match";
        private const string ASSERT_ERROR = "assert_error";
        private const string ASSERT_NOT_ERROR = "assert_not_error";
        /// <summary>
        /// page, head, placeholder and foot are not assertions themselves but section containers
        /// whose children are checked against one part of the render.
        /// </summary>
        private const string ASSERT_PAGE = "page";
        private const string ASSERT_HEAD = "head";
        private const string ASSERT_PLACEHOLDER = "placeholder";
        private const string ASSERT_FOOT = "foot";
        private const string ASSERT_CONTAINS = "assert_contains";
        private const string ASSERT_NOT_CONTAINS = "assert_not_contains";
        private const string ASSERT_EQUALS = "assert_equals";
        private const string ASSERT_NOT_EQUALS = "assert_not_equals";
        /// <summary>
        /// select_nodes carries an xPath attribute; its children, named by the constants below,
        /// check the HTML nodes that the query selects.
        /// </summary>
        private const string ASSERT_SELECT_NODES = "select_nodes";
        private const string ASSERT_COUNT = "assert_count";
        private const string ASSERT_EXIST = "assert_exist";
        private const string ASSERT_NOT_EXIST = "assert_not_exist";
        private const string ASSERT_HAS_ATTR = "assert_has_attr";
        private const string ASSERT_HAS_NOT_ATTR = "assert_has_not_attr";
        #endregion

        #region Fields

        /// <summary>
        /// Set once by the constructor. The XmlNode fields stay null when the test definition has
        /// no child of that name.
        /// </summary>
        private readonly IADXMeta _meta;
        /// <summary>
        /// Fixture applied before the test's own arrange. It is replaced by the one FixtureHelper
        /// resolves from the definition when that lookup returns a node.
        /// </summary>
        private readonly XmlNode _fixture;
        private readonly XmlNode _arrangeNode;
        private readonly XmlNode _assertsNode;
        /// <summary>
        /// fake_output child. It is used only when TestAgainstFake is true, to build an engine from
        /// it instead of the default engine.
        /// </summary>
        private readonly XmlNode _fakeNode;
        /// <summary>
        /// Optional shared case. Its description is prefixed to the test's, its fixture and arrange
        /// run before the test's, and its asserts run first.
        /// </summary>
        private readonly ICase _case;
        #endregion

        #region Properties

        public string Id { get; private set; }
        public string Description { get; private set; }
        public bool TestAgainstFake { get; set; }
        /// <summary>
        /// When true, Run returns a result without loading, arranging or rendering anything.
        /// </summary>
        public bool Ignore { get; set; }
        #endregion

        /// <summary>
        /// A malformed definition does not throw here: a missing id or missing asserts is kept in
        /// LastException and reported by Run as a failed result. When several children share a
        /// name, later ones overwrite earlier ones, so only the last arrange, asserts or
        /// fake_output node is used.
        /// </summary>
        public Test(IADXMeta meta, XmlNode fixture, XmlNode definition, ICase @case = null, bool testAgainstFake = false, bool ignore = false)
        {
            // Id and Description start empty, so a missing attribute leaves them empty rather than
            // null.
            Id = "";
            Description = "";
            _meta = meta;
            TestAgainstFake = testAgainstFake;
            // Without an id the exception is recorded but construction continues, so Description
            // and the child nodes are still read.
            if (definition.Attributes != null && definition.Attributes["id"] != null) 
                Id = definition.Attributes["id"].Value; 
            else
                LastException = new Exception("Missing 'id' attribute on 'test' node");

            if (definition.Attributes != null && definition.Attributes["description"] != null)
                Description = definition.Attributes["description"].Value;

            // bool.TryParse writes false when the text does not parse, so an ignore attribute such
            // as "yes" overrides a true argument with false. Only "true" or "false", in any letter
            // case, are honoured.
            if (definition.Attributes != null && definition.Attributes["ignore"] != null)
                bool.TryParse(definition.Attributes["ignore"].Value, out ignore);

            Ignore = ignore;
            _case = @case;
            // The case description comes first, separated by a space; for a case "Login" and a
            // test "empty name" the result is "Login empty name".
            if (_case != null)
                Description = _case.Description + " " + Description;
            _fixture = fixture;
            // Resolved from the definition independently of the case; when it returns a node, that
            // fixture replaces the one passed in.
            XmlNode fix = FixtureHelper.GetFixture(meta, definition);
            if (fix != null)
                _fixture = fix;
            // Only direct children are scanned, by exact element name; comments and other elements
            // fall through the switch.
            for (int i=0; i < definition.ChildNodes.Count; i++)
            {
                switch (definition.ChildNodes[i].Name)
                {
                    case "arrange":
                        _arrangeNode = definition.ChildNodes[i];
                        break;
                    case "asserts":
                        _assertsNode = definition.ChildNodes[i];
                        break;
                    case "fake_output":
                        _fakeNode = definition.ChildNodes[i];
                        break;
                }
            }
            // The test is valid with its own asserts node, or otherwise when the case supplies
            // one; the setup error is recorded only when neither exists.
            if (_assertsNode != null)
                return;
            if (_case == null || _case.AssertsNode == null)
                LastException = new Exception("Missing 'asserts' node");
        }
        /// <summary>
        /// Produces one result per call. The assert count and error message are reset at the start,
        /// so a Test can be run again, while the engine and render fields keep the latest run's
        /// values. Ignored and invalid tests return before any timing or engine work, so they
        /// report zero duration and zero asserts.
        /// </summary>
        public ITestResult Run(IADXEngine engine = null)
        {
            // The ignore check comes before the setup-error check, so an ignored test is returned
            // before any recorded setup error is looked at.
            if (Ignore)
                return new TestResult(this);
            if (LastException != null)
                return new TestResult(this, false, LastException.Message, 0, 0);
            // Timing covers engine creation, loading, arranging, rendering and every assertion.
            Stopwatch stopwatch = new Stopwatch();
            stopwatch.Start();
            _assertCount = 0;
            _errorMessage = "";
            // Engine choice: the fake output wins when requested and present; otherwise the
            // caller's engine is reused, and a default engine is built only when none is passed.
            // TestAgainstFake without a fake_output node falls back to these two.
            if (TestAgainstFake && _fakeNode != null) 
                _adxEngine = new ADXEngine(_meta, _fakeNode);
            else if (engine == null)
                _adxEngine = new ADXEngine(_meta, ADXEngine.Mode.Default);
            else
                _adxEngine = engine;
            // LoadADX runs before arrange and render on every path, including a reused engine.
            _adxEngine.LoadADX();
            // outputId starts empty and is handed by reference through every arrange step; its
            // final value is passed to Render.
            string outputId = "";
            Arrange(ref outputId);
            _adxRender = _adxEngine.Render(outputId);
            bool success = false;
            // A null render means the engine failed. The test fails without running asserts, and
            // the engine's last exception message and stack trace are appended when there is one.
            if (_adxRender == null)
            {
                _errorMessage = "An exception occurred during the test.";
                if (_adxEngine.LastException != null)
                {
                    _errorMessage += "\r\n" + _adxEngine.LastException.Message;
                    _errorMessage += "\r\n" + _adxEngine.LastException.StackTrace;
                }
            }
            else
            {
                // Asserts writes _errorMessage only on failure; the outputs below are appended to
                // that message to show what was actually rendered.
                success = Asserts();
                if (!success)
                {
                    // ADP projects show the whole page HTML. Other project types show only the
                    // non-blank head, placeholder and foot sections, or a no-output marker when
                    // all three are blank.
                    if (_meta.ProjectType == ProjectType.ADP)
                    {
                        _errorMessage += "\r\n==== OUTPUTS ====";
                        _errorMessage += "\r\nPage:\r\n" + _adxRender.Html + "\r\n";
                    }
                    else
                    {
                        string outputs = "";
                        if (!string.IsNullOrWhiteSpace(_adxRender.Header))
                            outputs = "\r\nHead section:\r\n" + _adxRender.Header;
                        if (!string.IsNullOrWhiteSpace(_adxRender.Placeholder))
                            outputs += "\r\nPlaceholder section:\r\n" + _adxRender.Placeholder;
                        if (!string.IsNullOrWhiteSpace(_adxRender.Footer))
                            outputs += "\r\nFoot section:\r\n" + _adxRender.Footer;
                        if (!string.IsNullOrWhiteSpace(outputs))
                        {
                            _errorMessage += "\r\n==== OUTPUTS ====";
                            _errorMessage += outputs;
                        }
                        else
                        {
                            _errorMessage += "\r\n==== NO OUTPUT ====";
                        }
                    }
                }
                // The render's own error message is appended whether the asserts passed or failed,
                // so a successful result can still carry text.
                if (!string.IsNullOrEmpty(_adxRender.ErrorMessage))
                    _errorMessage += "\r\n==== LAST ERROR ====\r\n" + _adxRender.ErrorMessage;
            }
            stopwatch.Stop();
            return new TestResult(this, success, _errorMessage, stopwatch.Elapsed.TotalMilliseconds, _assertCount);
        }
        /// <summary>
        /// Each step receives the outputId left by the previous one. The order is case fixture,
        /// test fixture, case arrange, then the test's own arrange, so the test's own nodes are
        /// applied last.
        /// </summary>
        private void Arrange(ref string outputId)
        {
            ArrangeWithFixture(ref outputId);
            if (_case != null && _case.ArrangeNode != null)
                Arrange(_case.ArrangeNode, ref outputId);
            if (_arrangeNode != null)
                Arrange(_arrangeNode, ref outputId);
        }
        /// <summary>
        /// All arrange work is delegated to the engine, which Run must already have assigned.
        /// </summary>
        private void Arrange(XmlNode arrange, ref string outputId)
        {
            _adxEngine.Arrange(arrange, ref outputId);
        }
        private void ArrangeWithFixture(ref string outputId)
        {
            // The case fixture is looked up by name through FixtureHelper and applied before the
            // test's fixture; a null lookup result is skipped.
            if (_case != null && !string.IsNullOrEmpty(_case.Fixture))
            {
                XmlNode arrange = FixtureHelper.GetArrangeNode(_meta, _case.Fixture, false);
                if (arrange != null)
                    Arrange(arrange, ref outputId);
            }
            if (_fixture == null)
                return;
            // Only the first direct arrange child of the fixture is used; a fixture without one
            // adds nothing.
            XmlNode arrangeFixture = _fixture.ChildNodes.Cast<XmlNode>().FirstOrDefault(node => node.Name == "arrange");
            if (arrangeFixture == null)
                return;
            Arrange(arrangeFixture, ref outputId);
        }
        /// <summary>
        /// Case asserts run first and end the check on failure; the test's asserts then decide the
        /// result. When the test has no asserts node the case result stands. With neither node the
        /// result is false, but the constructor already blocks that situation through
        /// LastException.
        /// </summary>
        private bool Asserts()
        {
            bool success = false;
            if (_case != null && _case.AssertsNode != null)
            {
                success = Asserts(_case.AssertsNode);
                if (!success)
                    return false;
            }
            if (_assertsNode != null)
                success = Asserts(_assertsNode);

            return success;
        }
        /// <summary>
        /// Walks direct children in document order and returns false at the first failing
        /// assertion, so later ones are neither run nor counted. Unknown element names are skipped,
        /// and an asserts node with no known children passes.
        /// </summary>
        private bool Asserts(XmlNode assertsNode)
        {
            for (int i = 0; i < assertsNode.ChildNodes.Count; i++)
            {
                switch (assertsNode.ChildNodes[i].Name)
                {
                    case ASSERT_OUTPUT:
                    case ASSERT_OUTPUT_NOT:
                        if(!AssertOutput(assertsNode.ChildNodes[i])) return false;
                        break;
                    case ASSERT_EMPTY:
                    case ASSERT_NOT_EMPTY:
                        if (!AssertEmpty(assertsNode.ChildNodes[i])) return false;
                        break;
                    case ASSERT_MATCH:
                    case ASSERT_NOT_MATCH:
                        if (!AssertMatch(assertsNode.ChildNodes[i])) return false;
                        break;
                    case ASSERT_ERROR:
                    case ASSERT_NOT_ERROR:
                        if (!AssertError(assertsNode.ChildNodes[i])) return false;
                        break;
                    case ASSERT_PAGE:
                    case ASSERT_HEAD:
                    case ASSERT_PLACEHOLDER:
                    case ASSERT_FOOT:
                        if (!AssertsBySection(assertsNode.ChildNodes[i])) return false;
                        break;
                }
            }
            return true;
        }
        /// <summary>
        /// Compares the id attribute with the render's OutputId by exact ordinal string equality; a
        /// missing id fails the assertion with its own message.
        /// </summary>
        private bool AssertOutput(XmlNode assertNode)
        {
            _assertCount++;
            if (assertNode.Attributes == null || assertNode.Attributes["id"] == null)
            {
                _errorMessage = "`"+ assertNode.Name + "` require an `id` attribute";
                return false;
            }
            string outputId = assertNode.Attributes["id"].Value;
            if (assertNode.Name == ASSERT_OUTPUT_NOT)
            {
                if (outputId != _adxRender.OutputId)
                    return true;
                _errorMessage = "Expected output id different than `" + outputId + "` but was equal";
                return false;
            }
            if (outputId == _adxRender.OutputId)
                return true;
            _errorMessage = "Expected output id `" + outputId + "` but was `" + _adxRender.OutputId + "`";
            return false;
        }
        /// <summary>
        /// Whole-output emptiness: the output is empty only when head, placeholder and foot are all
        /// null or whitespace. The page HTML is not considered here.
        /// </summary>
        private bool AssertEmpty(XmlNode assertNode)
        {
            _assertCount++;
            bool empty = string.IsNullOrWhiteSpace(_adxRender.Header) && string.IsNullOrWhiteSpace(_adxRender.Placeholder) && string.IsNullOrWhiteSpace(_adxRender.Footer);
            if (assertNode.Name == ASSERT_EMPTY)
            {
                if (empty)
                    return true;
                _errorMessage = "Expected empty but contains:";
                if (_adxRender.Header != "")
                    _errorMessage += "\r\nHead:\r\n`" + _adxRender.Header + "`";
                if (_adxRender.Placeholder != "")
                    _errorMessage += "\r\nPlaceholder:\r\n`" + _adxRender.Placeholder + "`";
                if (_adxRender.Footer != "")
                    _errorMessage += "\r\nFoot:\r\n`" + _adxRender.Footer + "`";
                return false;
            }
            if (!empty)
                return true;
            _errorMessage = "Expected a non-empty output but was empty.";
            return false;
        }
        /// <summary>
        /// Whole-output regex, with the element's text as the pattern. assert_match passes when any
        /// of head, placeholder or foot matches, and assert_not_match passes only when none of them
        /// matches.
        /// </summary>
        private bool AssertMatch(XmlNode assertNode)
        {
            _assertCount++;
            bool insensitive = false;
            if (assertNode.Attributes != null && assertNode.Attributes["insensitive"] != null)
                bool.TryParse(assertNode.Attributes["insensitive"].Value, out insensitive);
            string pattern = assertNode.InnerText;
            // The insensitive form adds Multiline along with IgnoreCase, so ^ and $ match at line
            // breaks only there; the sensitive form uses default options. An invalid pattern
            // throws from the Regex constructor and is not caught in this method.
            Regex rg = insensitive ? new Regex(pattern, RegexOptions.IgnoreCase | RegexOptions.Multiline) : new Regex(pattern);
            if(assertNode.Name == ASSERT_MATCH)
            {
                if(rg.IsMatch(_adxRender.Header))
                    return true;
                if (rg.IsMatch(_adxRender.Placeholder))
                    return true;
                if (rg.IsMatch(_adxRender.Footer))
                    return true;
                _errorMessage = "Expected output match the pattern `" + pattern + "` but was not found";
                return false;
            }
            if (!rg.IsMatch(_adxRender.Header) && !rg.IsMatch(_adxRender.Placeholder) && !rg.IsMatch(_adxRender.Footer))
                return true;
            _errorMessage = "Expected output not match the pattern `" + pattern + "` but at least one match.";
            return false;
        }
        /// <summary>
        /// Errors are compared through the string Tester.ErrorTypeToString gives for each error
        /// type. With a code attribute, assert_error passes when any error has that code, and the
        /// failure message names only the first error.
        /// </summary>
        private bool AssertError(XmlNode assertNode)
        {
            _assertCount++;
            IError firstError = _adxRender.Errors.FirstOrDefault();
            if (assertNode.Name == ASSERT_ERROR)
            {
                if (assertNode.Attributes != null && assertNode.Attributes["code"] != null)
                {
                    string expected = assertNode.Attributes["code"].Value;
                    if (_adxRender.Errors.Select(error => Tester.ErrorTypeToString(error.Type)).Any(actual => expected == actual))
                        return true;
                    if (firstError != null)
                    {
                        _errorMessage = "Expected `"+ expected +"` error but was `" + Tester.ErrorTypeToString(firstError.Type) + "`";
                        return false;
                    }
                    _errorMessage = "Expected `"+ expected +"` error but was not triggered";
                    return false;
                }
                
                // Without a code, an error is assumed unless the render succeeded with an empty
                // error list, so a render with IsRendered false passes even with no error entries.
                if (_adxRender.IsRendered && _adxRender.Errors.Count == 0)
                {
                    _errorMessage = "Expected error but no error was triggered";
                    return false;
                }
      
                return true;
            }
            // assert_not_error passes only for a rendered output with no errors; the failure names
            // the first error's type when the list has one.
            if (_adxRender.IsRendered && _adxRender.Errors.Count == 0)
                return true;
            if (firstError != null)
            {
                _errorMessage = "Expected no error but the `" + Tester.ErrorTypeToString(firstError.Type) + "` error occurred";
                return false;
            }
            _errorMessage = "Expected no error but an error occurred";
            return false;
        }
        /// <summary>
        /// Picks one section's text once, then runs the nested checks against it in document order
        /// and stops at the first failure. page uses the full Html, and the other names use the
        /// matching render part.
        /// </summary>
        private bool AssertsBySection(XmlNode sectionNode)
        {
            string output;
            switch (sectionNode.Name)
            {
                case ASSERT_PAGE:
                    output = _adxRender.Html;
                    break;
                case ASSERT_HEAD:
                    output = _adxRender.Header;
                    break;
                case ASSERT_PLACEHOLDER:
                    output = _adxRender.Placeholder;
                    break;
                case ASSERT_FOOT:
                    output = _adxRender.Footer;
                    break;
                // Asserts only sends the four section names here; the empty fallback keeps output
                // assigned.
                default:
                    output = "";
                    break;
            }
            for (int i = 0; i < sectionNode.ChildNodes.Count; i++)
            {
                switch (sectionNode.ChildNodes[i].Name)
                {
                    case ASSERT_EMPTY:
                    case ASSERT_NOT_EMPTY:
                        if(!AssertEmpty(sectionNode.Name, output, sectionNode.ChildNodes[i]))             
                            return false;
                        break;
                    case ASSERT_CONTAINS:
                    case ASSERT_NOT_CONTAINS:
                        if (!AssertContains(sectionNode.Name, output, sectionNode.ChildNodes[i]))
                            return false;
                        break;
                    case ASSERT_EQUALS:
                    case ASSERT_NOT_EQUALS:
                        if (!AssertEquals(sectionNode.Name, output, sectionNode.ChildNodes[i]))
                            return false;
                        break;
                    case ASSERT_MATCH:
                    case ASSERT_NOT_MATCH:
                        if (!AssertMatch(sectionNode.Name, output, sectionNode.ChildNodes[i]))
                            return false;
                        break;
                    case ASSERT_SELECT_NODES:
                        if (!AssertsBySelectNodes(sectionNode.Name, output, sectionNode.ChildNodes[i]))
                            return false;
                        break;
                }
            }
            return true;
        }
        /// <summary>
        /// Section emptiness treats null and whitespace-only text as empty, so a section made of
        /// newlines passes assert_empty.
        /// </summary>
        private bool AssertEmpty(string sectionName, string output, XmlNode assertNode)
        {
            _assertCount++;
            bool empty = string.IsNullOrWhiteSpace(output);
            if (assertNode.Name == ASSERT_EMPTY)
            {
                if (empty)
                    return true;
                _errorMessage = "Expected empty `"+ sectionName + "` but contains:\r\n`" + output + "`";
                return false;
            }
            if (!empty)
                return true;
            _errorMessage = "Expected non-empty `"+ sectionName + "` but was empty.";
            return false;
        }
        /// <summary>
        /// Plain substring test on the section text; insensitive lowercases both sides with the
        /// invariant culture. Example: for a section "&lt;p&gt;Hello World&lt;/p&gt;" and the text
        /// "world", the check passes only with insensitive="true".
        /// </summary>
        private bool AssertContains(string sectionName, string output, XmlNode assertNode)
        {
            _assertCount++;
            bool insensitive = false;
            if (assertNode.Attributes != null && assertNode.Attributes["insensitive"] != null)
                bool.TryParse(assertNode.Attributes["insensitive"].Value, out insensitive);
            string textContain = assertNode.InnerText;
            if (assertNode.Name == ASSERT_CONTAINS)
            {
                if (insensitive)
                {
                    if (output.ToLowerInvariant().Contains(textContain.ToLowerInvariant()))
                        return true;
                }
                else if (output.Contains(textContain))
                    return true;
                _errorMessage = "Expected the `" + sectionName + "` contains `" + textContain + "` but was not found.\r\n`" + output + "`";
                return false;
            }
            if (insensitive)
            {
                if (!output.ToLowerInvariant().Contains(textContain.ToLowerInvariant()))
                    return true;
            }
            else if (!output.Contains(textContain))
                return true;
            _errorMessage = "Expected the `" + sectionName + "` not contains the `" + textContain + "` but was found.\r\n`" + output + "`";
            return false;
        }
        /// <summary>
        /// Exact whole-string comparison, ordinal unless insensitive. Nothing is trimmed, so
        /// surrounding whitespace in either the element's text or the section counts.
        /// </summary>
        private bool AssertEquals(string sectionName, string output, XmlNode assertNode)
        {
            _assertCount++;
            bool insensitive = false;
            if (assertNode.Attributes != null && assertNode.Attributes["insensitive"] != null)
                bool.TryParse(assertNode.Attributes["insensitive"].Value, out insensitive);
            string textEqual = assertNode.InnerText;
            if (assertNode.Name == ASSERT_EQUALS)
            {
                if (insensitive)
                {
                    if (output.ToLowerInvariant() == textEqual.ToLowerInvariant())
                        return true;
                }
                else if (output == textEqual)
                    return true;
                _errorMessage = "Expected the `" + sectionName + "` equals `" + textEqual + "` but was `" + output + "`";
                return false;
            }
            if (insensitive)
            {
                if (output.ToLowerInvariant() != textEqual.ToLowerInvariant())
                    return true;
            }
            else if (output != textEqual)
                return true;
            _errorMessage = "Expected the `" + sectionName + "` not equals `" + textEqual + "` but was equals";
            return false;
        }
        /// <summary>
        /// Same regex options as the whole-output version but tested against one section; IsMatch
        /// finds the pattern anywhere in the text unless it is anchored.
        /// </summary>
        private bool AssertMatch(string sectionName, string output, XmlNode assertNode)
        {
            _assertCount++;
            bool insensitive = false;
            if (assertNode.Attributes != null && assertNode.Attributes["insensitive"] != null)
                bool.TryParse(assertNode.Attributes["insensitive"].Value, out insensitive);
            string pattern = assertNode.InnerText;
            Regex rg = insensitive ? new Regex(pattern, RegexOptions.IgnoreCase | RegexOptions.Multiline) : new Regex(pattern);
            if (assertNode.Name == ASSERT_MATCH)
            {
                if (rg.IsMatch(output))
                    return true;
                _errorMessage = "Expected the `" + sectionName + "` match the pattern `" + pattern + "` but was `" + output + "`";
                return false;
            }
            if (!rg.IsMatch(output))
                return true;
            _errorMessage = "Expected the `" + sectionName + "` not match the pattern `" + pattern + "` but match is found in the output `" + output + "`";
            return false;
        }
        /// <summary>
        /// Parses the section as HTML and runs the XPath once, and each child check then works on
        /// that same selection. HtmlAgilityPack's SelectNodes returns null when nothing matches,
        /// and any exception from the query is caught and leaves htmlNodes null, so both cases
        /// reach the checks as a null selection.
        /// </summary>
        private bool AssertsBySelectNodes(string sectionName, string output, XmlNode selectNodes)
        {
            // Without xPath the whole select_nodes block fails before any child is checked, and
            // this failure does not add to the assert count.
            if (selectNodes.Attributes == null || selectNodes.Attributes["xPath"] == null)
            {
                _errorMessage = "select_nodes require the `xPath` attribute";
                return false;
            }
            string xPath = selectNodes.Attributes["xPath"].Value;
            HtmlDocument doc = new HtmlDocument();
            doc.LoadHtml(output);
            HtmlNodeCollection htmlNodes = null;
            try
            {
                htmlNodes = doc.DocumentNode.SelectNodes(xPath);
            }
            catch { }
            for (int i = 0; i < selectNodes.ChildNodes.Count; i++)
            {
                switch (selectNodes.ChildNodes[i].Name)
                {
                    case ASSERT_COUNT:
                        if(!AssertCount(sectionName, xPath, htmlNodes, selectNodes.ChildNodes[i]))
                            return false;
                        break;
                    case ASSERT_EXIST:
                    case ASSERT_NOT_EXIST:
                        if (!AssertExist(sectionName, xPath, htmlNodes, selectNodes.ChildNodes[i]))
                            return false;
                        break;
                    case ASSERT_EMPTY:
                    case ASSERT_NOT_EMPTY:
                        if (!AssertEmpty(sectionName, xPath, htmlNodes, selectNodes.ChildNodes[i]))
                            return false;
                        break;
                    case ASSERT_EQUALS:
                    case ASSERT_NOT_EQUALS:
                        if (!AssertEquals(sectionName, xPath, htmlNodes, selectNodes.ChildNodes[i]))
                            return false;
                        break;
                    case ASSERT_CONTAINS:
                    case ASSERT_NOT_CONTAINS:
                        if (!AssertContains(sectionName, xPath, htmlNodes, selectNodes.ChildNodes[i]))
                            return false;
                        break;
                    case ASSERT_MATCH:
                    case ASSERT_NOT_MATCH:
                        if (!AssertMatch(sectionName, xPath, htmlNodes, selectNodes.ChildNodes[i]))
                            return false;
                        break;
                    case ASSERT_HAS_ATTR:
                    case ASSERT_HAS_NOT_ATTR:
                        if (!AssertHasAttr(sectionName, xPath, htmlNodes, selectNodes.ChildNodes[i]))
                            return false;
                        break;
                }
            }

            return true;
        }
        /// <summary>
        /// A null selection counts as zero nodes. The comparator comes from the is attribute,
        /// defaults to equal, and must be spelled exactly as in the cases below. Example: three
        /// matched nodes with value="2" and is="greatherThan" give 3 &gt; 2 and pass, while
        /// is="lowerOrEqualThan" gives 3 &lt;= 2 and fails.
        /// </summary>
        private bool AssertCount(string sectionName, string xPath, HtmlNodeCollection htmlNodes, XmlNode assertNode)
        {
            _assertCount++;
            if (assertNode.Attributes == null || assertNode.Attributes["value"] == null)
            {
                _errorMessage = "Missing `value` in assert_count";
                return false;
            }
            // value must parse as an int; text such as "two" fails the assertion with its own
            // message.
            if (!int.TryParse(assertNode.Attributes["value"].Value, out int value))
            {
                _errorMessage = "Incorrect `value` in assert_count, expected a non-negative number";
                return false;
            }
            string comp = "equal";
            if (assertNode.Attributes["is"] != null)
                comp = assertNode.Attributes["is"].Value;
            int nodeCount = htmlNodes?.Count ?? 0;
            switch (comp)
            {
                case "equal":
                    if (nodeCount == value) return true;
                    _errorMessage =
                        "Expected the count `" + xPath + "` elements is equal to `" + value + "` in the section `" +
                        sectionName + "` but was `" + nodeCount + "`";
                    break;
                case "different":
                    if (nodeCount != value) return true;
                    _errorMessage =
                        "Expected the count `" + xPath + "` elements is different than `" + value +
                        "` in the section " + sectionName + "' but was equal";
                    break;
                case "lowerThan":
                    if (nodeCount < value) return true;
                    _errorMessage =
                        "Expected the count `" + xPath + "` elements is lower than `" + value +
                        "` in the section `" + sectionName + "` but actual was `" + nodeCount + "`";
                    break;
                case "lowerOrEqualThan":
                    if (nodeCount <= value) return true;
                    _errorMessage =
                        "Expected the count `" + xPath + "` elements is lower or equal than `" + value +
                        "` in the section `" + sectionName + "` but actual was `" + nodeCount + "`";
                    break;
                case "greatherThan":
                    if (nodeCount > value) return true;
                    _errorMessage =
                        "Expected the count `" + xPath + "` elements is greather than `" + value + "` in the section `" +
                        sectionName + "` but actual was `" + nodeCount + "`";
                    break;
                case "greatherOrEqualThan":
                    if (nodeCount >= value) return true;
                    _errorMessage =
                        "Expected the count `" + xPath + "` elements is greather or equal than `" + value +
                        "` in the section `" + sectionName + "` but actual was `" + nodeCount + "`";
                    break;
                // An unknown comparator fails the assertion. Like every failing comparison, it
                // breaks to the shared false return.
                default:
                    _errorMessage = "Incorrect comparator `" + comp + "` in assert_count";
                    break;
            }

            return false;
        }
        /// <summary>
        /// Existence means at least one selected node. A null selection, including one left by a
        /// query that threw, counts as none.
        /// </summary>
        private bool AssertExist(string sectionName, string xPath, HtmlNodeCollection htmlNodes, XmlNode assertNode)
        {
            _assertCount++;
            if (assertNode.Name == ASSERT_EXIST)
            {
                if (htmlNodes != null && htmlNodes.Count > 0)
                    return true;
                _errorMessage = "Expected the `" + xPath + "` elements exists in the `" + sectionName + "` but was not found.";
                return false;
            }
            if (htmlNodes == null || htmlNodes.Count == 0)
                return true;
            _errorMessage = "Expected the `" + xPath + "` elements not exists in the `" + sectionName + "` but was found";
            return false;
        }
        /// <summary>
        /// Empty means no selected node has non-whitespace InnerHtml, and the first such node is
        /// kept for the message. A null or empty selection counts as empty, so assert_empty passes
        /// and assert_not_empty fails when nothing was selected.
        /// </summary>
        private bool AssertEmpty(string sectionName, string xPath, HtmlNodeCollection htmlNodes, XmlNode assertNode)
        {
            _assertCount++;
            bool empty = true;
            string valueFind = "";
            if (htmlNodes != null) 
                foreach (HtmlNode node in htmlNodes.Where(t => !string.IsNullOrWhiteSpace(t.InnerHtml)))
                {
                    valueFind = node.InnerHtml;
                    empty = false;
                    break;
                }
            if (assertNode.Name == ASSERT_EMPTY)
            {
                if (empty)
                    return true;
                _errorMessage = "Expected the `" + xPath + "` elements are empty in the `" + sectionName + "` but was `" + valueFind + "`";
                return false;
            }
            if (!empty)
                return true;
            _errorMessage = "Expected the `" + xPath + "` elements are not empty in the `" + sectionName + "` but at least one of them is empty";
            return false;
        }
        /// <summary>
        /// notFound stays true only when every selected node equals the text by OuterHtml or by
        /// InnerHtml. assert_equals therefore needs all nodes to match, and assert_not_equals
        /// passes when at least one differs. Example: for &lt;b&gt;Hi&lt;/b&gt; and the text "Hi",
        /// InnerHtml matches. An empty selection sets notFound to false, failing assert_equals and
        /// passing assert_not_equals.
        /// </summary>
        private bool AssertEquals(string sectionName, string xPath, HtmlNodeCollection htmlNodes, XmlNode assertNode)
        {
            _assertCount++;
            bool insensitive = false;
            if (assertNode.Attributes != null && assertNode.Attributes["insensitive"] != null)
                bool.TryParse(assertNode.Attributes["insensitive"].Value, out insensitive);
            string textEqual = assertNode.InnerText;
            string valueFind = "";
            bool noResult = htmlNodes == null || htmlNodes.Count == 0;
            bool notFound = true;
            if (!noResult)
            {
                // The first node that matches neither form is stored in valueFind for the message
                // and ends the loop.
                foreach (HtmlNode node in htmlNodes)
                {
                    string outerHtml = insensitive ? node.OuterHtml.ToLowerInvariant() : node.OuterHtml;
                    string innerHtml = insensitive ? node.InnerHtml.ToLowerInvariant() : node.InnerHtml;
                    string textEquals = insensitive ? textEqual.ToLowerInvariant() : textEqual;
                    if (outerHtml == textEquals || innerHtml == textEquals)
                        continue;
                    valueFind = node.OuterHtml;
                    notFound = false;
                    break;
                }
            }
            else
                notFound = false;
            if (assertNode.Name == ASSERT_EQUALS)
            {
                if (notFound)
                    return true;
                _errorMessage = "Expected the `" + xPath + "` elements in the `" + sectionName + "` are equals to `" + textEqual + "` but was `" + valueFind + "`";
                return false;
            }
            if (!notFound)
                return true;
            _errorMessage = "Expected the `" + xPath + "` elements in the `" + sectionName + "` are differents to `" + textEqual + "` but at least one of them is equal"; 
            return false;
        }
        /// <summary>
        /// Same all-nodes rule as the equals check, with substring tests. Every node must contain
        /// the text in its OuterHtml or InnerHtml for assert_contains to pass. assert_not_contains
        /// passes when one node lacks the text or when nothing is selected.
        /// </summary>
        private bool AssertContains(string sectionName, string xPath, HtmlNodeCollection htmlNodes, XmlNode assertNode)
        {
            _assertCount++;
            bool insensitive = false;
            if (assertNode.Attributes != null && assertNode.Attributes["insensitive"] != null)
                bool.TryParse(assertNode.Attributes["insensitive"].Value, out insensitive);
            string textContain = assertNode.InnerText;
            string valueFind = "";
            bool noResult = htmlNodes == null || htmlNodes.Count == 0;
            bool notFound = true;
            if (!noResult)
            {
                foreach (HtmlNode node in htmlNodes)
                {
                    string outerHtml = insensitive ? node.OuterHtml.ToLowerInvariant() : node.OuterHtml;
                    string innerHtml = insensitive ? node.InnerHtml.ToLowerInvariant() : node.InnerHtml;
                    string textContains = insensitive ? textContain.ToLowerInvariant() : textContain;
                    if (outerHtml.Contains(textContains) || innerHtml.Contains(textContains))
                        continue;
                    valueFind = node.OuterHtml;
                    notFound = false;
                    break;
                }
            }
            else
                notFound = false;
            if (assertNode.Name == ASSERT_CONTAINS)
            {
                if (notFound)
                    return true;
                _errorMessage = "Expected the `" + xPath + "` elements in the `" + sectionName + "` contains `" + textContain + "` but was `" + valueFind + "`";
                return false;
            }
            if (!notFound)
                return true;
            _errorMessage = "Expected the `" + xPath + "` elements in the `" + sectionName + "` doesn't contains `" + textContain + "` but at least one of them contains that value";
            return false;
        }
        /// <summary>
        /// Tests the regex against each node's OuterHtml only and keeps the first node that does
        /// not match. assert_match needs a non-empty selection in which every node matches.
        /// assert_not_match passes when any node fails to match or when nothing is selected.
        /// </summary>
        private bool AssertMatch(string sectionName, string xPath, HtmlNodeCollection htmlNodes, XmlNode assertNode)
        {
            _assertCount++;
            bool insensitive = false;
            if (assertNode.Attributes != null && assertNode.Attributes["insensitive"] != null)
                bool.TryParse(assertNode.Attributes["insensitive"].Value, out insensitive);
            string pattern = assertNode.InnerText;
            Regex rg = insensitive ? new Regex(pattern, RegexOptions.IgnoreCase | RegexOptions.Multiline) : new Regex(pattern);
            string valueFind = "";
            bool noResult = htmlNodes == null || htmlNodes.Count == 0;
            bool notFound = true;
            if (!noResult)
            {
                foreach (HtmlNode node in htmlNodes.Where(t => !rg.IsMatch(t.OuterHtml)))
                {
                    valueFind = node.OuterHtml;
                    notFound = false;
                    break;
                }
            }
            else
                notFound = false;
            if (assertNode.Name == ASSERT_MATCH)
            {
                if (notFound)
                    return true;
                _errorMessage = "Expected the `" + xPath + "` elements in the `" + sectionName + "` match the pattern `" + pattern + "` but was `" + valueFind + "`";
                return false;
            }
            if (!notFound)
                return true;
            _errorMessage = "Expected the `" + xPath + "` elements in the `" + sectionName + "` doesn't match the pattern `" + pattern + "` but at least one of them match that value: `" + valueFind + "`";
            return false;
        }
        /// <summary>
        /// Requires a name attribute. An empty selection fails assert_has_attr and passes
        /// assert_has_not_attr. Otherwise the extra attribute chooses the check: value wins over
        /// contains, and with neither only presence is tested.
        /// </summary>
        private bool AssertHasAttr(string sectionName, string xPath, HtmlNodeCollection htmlNodes, XmlNode assertNode)
        {
            _assertCount++;
            if (assertNode.Attributes == null || assertNode.Attributes["name"] == null)
            {
                _errorMessage = "Missing `name` attribute in `" + assertNode.Name + "`";
                return false;
            }
            string attName = assertNode.Attributes["name"].Value;
            if (htmlNodes == null || htmlNodes.Count == 0)
            {
                if (assertNode.Name == ASSERT_HAS_ATTR)
                {
                    _errorMessage = "Expected the `" + xPath + "` elements has attribute `" + attName + "` in the `" + sectionName + "` but the nodes selected is empty";
                    return false;
                }
                return true;
            }
            if (assertNode.Attributes["value"] != null)
                return AssertHasAttrTestEquals(sectionName, xPath, htmlNodes, attName, assertNode);
            if (assertNode.Attributes["contains"] != null)
                return AssertHasAttrTestContains(sectionName, xPath, htmlNodes, attName, assertNode);
            return AssertHasAttrTestExist(sectionName, xPath, htmlNodes, attName, assertNode);
        }
        /// <summary>
        /// exist is true only when every node carries the attribute; the first node with no
        /// attributes, or without that name, ends the loop. assert_has_not_attr therefore passes as
        /// soon as one node lacks the attribute.
        /// </summary>
        private bool AssertHasAttrTestExist(string sectionName, string xPath, HtmlNodeCollection htmlNodes, string attName, XmlNode assertNode)
        {
            _assertCount++;
            bool exist = true;
            foreach (HtmlNode node in htmlNodes)
            {
                if (!node.HasAttributes)
                {
                    exist = false;
                    break;
                }
                if (node.Attributes[attName] == null)
                {
                    exist = false;
                    break;
                }
            }
            if (assertNode.Name == ASSERT_HAS_ATTR)
            {
                if (exist)
                    return true;
                _errorMessage = "Expected the `" + xPath + "` elements has the attribute `" + attName + "` in the `" + sectionName + "` but was Null";
                return false;
            }
            if (!exist)
                return true;
            _errorMessage = "Expected the `" + xPath + "` elements has not the attribute `" + attName + "` in the `" + sectionName + "` but at least one of them has this attribute";
            return false;
        }
        /// <summary>
        /// Exact, case-sensitive comparison of each node's attribute with the value attribute;
        /// every node must match for assert_has_attr. Example: value="btn" with nodes class="btn"
        /// and class="btn big" fails on the second node and reports "btn big". A missing attribute
        /// is reported as Null.
        /// </summary>
        private bool AssertHasAttrTestEquals(string sectionName, string xPath, HtmlNodeCollection htmlNodes, string attName, XmlNode assertNode)
        {
            _assertCount++;
            bool allEqual = true;
            string value = assertNode.Attributes["value"].Value;
            string actual = "";
            foreach (HtmlNode node in htmlNodes)
            {
                if (!node.HasAttributes)
                {
                    actual = "Null";
                    allEqual = false;
                    break;
                }
                if (node.Attributes[attName] == null || node.Attributes[attName].Value != value)
                {
                    actual = node.Attributes[attName] == null ? "Null" : node.Attributes[attName].Value;
                    allEqual = false;
                    break;
                }
            }
            if (assertNode.Name == ASSERT_HAS_ATTR)
            {
                if (allEqual)
                    return true;
                _errorMessage = "Expected the `" + xPath + "` elements has the attribute `" + attName + "` equals to `" + value + "` in the `" + sectionName + "` but was `" + actual + "`";
                return false;
            }
            if (!allEqual)
                return true;
            _errorMessage = "Expected the `" + xPath + "` elements has not the attribute `" + attName + "` equals to `" + value + "` in the `" + sectionName + "` but at least one of them is equal";
            return false;
        }
        /// <summary>
        /// Case-sensitive substring test of each node's attribute value, and every node must
        /// contain it. Example: contains="btn" passes for class="btn big" and fails for a node
        /// without class, which is reported as Null. assert_has_not_attr passes as soon as one node
        /// fails.
        /// </summary>
        private bool AssertHasAttrTestContains(string sectionName, string xPath, HtmlNodeCollection htmlNodes, string attName, XmlNode assertNode)
        {
            _assertCount++;
            bool allContain = true;
            string value = assertNode.Attributes["contains"].Value;
            string actual = "";
            foreach (HtmlNode node in htmlNodes)
            {
                if (!node.HasAttributes)
                {
                    allContain = false;
                    actual = "Null";
                    break;
                }
                if (node.Attributes[attName] == null || !node.Attributes[attName].Value.Contains(value))
                {
                    actual = node.Attributes[attName] == null ? "Null" : node.Attributes[attName].Value;
                    allContain = false;
                    break;
                }
            }
            if (assertNode.Name == ASSERT_HAS_ATTR)
            {
                if (allContain)
                    return true;
                _errorMessage = "Expected the `" + xPath + "` elements has the attribute `" + attName + "` which contains `" + value + "' in the '" + sectionName + "` but was `" + actual + "`";
                return false;
            }
            if (!allContain)
                return true;
            _errorMessage = "Expected the `" + xPath + "` elements has not the attribute `" + attName + "` which contains `" + value + "` in the `" + sectionName + "` but at least one of them contains the value";
            return false;
        }

        #region Variables
        /// <summary>
        /// Per-run state shared by Run and the assert methods: the number of assertions evaluated,
        /// and a single failure message that each failing check replaces rather than appends to.
        /// </summary>
        private int _assertCount;
        private string _errorMessage = "";
        /// <summary>
        /// Render and engine of the latest Run. Every assert method reads _adxRender, so none of
        /// them may be called before Run assigns it.
        /// </summary>
        private IADXRender _adxRender;
        private IADXEngine _adxEngine;
        #endregion

        #region Properties
        /// <summary>
        /// Set only by the constructor when the definition is incomplete. Run checks it before
        /// doing any engine work and turns its message into a failed result.
        /// </summary>
        public Exception LastException { get; private set; }
        #endregion

    }
}
