/*
 * Report interval choices, ordered from ten minutes up to weekly and numbered from zero upward.
 */
namespace Server.Data
{
	public enum ReportFrequency
	{
		Every10Min = 0,
		Every15Min = 1,
		Every30Min = 2,
		Every1H = 3,
		Every2H = 4,
		Every3H = 5,
		Every6H = 6,
		Every12H = 7,
		Daily = 8,
		Weekly = 9
	}
}
