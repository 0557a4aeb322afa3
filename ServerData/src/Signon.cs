/*
 * A login account with a name, password, email, admin flag, password-reset identifier and owning
 * company.
 */
namespace Server.Data
{
	public class Signon
	{
		public virtual long Id { get; set; }
		public virtual bool IsAdmin { get; set; }
		public virtual string Name { get; set; }
		public virtual string Password { get; set; }
		public virtual string PasswordResetUuid { get; set; }
		public virtual string Email { get; set; }
		public virtual Company Company { get; set; }
	}
}
