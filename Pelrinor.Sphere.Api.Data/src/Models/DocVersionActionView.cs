/*
 * Flat view row for an action assigned on a document version, with people's names joined in. A
 * NotMapped Doc can hold the related letter view in memory. The explicit conversion builds a
 * DocDocumentVersionAction from its identifiers, dates and flags.
 */
using System;
using System.ComponentModel.DataAnnotations.Schema;

namespace Pelrinor.Sphere.Api.Data.Models;

public class DocVersionActionView
{
	public string ResponsibleName { get; set; }
	public string InitiatorName { get; set; }
	/// <summary>
	/// NotMapped, so EF never loads Doc with the row and it must be assigned separately.
	/// </summary>
	[NotMapped]
	public DocLetterView Doc { get; set; }
	public int? Id { get; set; }
	public Guid? ResponsibleUid { get; set; }
	public Guid? InitiatorUid { get; set; }
	public int? TypeId { get; set; }
	public bool? IsRead { get; set; }
	public bool? IsDone { get; set; }
	public int? DocVersionId { get; set; }
	public Guid? DocVersionUid { get; set; }
	public DateTime? DateRead { get; set; }
	public DateTime? DateDone { get; set; }
	public DateTime? DateSaved { get; set; }
	public string Name { get; set; }
	public DateTime? DateBegin { get; set; }
	public Guid? AuthorUid { get; set; }
	public string AuthorName { get; set; }
	public string Comment { get; set; }
	public DateTime? DateEnd { get; set; }
	public int? TrackTypeId { get; set; }
	public Guid? AcceptorUid { get; set; }
	public string AcceptorName { get; set; }
	public Guid? Uid { get; set; }
	public bool? IsReady { get; set; }
	public DateTime? DateReady { get; set; }
	public string CommentReady { get; set; }
	public int? ParentActionId { get; set; }
	public Guid? ParentActionUid { get; set; }
	public int? Postponement { get; set; }
	public int? ControlTypeId { get; set; }
	public int? ResponsibleTypeId { get; set; }
	public string Marker { get; set; }

	/// <summary>
	/// A null view converts to null instead of throwing. A null Id, DateSaved, IsDone, IsRead,
	/// IsReady, ResponsibleTypeId or TrackTypeId becomes 0, DateTime.MinValue or false. The other
	/// nullable fields are copied as they are.
	/// </summary>
	public static explicit operator DocDocumentVersionAction(DocVersionActionView actionView)
	{
		if (actionView == null)
		{
			return null;
		}
		// Only identifiers, dates, flags, comments and Marker are copied. ResponsibleName,
		// InitiatorName, AuthorName, AcceptorName, Name and Doc remain on the view.
		return new DocDocumentVersionAction
		{
			Id = actionView.Id ?? default,
			Uid = actionView.Uid,
			AcceptorUid = actionView.AcceptorUid,
			AuthorUid = actionView.AuthorUid,
			Comment = actionView.Comment,
			CommentReady = actionView.CommentReady,
			ControlTypeId = actionView.ControlTypeId,
			DateBegin = actionView.DateBegin,
			DateDone = actionView.DateDone,
			DateEnd = actionView.DateEnd,
			DateRead = actionView.DateRead,
			DateReady = actionView.DateReady,
			DateSaved = actionView.DateSaved ?? default,
			DocumentVersionId = actionView.DocVersionId,
			DocVersionUid = actionView.DocVersionUid,
			InitiatorUid = actionView.InitiatorUid,
			IsDone = actionView.IsDone ?? default,
			IsRead = actionView.IsRead ?? default,
			IsReady = actionView.IsReady ?? default,
			ParentActionId = actionView.ParentActionId,
			ParentActionUid = actionView.ParentActionUid,
			Postponement = actionView.Postponement,
			ResponsibleTypeId = actionView.ResponsibleTypeId ?? default,
			ResponsibleUid = actionView.ResponsibleUid,
			TrackTypeId = actionView.TrackTypeId ?? default,
			TypeId = actionView.TypeId,
			Marker = actionView.Marker,
		};
	}
}
