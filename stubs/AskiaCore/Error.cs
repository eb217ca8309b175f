// Stand-in for Askia's closed AskiaCore engine: an error raised while rendering.
namespace AskiaCore
{
    public interface IError
    {
        ErrorType Type { get; }

        string Message { get; }
    }

    public class Error : IError
    {
        public Error(ErrorType type, string message)
        {
            Type = type;
            Message = message;
        }

        public ErrorType Type { get; private set; }

        public string Message { get; private set; }
    }
}
