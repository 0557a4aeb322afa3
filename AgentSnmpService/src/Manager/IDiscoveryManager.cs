
/*
 * Declares a single-method contract for saving a LoggingDiscovery record.
 */
namespace Agent.SnmpService.Manager
{
    public interface IDiscoveryManager
    {
        void Save(LoggingDiscovery poll);
    }
}
