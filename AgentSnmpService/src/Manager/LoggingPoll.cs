/*
 * A poll record that saves itself when started and, on completion, saves again with its end time
 * and tells the manager it finished; cancelling only resets fields and saves nothing.
 */
#region

using Agent.Data.CollectedData;

using log4net;

#endregion

namespace Agent.SnmpService.Manager
{
    public class LoggingPoll : Poll
    {
        public LoggingPoll(IPollManager pollManager)
        {
            _log.Info("Starting poll");

            PollManager = pollManager;
            StartDate = System.DateTime.Now;
            pollManager.Save(this);
        }

        protected IPollManager PollManager { get; set; }

        private readonly ILog _log = LogManager.GetLogger(typeof(LoggingPoll));

        public override void Complete()
        {
            EndDate = System.DateTime.Now;
            PollManager.Save(this);
            PollManager.PollCompleted(this);
            _log.Info("Ended poll");
        }

        public override void Cancel()
        {
            // An Id of -1 and the minimum start date mark the poll as cancelled; neither change
            // reaches the manager because no save follows.
            Id = -1;
            StartDate = System.DateTime.MinValue;
            _log.Info("Cancelled poll");
        }
    }
}
