/*
 * SQLite table of saved drafts, one row per draft. ID is assigned by SQLite on insert. The flags
 * say which kind of draft a row holds.
 */
using System;
using SQLite;

namespace TorraLin.Model
{
	//TABLE_DRAFT_TYPES
	[Table("DraftTypes")]
	public class DraftTypes
	{
		[PrimaryKey, AutoIncrement]
		public int ID { get; set; }
		public string Guid { get; set; }
		public string Title { get; set; }
		/// <summary>
		/// Together with FieldCollectionMachineName, this places a draft inside a field collection;
		/// the index is 0 unless set.
		/// </summary>
		public int FieldCollectionItemIndex { get; set; }
		public string FieldCollectionMachineName { get; set; }
		public string ParagraphMachineName { get; set; }
		public string ParagraphCategory { get; set; }
		public string MachineName { get; set; }
		public string Department { get; set; }
		/// <summary>
		/// The draft's controls and their entered data, stored as one JSON string.
		/// </summary>
		public string JsonControlsListWithData { get; set; }
		public DateTime CreatedOn { get; set; }
		public string FormattedTitle { get; set; }
		public bool isMainForm { get; set; } // Draft of the main form
		public bool isMainFormImage { get; set; }
		public bool isFieldCollection { get; set; }
		public bool isFieldCollectionImage { get; set; }
		public bool isReadyForSubmision { get; set; }
	}
}
