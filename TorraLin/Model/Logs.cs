/*
 * SQLite table of log rows with action and error message text and a creation time.
 */
using SQLite;
using System;

namespace TorraLin.Model
{
	//TABLE_LOGS
	[Table("Logs")]
	public class Logs
	{
		[PrimaryKey, AutoIncrement]
		public int ID { get; set; }
		public string ActionMessage { get; set; }
		public string ErrorMessage { get; set; }
		public DateTime CreatedOn { get; set; }
	}
}
