/*
 * Stores one string value for a SystemSetting key, along with its own Id.
 */
namespace Server.Data
{
	public class SettingValue
	{
		public virtual long Id { get; set; }
		public virtual SystemSetting Setting { get; set; }
		public virtual string Value { get; set; }
	}
}
