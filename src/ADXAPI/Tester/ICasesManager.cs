/*
 * Declares a registry of case collections: register them from XML, check that one exists, fetch by
 * ids, and clone.
 */
using System.Xml;

namespace ADXAPI
{
    public interface ICasesManager
    {
        bool IsExist(string id);
        void RegisterCases(XmlNode casesNode);
        ICases GetCases(string casesIds);

        ICasesManager Clone();
    }
    
}
