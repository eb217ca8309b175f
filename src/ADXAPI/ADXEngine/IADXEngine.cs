/*
 * Declares the engine contract the tester drives. It loads the ADX and a named fixture, applies an
 * arrange node that may change the output id, sets properties and themes, and renders or updates
 * an interview page.
 */
using System.Collections.Generic;
using System.Xml;

namespace ADXAPI
{
    public interface IADXEngine : IExceptionnable
    {
        bool LoadADX();

        bool LoadFixture(string fixtureName);

        void Arrange(XmlNode arrangeNode,ref string outputId);

        void ClearProperties();

        void SetProperty(string id, string value);

        void ClearThemes();

        void SetTheme(string key, string value);

        IADXRender Render(string outputId = "");

        bool UpdateInterviewBrowser(XmlNode browser);
        bool UpdateInterview(IDictionary<string, string> parameters);
        IADXRender RenderInterviewPage(string outputId = "");
    }
}
