/*
 * SQLite table of user rows: login fields, ids, email, a Departaments string, and creation and
 * modification times.
 */
using System;
using SQLite;

namespace TorraLin.Model
{
	//TABLE_USERS
	[Table("Users")]
	public class Users
	{
		[PrimaryKey, AutoIncrement]
		public int ID { get; set; }
		public string Username { get; set; }
		public string Password { get; set; }
		public string Uid { get; set; }
		public string ProjectLeader { get; set; }
		public string Email { get; set; }
		public string Uuid { get; set; }
		/// <summary>
		/// A single string column; no structure is enforced here.
		/// </summary>
		public string Departaments { get; set; }
		public DateTime CreatedOn { get; set; }
		public DateTime ModifiedOn { get; set; }
	}
}
