/*
 * Lists the three company tiers, numbered from Distributor at zero to Company at two.
 */
namespace Server.Data
{
	public enum CompanyRole
	{
		Distributor = 0,
		Reseller = 1,
		Company = 2
	}
}
