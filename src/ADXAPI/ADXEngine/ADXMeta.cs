/*
 * Checks a project folder and loads its config.xml, classifying the project as ADC or ADP by the
 * name of the root element. Load resets the previous state first. Each failure returns false with
 * LastException set and Config left null, so callers should check the result before using the
 * properties.
 */
using System;
using System.IO;
using System.Xml;

namespace ADXAPI
{
    /// <summary>
    /// The project folder of an ADC or ADP and its config.xml
    /// </summary>
    public class ADXMeta : IADXMeta
    {
        public bool Load(string path)
        {
            LastException = null;
            Config = null;
            // ProjectPath is set even when the folder check fails, so it always reflects the last
            // attempt.
            ProjectPath = path;
            if (string.IsNullOrEmpty(path) || !Directory.Exists(path))
            {
                LastException = new Exception("The project folder '" + path + "' doesn't exist");
                return false;
            }

            ConfigPath = Path.Combine(path, "config.xml");
            if (!File.Exists(ConfigPath))
            {
                LastException = new Exception("The config file '" + ConfigPath + "' doesn't exist");
                return false;
            }

            var config = new XmlDocument();
            try
            {
                config.Load(ConfigPath);
            }
            catch (Exception e)
            {
                LastException = new Exception("The config file '" + ConfigPath + "' is not a valid XML: " + e.Message, e);
                return false;
            }

            // Any root other than these two names is rejected, and the type stays as it was.
            switch (config.DocumentElement.Name)
            {
                case "control":
                    ProjectType = ProjectType.ADC;
                    break;
                case "page":
                    ProjectType = ProjectType.ADP;
                    break;
                default:
                    LastException = new Exception("The root of '" + ConfigPath + "' must be `control` (ADC) or `page` (ADP)");
                    return false;
            }
            // Config is assigned only after the root is accepted, so a non-null Config means a
            // valid ADC or ADP config.
            Config = config;
            return true;
        }

        public ProjectType ProjectType { get; private set; }

        public string ProjectPath { get; private set; }

        public string ConfigPath { get; private set; }

        public XmlDocument Config { get; private set; }

        public Exception LastException { get; private set; }
    }
}
