/*
 * Declares a single test case, with its description, fixture name, and arrange and asserts nodes.
 * Also declares a collection of cases with an id, a description and a UseCases string.
 */
using System.Collections.Generic;
using System.Xml;

namespace ADXAPI
{
    public interface ICase
    {
        string Description { get;}
        string Fixture { get; }
        XmlNode ArrangeNode { get; }
        XmlNode AssertsNode { get; }
    }

    public interface ICases : ICollection<ICase>
    {
        string Id { get; }
        string Description { get; }
        string UseCases { get; }
    }
}
