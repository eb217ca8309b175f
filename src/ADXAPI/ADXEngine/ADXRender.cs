using System.Collections.Generic;
using System.Linq;
using AskiaCore;

namespace ADXAPI
{
    /// <summary>
    /// Holds the parts of one render. Its properties can be set only inside this assembly and start
    /// as empty strings or an empty list. ErrorMessage is the message of the last error, or empty
    /// when there are no errors.
    /// </summary>
    public class ADXRender : IADXRender
    {
        public ICollection<IError> Errors { get; internal set; } = new List<IError>();

        public string OutputId { get; internal set; } = "";

        public bool IsRendered { get; internal set; }

        public string Html { get; internal set; } = "";

        public string Header { get; internal set; } = "";

        public string Form { get; internal set; } = "";

        public string Placeholder { get; internal set; } = "";

        public string Footer { get; internal set; } = "";

        public string ErrorMessage => Errors.Select(error => error.Message).LastOrDefault() ?? "";
    }
}
