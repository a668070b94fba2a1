/*
 * SQLite table of form definitions. MachineName has a unique index, so inserting a second row with
 * the same MachineName fails.
 */
using System;
using SQLite;

namespace TorraLin.Model
{
	//TABLE_FORM_TYPES
	[Table("FormTypes")]
	public class FormTypes
	{
		[PrimaryKey, AutoIncrement]
		public int ID { get; set; }
		[Unique]
		public string MachineName { get; set; }
		public string Title { get; set; }
		public string Department { get; set; }
		/// <summary>
		/// The form's control list, stored as serialized JSON text.
		/// </summary>
		public string JsonControlsList { get; set; }
		public DateTime CreatedOn { get; set; }
	}
}
