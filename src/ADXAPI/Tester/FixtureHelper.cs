using System;
using System.IO;
using System.Linq;
using System.Xml;

namespace ADXAPI
{
    /// <summary>
    /// Reads the fixtures of a project: tests/fixtures/&lt;name&gt;
    /// </summary>
    public static class FixtureHelper
    {
        /// <summary>
        /// The root of the fixture named by the `fixture` attribute of the node, null when it can't be read
        /// </summary>
        public static XmlNode GetFixture(IADXMeta meta, XmlNode node)
        {
            if (node.Attributes == null || node.Attributes["fixture"] == null)
            {
                return null;
            }
            try
            {
                return LoadFixture(meta, node.Attributes["fixture"].Value);
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// The `arrange` node of the fixture; when it can't be had, null or, if required, an exception
        /// </summary>
        public static XmlNode GetArrangeNode(IADXMeta meta, string fixtureName, bool required)
        {
            try
            {
                XmlNode arrange = LoadFixture(meta, fixtureName).ChildNodes.Cast<XmlNode>().FirstOrDefault(node => node.Name == "arrange");
                if (arrange == null)
                {
                    throw new Exception("The fixture '" + fixtureName + "' has no `arrange` node");
                }
                return arrange;
            }
            catch (Exception) when (!required)
            {
                return null;
            }
        }

        private static XmlNode LoadFixture(IADXMeta meta, string fixtureName)
        {
            string path = Path.Combine(meta.ProjectPath, "tests", "fixtures", fixtureName);
            if (!File.Exists(path))
            {
                throw new Exception("The fixture '" + path + "' doesn't exist");
            }
            var document = new XmlDocument();
            try
            {
                document.Load(path);
            }
            catch (Exception e)
            {
                throw new Exception("The fixture '" + path + "' is not a valid XML: " + e.Message, e);
            }
            return document.DocumentElement;
        }
    }
}
