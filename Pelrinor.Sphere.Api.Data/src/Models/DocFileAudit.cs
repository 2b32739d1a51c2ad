/*
 * One audit entry for an action on a file within a document version. FileActionType records which
 * action it was, and UserNotValid and SystemInfo give context for the entry.
 */
using System;
using System.ComponentModel.DataAnnotations.Schema;

namespace Pelrinor.Sphere.Api.Data.Models
{
	public class DocFileAudit
	{
		/// <summary>
		/// NotMapped, so the author fields are not stored with the entry.
		/// </summary>
		[NotMapped]
		public Guid AuthorUid { get; set; }
		[NotMapped]
		public string AuthorName { get; set; }
		public int Id { get; set; }
		public Guid? FileUid { get; set; }
		public Guid? DocUid { get; set; }
		public Guid? DocVersUid { get; set; }
		public string FileName { get; set; }
		public string DocName { get; set; }
		public Guid? UserUid { get; set; }
		public string UserName { get; set; }
		public string SystemInfo { get; set; }
		public bool? UserNotValid { get; set; }
		public DateTime DateSaved { get; set; }
		public int FileActionType { get; set; }
	}
}
