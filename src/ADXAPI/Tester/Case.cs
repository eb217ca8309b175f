/*
 * Holds test data: a Case pairs a description and a fixture name with its arrange and asserts
 * nodes. A Cases is a list of them carrying an id, a description and the comma-separated ids of
 * the cases it uses.
 */
using System.Collections.Generic;
using System.Xml;

namespace ADXAPI
{
    public class Case : ICase
    {
        public Case(string description, string fixture, XmlNode arrangeNode, XmlNode assertsNode)
        {
            Description = description;
            Fixture = fixture;
            ArrangeNode = arrangeNode;
            AssertsNode = assertsNode;
        }

        public string Description { get; private set; }
        public string Fixture { get; private set; }
        public XmlNode ArrangeNode { get; private set; }
        public XmlNode AssertsNode { get; private set; }
    }

    public class Cases : List<ICase>, ICases
    {
        public Cases(string id, string description, string useCases)
        {
            Id = id;
            Description = description;
            UseCases = useCases;
        }

        public string Id { get; private set; }
        public string Description { get; private set; }
        /// <summary>
        /// CasesManager expands these ids ahead of this list's own cases.
        /// </summary>
        public string UseCases { get; private set; }
    }
}
