using System;

namespace Agent.Data.CollectedData
{
    /// <summary>
    /// One polling run. Unset dates are MinValue; a null or zero Id means it has no row yet.
    /// </summary>
    public abstract class Poll
    {
        public long? Id { get; set; }
        public DateTime StartDate { get; set; }
        public DateTime EndDate { get; set; }
        public DateTime ReportDate { get; set; }

        public abstract void Complete();

        public abstract void Cancel();
    }
}
