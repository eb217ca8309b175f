/*
 * Lists the two project kinds that IADXMeta.ProjectType can report.
 */
namespace ADXAPI
{
    public enum ProjectType
    {
        ADC,
        ADP
    }
}
