/*
 * Keys for SettingValue rows: the output folder, the location folder and the last location alert
 * time.
 */
namespace Server.Data
{
	public enum SystemSetting
	{
		OutputFolder = 0,
		LocationFolder = 1,
		LastLocationAlertTime = 2
	}
}
