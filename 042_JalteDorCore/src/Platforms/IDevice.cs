/*
 * Declares members only; every implementing device type supplies identity, simulator status and
 * feature checks.
 */
namespace JalteDor.Core.Platforms
{
    public interface IDevice
    {
        string Id { get; }
        string Name { get; }
        string DisplayName { get; }
        bool IsSimulator { get; }
        bool SupportsFeatures(InstrumentFeatures features);
    }
}
