/*
 * Declares a LastException property for types that record their most recent failure.
 */
namespace ADXAPI
{
    public interface IExceptionnable
    {
        System.Exception LastException { get;  }
    }
}
