/*
 * Kinds of poll task; PollTaskDefinition's sort applies its ranking only to MeterFromOid pairs.
 */
namespace Server.Data.PollTasks
{
	public enum PollTaskType
	{
		Dummy = 0,
		IgnoreMeter = 1,
		MeterFromOid = 2,
		ForceValue = 3,
		ModifyValue = 4
	}
}
