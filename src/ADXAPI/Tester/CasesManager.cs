/*
 * Keeps case lists registered by id in one shared instance and expands a comma-separated selection
 * into one flat list. RegisterCases builds a Cases from a cases node. GetCases walks each id
 * depth-first so that used cases come before the ones using them, and a shared set of taken ids
 * stops repeats and cycles.
 */
using System.Collections.Generic;
using System.Linq;
using System.Xml;

namespace ADXAPI
{
    /// <summary>
    /// The test cases registered from the test files, by id
    /// </summary>
    public class CasesManager : ICasesManager
    {
        /// <summary>
        /// GetInstance always returns this instance, so every caller sees every registration. Clone
        /// gives an independent dictionary that shares the same Cases objects.
        /// </summary>
        private static readonly CasesManager _instance = new CasesManager();
        private readonly Dictionary<string, ICases> _cases = new Dictionary<string, ICases>();

        private CasesManager()
        {
        }

        public static ICasesManager GetInstance()
        {
            return _instance;
        }

        public bool IsExist(string id)
        {
            return _cases.ContainsKey(id);
        }

        public void RegisterCases(XmlNode casesNode)
        {
            var cases = new Cases(Attribute(casesNode, "id"), Attribute(casesNode, "description"), Attribute(casesNode, "useCases"));
            foreach (var caseNode in casesNode.ChildNodes.Cast<XmlNode>().Where(node => node.Name == "case"))
            {
                var children = caseNode.ChildNodes.Cast<XmlNode>().ToList();
                cases.Add(new Case(Attribute(caseNode, "description"), Attribute(caseNode, "fixture"),
                    children.FirstOrDefault(node => node.Name == "arrange"), children.FirstOrDefault(node => node.Name == "asserts")));
            }
            // Registering an id again replaces the earlier list.
            _cases[cases.Id] = cases;
        }

        /// <summary>
        /// The cases of the ids separated by commas, each preceded by the cases it uses; none taken twice
        /// </summary>
        public ICases GetCases(string casesIds)
        {
            var result = new Cases(casesIds, "", "");
            AddCases(casesIds, result, new HashSet<string>());
            return result;
        }

        public ICasesManager Clone()
        {
            var clone = new CasesManager();
            foreach (var cases in _cases)
            {
                clone._cases[cases.Key] = cases.Value;
            }
            return clone;
        }

        private void AddCases(string casesIds, Cases result, HashSet<string> taken)
        {
            // Ids are trimmed, so with b using a, 'a, b' yields a's cases and then b's, and a is
            // not added a second time.
            foreach (var id in casesIds.Split(',').Select(id => id.Trim()))
            {
                // An id is marked taken before its uses are expanded, so a cycle such as a using b
                // using a stops. Unknown ids, including the empty id that an empty UseCases splits
                // into, are skipped.
                if (!taken.Add(id) || !_cases.TryGetValue(id, out ICases cases))
                {
                    continue;
                }
                AddCases(cases.UseCases, result, taken);
                result.AddRange(cases);
            }
        }

        private static string Attribute(XmlNode node, string name)
        {
            return node.Attributes?[name]?.Value ?? "";
        }
    }
}
