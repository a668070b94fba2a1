/*
 * SQLite key/value table; Key has no unique constraint, so two rows may share a key.
 */
using SQLite;

namespace TorraLin.Model
{
	//TABLE_SETTINGS
	[Table("Settings")]
	public class Settings
	{
		[PrimaryKey, AutoIncrement]
		public int ID { get; set; }
		public string Key { get; set; }
		public string Value { get; set; }
	}
}
