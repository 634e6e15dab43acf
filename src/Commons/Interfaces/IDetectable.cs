/*
 * A record that carries how it was seen: "detected", "removed" or "missing".
 */
namespace IXVEVO.TouchpointAnalyticsClient.Commons.Interfaces
{
    public interface IDetectable
    {
        string Detected { get; set; }
    }
}
