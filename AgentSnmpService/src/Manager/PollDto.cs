/*
 * A poll record that holds data but throws NotSupportedException on completion or cancellation.
 */
#region

using Agent.Data.CollectedData;

#endregion

namespace Agent.SnmpService.Manager
{
    public class PollDto : Poll
    {
        public override void Complete()
        {
            throw new System.NotSupportedException();
        }

        public override void Cancel()
        {
            throw new System.NotSupportedException();
        }
    }
}
