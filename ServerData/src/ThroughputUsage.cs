/*
 * Usage levels with the non-consecutive values 1, 5 and 10, so zero is not a defined member.
 */
namespace Server.Data
{
	public enum ThroughputUsage
	{
		Low = 1,
		Medium = 5,
		High = 10
	}
}
