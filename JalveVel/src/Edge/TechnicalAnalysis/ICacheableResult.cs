// The alias makes the interface reachable by its bare name from namespace JalveVel.Edge as well.
global using ICacheableResult = JalveVel.Edge.TechnicalAnalysis.ICacheableResult;

namespace JalveVel.Edge.TechnicalAnalysis
{
    /// <summary>A study result that a series can keep in its study-result cache.</summary>
    public interface ICacheableResult
    {
    }
}
