using System.Collections.Generic;

namespace Agent.SnmpService.Manager.Tasks
{
    /// <summary>
    /// Defines a tasklist object form doing threaded activities
    /// </summary>
    public class Tasklist
    {
        /// <summary>
        /// Notification of when the list changes state
         /// </summary>
        public delegate void ListStateChanged();
        /// <summary>
        /// Notification that an item has arrived
        /// </summary>
        /// <param name="o"></param>
        public delegate void ItemArrived(object o);

        /// <summary>
        /// List of objects
        /// </summary>
        public IEnumerable<object> WorkObjects;

        /// <summary>
        /// Started notification
        /// </summary>
        public ListStateChanged OnListStarted;

        /// <summary>
        /// Finished notification
        /// </summary>
        public ListStateChanged OnListFinished;

        /// <summary>
        /// Terminated notification
        /// </summary>
        public ListStateChanged OnListTerminated;

        /// <summary>
        /// Function that is notified when a work item arrives
        /// </summary>
        public ItemArrived OnItemArrived;
    }
}
