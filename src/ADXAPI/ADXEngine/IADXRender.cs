/*
 * Declares a render result: its errors, the output id, a rendered flag, the full HTML with its
 * header, form, placeholder and footer parts, and an error message.
 */
using System.Collections.Generic;
using AskiaCore;

namespace ADXAPI
{
    public interface IADXRender
    {
        ICollection<IError> Errors { get; }

        string OutputId { get; }

        bool IsRendered { get; }

        string Html { get; }

        string Header { get; }

        string Form { get; }

        string Placeholder { get; }

        string Footer { get; }

        string ErrorMessage { get; }
    }
}
