/*
 * Declares a runnable test with an id, a description, and ignore and fake flags; Run takes an
 * optional engine.
 */
namespace ADXAPI
{
    public interface ITest : IExceptionnable
    {
        string Id { get;  }
        string Description { get;  }
        bool Ignore { get; set; }
        bool TestAgainstFake { get; set; }
        ITestResult Run(IADXEngine engine = null);
        
    }
}
