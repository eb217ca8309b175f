// Stand-in for Askia's closed AskiaCore engine: a plain interview and the few script expressions
// that ADC and ADP resources use. Nothing more of AskiaScript: only {%= expr %} (HTML-encoded) and
// {%:= expr %} (as it is), where expr is one of CurrentADC.PropValue("id"), CurrentADP.PropValue("id"),
// Theme.<key>, CurrentQuestion.InputName(), CurrentQuestion.InputValue(), CurrentQuestion.<attribute>
// or Browser.Support("name"). Anything else, code blocks {% ... %} included, raises scriptingError.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;

namespace AskiaCore
{
    public class Interview
    {
        private static readonly Regex _scriptBlock = new Regex(@"{%(:?=)?(.*?)%}", RegexOptions.Singleline);
        private static readonly Regex _propValue = new Regex(@"^Current(ADC|ADP)\.PropValue\(""([^""]*)""\)$");
        private static readonly Regex _browserSupport = new Regex(@"^Browser\.Support\(""([^""]*)""\)$");

        /// <summary>
        /// The questions of the questionnaire, null while there is no questionnaire; the first is the current one.
        /// </summary>
        public List<XmlNode> Questions { get; set; }

        /// <summary>
        /// What the browser supports, separated by commas (javascript,cookies).
        /// </summary>
        public string Capabilities { get; set; } = "";

        /// <summary>
        /// The posted answers: input name to value.
        /// </summary>
        public IDictionary<string, string> Answers { get; } = new Dictionary<string, string>();

        public IDictionary<string, string> Properties { get; } = new Dictionary<string, string>();

        public IDictionary<string, string> Themes { get; } = new Dictionary<string, string>();

        public List<IError> Errors { get; } = new List<IError>();

        /// <summary>
        /// Replaces each script block of the source by its value; a failed expression gives "" and an error.
        /// </summary>
        public string Execute(string source)
        {
            return _scriptBlock.Replace(source, match =>
            {
                IError error = new Error(ErrorType.ScriptingError_Err, "Cannot execute the code block `" + match.Value + "`");
                string value = match.Groups[1].Value == "" ? null : Value(match.Groups[2].Value.Trim(), out error);
                if (value == null)
                {
                    Errors.Add(error);
                    return "";
                }
                return match.Groups[1].Value == "=" ? WebUtility.HtmlEncode(value) : value;
            });
        }

        /// <summary>
        /// True when the expression's value is "true"; throws where Execute would raise an error.
        /// </summary>
        public bool Evaluate(string condition)
        {
            string value = Value(condition.Trim(), out IError error);
            if (value == null)
            {
                throw new Exception(error.Message);
            }
            return value.Equals("true", StringComparison.OrdinalIgnoreCase);
        }

        public string RenderQuestions()
        {
            var html = new StringBuilder();
            foreach (XmlNode question in Questions ?? new List<XmlNode>())
            {
                string name = "U" + Attribute(question, "id");
                Answers.TryGetValue(name, out string answer);
                html.Append("<label for=\"" + name + "\">" + WebUtility.HtmlEncode(Attribute(question, "caption")) + "</label>");
                html.Append("<input type=\"text\" name=\"" + name + "\" id=\"" + name + "\" value=\"" + WebUtility.HtmlEncode(answer) + "\" />");
            }
            return html.ToString();
        }

        private string Value(string expression, out IError error)
        {
            error = null;
            Match match = _propValue.Match(expression);
            if (match.Success)
            {
                if (Properties.TryGetValue(match.Groups[2].Value, out string property))
                {
                    return property;
                }
                error = new Error(ErrorType.MissingProperty_Err, "Missing property `" + match.Groups[2].Value + "`");
                return null;
            }
            match = _browserSupport.Match(expression);
            if (match.Success)
            {
                string name = match.Groups[1].Value;
                return Capabilities.Split(',').Any(capability => capability.Trim().Equals(name, StringComparison.OrdinalIgnoreCase)) ? "true" : "false";
            }
            if (expression.StartsWith("Theme."))
            {
                return Themes.TryGetValue(expression.Substring(6), out string theme) ? theme : "";
            }
            if (expression.StartsWith("CurrentQuestion."))
            {
                return QuestionValue(expression.Substring(16), out error);
            }
            error = new Error(ErrorType.ScriptingError_Err, "Cannot evaluate `" + expression + "`");
            return null;
        }

        private string QuestionValue(string member, out IError error)
        {
            error = null;
            if (Questions == null)
            {
                error = new Error(ErrorType.NoQuestionnaire_Err, "No questionnaire for `CurrentQuestion." + member + "`");
                return null;
            }
            if (Questions.Count == 0)
            {
                error = new Error(ErrorType.MissingQuestion_Err, "No current question for `CurrentQuestion." + member + "`");
                return null;
            }
            XmlNode question = Questions[0];
            string inputName = "U" + Attribute(question, "id");
            if (member == "InputName()")
            {
                return inputName;
            }
            if (member == "InputValue()")
            {
                return Answers.TryGetValue(inputName, out string answer) ? answer : "";
            }
            XmlAttribute attribute = question.Attributes?.Cast<XmlAttribute>().FirstOrDefault(a => a.Name.Equals(member, StringComparison.OrdinalIgnoreCase));
            if (attribute != null)
            {
                return attribute.Value;
            }
            error = new Error(ErrorType.ScriptingError_Err, "Cannot evaluate `CurrentQuestion." + member + "`");
            return null;
        }

        private static string Attribute(XmlNode node, string name)
        {
            return node.Attributes?[name]?.Value ?? "";
        }
    }
}
