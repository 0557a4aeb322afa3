
/*
 * Declares a contract to save a LoggingPoll and to signal its completion.
 */
namespace Agent.SnmpService.Manager
{
    public interface IPollManager
    {
        void Save(LoggingPoll poll);

        void PollCompleted(LoggingPoll loggingPoll);
    }
}
