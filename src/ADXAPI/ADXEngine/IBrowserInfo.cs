/*
 * Declares accessors that return the browser's identity, resolution and capabilities as strings.
 */
namespace ADXAPI
{
    public interface IBrowserInfo
    {
        string GetIdentity();

        string GetResolution();

        string GetCapabilities();
    }
}
