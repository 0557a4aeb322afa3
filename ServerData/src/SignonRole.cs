namespace Server.Data
{
	public enum SignonRole
	{
		//Top level role.
		Admin = 0,
		//Second level role.
		Distributor = 1,
		//Third level role.
		Reseller = 2,
		//Fourth level role.
		Company = 3
	}
}
