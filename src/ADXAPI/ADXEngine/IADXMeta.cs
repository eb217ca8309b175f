/*
 * Declares metadata loaded from a path: the project type, the project and config paths, and the
 * parsed config XML.
 */
using System.Xml;

namespace ADXAPI
{
    public interface IADXMeta : IExceptionnable
    {
        bool Load(string path);

        ProjectType ProjectType { get; }

        string ProjectPath { get;  }

        string ConfigPath { get;  }

        XmlDocument Config { get; }
    }
}
