/*
 * Produces an ADXRender either from a prepared fake node or from the outputs and contents of a
 * project's config. LoadADX caches the config's outputs and default property values. Arrange,
 * SetProperty, SetTheme and the update methods then feed one shared Interview. Each real render
 * copies defaults and then overrides into it, picks an output, gathers head, placeholder and foot
 * text, and for an ADP replaces the askia tags to build the page. Failures become errors on the
 * render or a LastException rather than thrown exceptions.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml;
using AskiaCore;

namespace ADXAPI
{
    /// <summary>
    /// Renders an output of an ADC, or the page of an ADP, through the AskiaCore interview
    /// </summary>
    public class ADXEngine : IADXEngine
    {
        public enum Mode
        {
            Default
        }

        /// <summary>
        /// Matches the first form element lazily up to its first closing tag. Singleline lets the
        /// match cross newlines, and requiring whitespace or '&gt;' after 'form' keeps names such
        /// as '&lt;formx' from matching.
        /// </summary>
        private static readonly Regex _form = new Regex(@"<form[\s>].*?</form>", RegexOptions.Singleline);
        private readonly IADXMeta _meta;
        /// <summary>
        /// When this is set, every render is read from this node's children and the config is never
        /// used.
        /// </summary>
        private readonly XmlNode _fakeNode;
        /// <summary>
        /// Shared by all renders: questions, answers, themes and capabilities persist until
        /// changed, while errors and properties are reset at the start of each real render.
        /// </summary>
        private readonly Interview _interview = new Interview();
        /// <summary>
        /// Kept in document order, which is the order FindOutput tries conditions in when no id is
        /// given.
        /// </summary>
        private readonly List<XmlNode> _outputs = new List<XmlNode>();
        private readonly Dictionary<string, string> _defaultProperties = new Dictionary<string, string>();
        /// <summary>
        /// Arranged overrides, kept apart from the config defaults so that ClearProperties drops
        /// only these and the defaults survive.
        /// </summary>
        private readonly Dictionary<string, string> _properties = new Dictionary<string, string>();

        public ADXEngine(IADXMeta meta, Mode mode)
        {
            _meta = meta;
        }

        /// <summary>
        /// An engine whose render is the fake output of a test
        /// </summary>
        public ADXEngine(IADXMeta meta, XmlNode fakeNode)
        {
            _meta = meta;
            _fakeNode = fakeNode;
        }

        /// <summary>
        /// Set by a failing call and not cleared by a successful one, so it is only meaningful
        /// right after a false or null result.
        /// </summary>
        public Exception LastException { get; private set; }

        public bool LoadADX()
        {
            // A fake engine needs no config, so loading succeeds without one.
            if (_fakeNode != null)
            {
                return true;
            }
            // A null Config covers a meta whose Load failed, because a failed Load leaves Config
            // null.
            if (_meta == null || _meta.Config == null || _meta.Config.DocumentElement == null)
            {
                LastException = new Exception("The project has no config to load");
                return false;
            }
            // Clearing first makes a repeated load reflect the current config instead of
            // accumulating duplicates.
            _outputs.Clear();
            // GetElementsByTagName searches the whole config at any depth, so nested outputs and
            // properties are included.
            _outputs.AddRange(_meta.Config.GetElementsByTagName("output").Cast<XmlNode>());
            _defaultProperties.Clear();
            foreach (XmlNode property in _meta.Config.GetElementsByTagName("property"))
            {
                // A repeated id keeps its last value, and a property without a value child gets an
                // empty value.
                _defaultProperties[Attribute(property, "id")] = Child(property, "value")?.InnerText ?? "";
            }
            return true;
        }

        public bool LoadFixture(string fixtureName)
        {
            try
            {
                // The output id chosen by the fixture is discarded; only its properties, themes,
                // questions and browser take effect.
                string outputId = "";
                // Passing required makes a missing or invalid fixture throw, and the catch turns
                // that into false with LastException set.
                Arrange(FixtureHelper.GetArrangeNode(_meta, fixtureName, true), ref outputId);
                return true;
            }
            catch (Exception e)
            {
                LastException = e;
                return false;
            }
        }

        public void Arrange(XmlNode arrangeNode, ref string outputId)
        {
            // Children are applied in document order, so a later output or property with the same
            // id wins; unknown node names are skipped.
            foreach (XmlNode node in arrangeNode.ChildNodes)
            {
                switch (node.Name)
                {
                    case "output":
                        outputId = Attribute(node, "id");
                        break;
                    case "property":
                        SetProperty(Attribute(node, "id"), Attribute(node, "value"));
                        break;
                    case "theme":
                        SetTheme(Attribute(node, "key"), Attribute(node, "value"));
                        break;
                    case "questionnaire":
                        // Questions accumulate across Arrange calls. The list is created at the
                        // first questionnaire, and UpdateInterview checks for it before it accepts
                        // answers.
                        if (_interview.Questions == null)
                        {
                            _interview.Questions = new List<XmlNode>();
                        }
                        _interview.Questions.AddRange(node.ChildNodes.Cast<XmlNode>().Where(question => question.Name == "question"));
                        break;
                    case "browser":
                        UpdateInterviewBrowser(node);
                        break;
                }
            }
        }

        public void ClearProperties()
        {
            _properties.Clear();
        }

        /// <summary>
        /// A later value for the same id replaces the earlier one and, during rendering, also beats
        /// the config default.
        /// </summary>
        public void SetProperty(string id, string value)
        {
            _properties[id] = value;
        }

        public void ClearThemes()
        {
            _interview.Themes.Clear();
        }

        public void SetTheme(string key, string value)
        {
            _interview.Themes[key] = value;
        }

        /// <summary>
        /// An empty id lets a real render choose the first output whose condition holds. Any
        /// exception gives null with LastException set, so callers must check for null.
        /// </summary>
        public IADXRender Render(string outputId = "")
        {
            try
            {
                return _fakeNode != null ? RenderFake(outputId) : RenderOutput(outputId);
            }
            catch (Exception e)
            {
                LastException = e;
                return null;
            }
        }

        public bool UpdateInterviewBrowser(XmlNode browser)
        {
            if (browser == null)
            {
                return false;
            }
            // A browser node without the attribute sets the capabilities to an empty string.
            _interview.Capabilities = Attribute(browser, "capabilities");
            return true;
        }

        public bool UpdateInterview(IDictionary<string, string> parameters)
        {
            // Answers are refused until Arrange has supplied a questionnaire, even if that
            // questionnaire had no question children.
            if (_interview.Questions == null)
            {
                LastException = new Exception("No questionnaire to update: arrange a questionnaire first");
                return false;
            }
            foreach (var parameter in parameters)
            {
                // An existing answer with the same key is overwritten, and answers from earlier
                // calls for other keys remain.
                _interview.Answers[parameter.Key] = parameter.Value;
            }
            return true;
        }

        public IADXRender RenderInterviewPage(string outputId = "")
        {
            var render = Render(outputId) as ADXRender;
            // An ADP render already got its Html and Form from RenderPage, and a failed render is
            // passed on as null.
            if (render == null || _meta.ProjectType == ProjectType.ADP)
            {
                return render;
            }
            // An ADC output is wrapped in a minimal page whose form holds the placeholder and a
            // Next button, so the form match below always finds a form.
            render.Html = "<html><head>" + render.Header + "</head><body><form method=\"post\">" + render.Placeholder +
                "<input type=\"submit\" value=\"Next\" /></form>" + render.Footer + "</body></html>";
            render.Form = _form.Match(render.Html).Value;
            return render;
        }

        private ADXRender RenderFake(string outputId)
        {
            // Each part is the inner text of the matching child, or empty if the child is missing.
            // The node's own id takes precedence over the requested one, and each error child
            // becomes an error typed by its code attribute.
            return new ADXRender
            {
                OutputId = _fakeNode.Attributes?["id"]?.Value ?? outputId,
                Header = Child(_fakeNode, "head")?.InnerText ?? "",
                Placeholder = Child(_fakeNode, "placeholder")?.InnerText ?? "",
                Footer = Child(_fakeNode, "foot")?.InnerText ?? "",
                Html = Child(_fakeNode, "page")?.InnerText ?? "",
                IsRendered = true,
                Errors = _fakeNode.ChildNodes.Cast<XmlNode>().Where(node => node.Name == "error")
                    .Select(node => (IError)new Error(Tester.StringToErrorType(Attribute(node, "code")), node.InnerText)).ToList()
            };
        }

        private ADXRender RenderOutput(string outputId)
        {
            // Resetting here keeps errors and properties of one render from leaking into the next.
            _interview.Errors.Clear();
            _interview.Properties.Clear();
            // Defaults are copied before overrides: a default 'red' and an override 'blue' for the
            // same id leave 'blue' in the interview.
            foreach (var property in _defaultProperties.Concat(_properties))
            {
                _interview.Properties[property.Key] = property.Value;
            }
            var render = new ADXRender { OutputId = outputId };
            // A missing output is not thrown. It becomes a NoOutput error, and the render keeps
            // the requested id and stays unrendered.
            XmlNode output = FindOutput(outputId);
            if (output == null)
            {
                AddError(ErrorType.NoOutput_Err, "No output `" + outputId + "` to render");
            }
            else
            {
                render.OutputId = Attribute(output, "id");
                // IsRendered becomes true as soon as any content node is visited, even one whose
                // file is missing and that adds no text.
                foreach (XmlNode content in output.ChildNodes.Cast<XmlNode>().Where(node => node.Name == "content"))
                {
                    RenderContent(content, render);
                    render.IsRendered = true;
                }
                if (!render.IsRendered)
                {
                    AddError(ErrorType.MissingContent_Err, "The output `" + render.OutputId + "` has no content");
                }
                else if (_meta.ProjectType == ProjectType.ADP)
                {
                    // Only an ADP gets its Html built here; an ADC gets it from
                    // RenderInterviewPage.
                    RenderPage(render);
                }
            }
            // Copying into a new list keeps this render's errors when a later render clears the
            // interview's errors.
            render.Errors = _interview.Errors.ToList();
            return render;
        }

        /// <summary>
        /// The output with that id, else the first output whose condition is absent or true
        /// </summary>
        private XmlNode FindOutput(string outputId)
        {
            // A named output is found by id alone, ignoring its condition, and the result is null
            // when no output matches.
            if (!string.IsNullOrEmpty(outputId))
            {
                return _outputs.FirstOrDefault(output => Attribute(output, "id") == outputId);
            }
            foreach (var output in _outputs)
            {
                string condition = Attribute(output, "condition");
                try
                {
                    // A condition that throws is recorded as an error and the search moves on, so
                    // one bad condition does not block later outputs.
                    if (condition == "" || _interview.Evaluate(condition))
                    {
                        return output;
                    }
                }
                catch (Exception e)
                {
                    AddError(ErrorType.OutputConditionError_Err, "The condition of the output `" + Attribute(output, "id") + "` can't be evaluated: " + e.Message);
                }
            }
            return null;
        }

        private void RenderContent(XmlNode content, ADXRender render)
        {
            string type = Attribute(content, "type");
            string mode = Attribute(content, "mode");
            // The url is relative to the project: mode 'static' and fileName 'a.css' give
            // 'resources/static/a.css'. It is used both to check the file and as the href or src.
            string url = "resources/" + mode + "/" + Attribute(content, "fileName");
            string path = Path.Combine(_meta.ProjectPath, url);
            // A missing file adds an error and contributes no text, even when a yield child would
            // not need the file.
            if (!File.Exists(path))
            {
                AddError(ErrorType.MissingFile_Err, "The file `" + url + "` doesn't exist");
                return;
            }
            XmlNode yield = Child(content, "yield");
            string text = "";
            // Order of precedence: a yield child is executed in place of the file; otherwise a
            // dynamic file is executed and wrapped by type; static css and javascript are linked
            // by url; static html is inlined; any other case gives empty text.
            if (yield != null)
            {
                text = _interview.Execute(yield.InnerText);
            }
            else if (mode == "dynamic")
            {
                text = _interview.Execute(File.ReadAllText(path));
                if (type == "css")
                {
                    text = "<style type=\"text/css\">" + text + "</style>";
                }
                else if (type == "javascript")
                {
                    text = "<script type=\"text/javascript\">" + text + "</script>";
                }
            }
            else if (type == "css")
            {
                text = "<link rel=\"stylesheet\" type=\"text/css\" href=\"" + url + "\" />";
            }
            else if (type == "javascript")
            {
                text = "<script type=\"text/javascript\" src=\"" + url + "\"></script>";
            }
            else if (type == "html")
            {
                text = File.ReadAllText(path);
            }
            // Text is appended to the part named by position, in content order; a missing or
            // unknown position drops the text.
            switch (Attribute(content, "position"))
            {
                case "head":
                    render.Header += text;
                    break;
                case "placeholder":
                    render.Placeholder += text;
                    break;
                case "foot":
                    render.Footer += text;
                    break;
            }
        }

        /// <summary>
        /// The page of an ADP: its placeholder with the askia tags replaced
        /// </summary>
        private void RenderPage(ADXRender render)
        {
            // Each missing tag adds its own error while the other tags are still replaced, and the
            // form is then matched on the finished Html.
            string page = ReplaceTag(render.Placeholder, "<askia-head />", render.Header, ErrorType.MissingAskiaHeadTag_Err);
            page = ReplaceTag(page, "<askia-form>", "<form method=\"post\">", ErrorType.MissingAskiaFormTag_Err);
            page = ReplaceTag(page, "</askia-form>", "</form>", ErrorType.MissingAskiaFormCloseTag_Err);
            page = ReplaceTag(page, "<askia-questions />", _interview.RenderQuestions(), ErrorType.MissingAskiaQuestionsTag_Err);
            render.Html = ReplaceTag(page, "<askia-foot />", render.Footer, ErrorType.MissingAskiaFootTag_Err);
            render.Form = _form.Match(render.Html).Value;
        }

        private string ReplaceTag(string page, string tag, string value, ErrorType missingTagError)
        {
            // Replace substitutes every occurrence, so a tag written twice is filled twice.
            if (page.Contains(tag))
            {
                return page.Replace(tag, value);
            }
            AddError(missingTagError, "The page has no `" + tag + "` tag");
            return page;
        }

        private void AddError(ErrorType type, string message)
        {
            _interview.Errors.Add(new Error(type, message));
        }

        private static XmlNode Child(XmlNode node, string name)
        {
            // Only direct children are searched, and the result is null when none has the name.
            return node.ChildNodes.Cast<XmlNode>().FirstOrDefault(child => child.Name == name);
        }

        /// <summary>
        /// Returns an empty string for a missing attribute or a node without attributes, so callers
        /// compare against empty strings instead of checking for null.
        /// </summary>
        private static string Attribute(XmlNode node, string name)
        {
            return node.Attributes?[name]?.Value ?? "";
        }
    }
}
