using System;

namespace Agent.Data.CollectedData
{
    /// <summary>
    /// One discovery run; a null or zero Id means it has no row yet.
    /// </summary>
    public abstract class Discovery
    {
        public long? Id { get; set; }
        public DateTime StartDate { get; set; }
        public DateTime EndDate { get; set; }

        public abstract void Complete();
    }
}
