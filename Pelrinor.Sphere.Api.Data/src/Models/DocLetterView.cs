/*
 * Flat view of a letter that merges document-level and version-level columns into one row, with
 * Vers-prefixed fields for the version. NotMapped participant and mark lists are attached beside
 * it in memory. Two helpers format those participants as text, and three explicit conversions
 * split the row into DocLetter, DocDocumentVersion and DocDocument entities.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using System.Linq;

namespace Pelrinor.Sphere.Api.Data.Models;

public class DocLetterView
{
	/// <summary>
	/// EF ignores these NotMapped members, so they must be filled in separately after loading. The
	/// lists start empty rather than null.
	/// </summary>
	[NotMapped]
	public bool IsFavorite { get; set; }
	[NotMapped]
	public DocLetterParticipantView Sender { get; set; }

	[NotMapped]
	public List<DocLetterParticipantView> Receivers { get; set; } = new List<DocLetterParticipantView>();

	[NotMapped]
	public List<DocLetterParticipantView> Approvers { get; set; } = new List<DocLetterParticipantView>();

	[NotMapped]
	public List<DocLetterReceiveMarkView> ReceiveMarks { get; set; } = new List<DocLetterReceiveMarkView>();

	//запись из LetterSenders из БД
	public string GetSenderInfo()
	{
		// With no sender attached, null is returned rather than an empty string.
		if (Sender == null)
		{
			return null;
		}
		// Subtype 4 shows the sender's unit and every other subtype shows its organisation. For
		// example, unit "Sales" with employee "Ivanov" gives "Sales (Ivanov)".
		if (SubtypeId == 4)
		{
			return Sender.UnitName + " (" + Sender.EmployeeName + ")";
		}
		else
		{
			return Sender.OrgName + " (" + Sender.EmployeeName + ")";
		}
	}

	//записи из LetterReceivers из БД
	public string GetRecieversInfo()
	{
		// Receivers starts as an empty list, so null only happens if it was set to null. An empty
		// list gives an empty string.
		if (Receivers == null)
		{
			return null;
		}
		// Lines are joined with Environment.NewLine. Outside subtype 4 each line begins with the
		// participant type: type 1, organisation "A" and employee "B" give "1: A (B)", and a null
		// type gives ": A (B)".
		return SubtypeId == 4
			? string.Join(Environment.NewLine, Receivers.Select(x => x.UnitName + " (" + x.EmployeeName + ")"))
			: string.Join(Environment.NewLine, Receivers.Select(x => $"{x.ParticipantType}: {x.OrgName} ({x.EmployeeName})"));
	}

	/// <summary>
	/// Builds the letter entity from the version columns, so its Id comes from VersId and not from
	/// Id. A null VersId becomes 0, while Uid stays nullable.
	/// </summary>
	public static explicit operator DocLetter(DocLetterView letterView)
	{
		return new DocLetter
		{
			Id = letterView.VersId ?? default,
			Uid = letterView.VersUid,
			Subject = letterView.Subject,
			DateSend = letterView.DateSend,
			ControlUserUid = letterView.ControlUserUid,
			NumberPages = letterView.NumberPages,
			NumberSend = letterView.NumberSend,
			LetterDirection = letterView.LetterDirection,
			PreparerUserUid = letterView.PreparerUserUid,
			PreparerUserName = letterView.PreparerUserName,
			LetterPriority = letterView.LetterPriority,
			TempNumberSend = letterView.TempNumberSend,
		};
	}
	/// <summary>
	/// DocumentId receives the document's Id and HasRat receives RatState. Null version keys, the
	/// creation date and IsReady fall back to their defaults.
	/// </summary>
	public static explicit operator DocDocumentVersion(DocLetterView letterView)
	{
		return new DocDocumentVersion
		{
			Id = letterView.VersId ?? default,
			Uid = letterView.VersUid ?? default,
			DocumentId = letterView.Id,
			DateSend = letterView.DateSend,
			HasRat = letterView.RatState,
			LetterDirection = letterView.LetterDirection,
			NumberSend = letterView.NumberSend,
			TempNumberSend = letterView.TempNumberSend,
			StateId = letterView.VersStateId,
			DateBegin = letterView.VersDateBegin,
			DateEnd = letterView.VersDateEnd,
			PreparerName = letterView.PreparerUserName,
			PreparerUid = letterView.PreparerUserUid,
			DateCreate = letterView.VersDateCreate ?? default,
			AuthorUid = letterView.VersAuthorUid,
			Comment = letterView.VersComment,
			IsReady = letterView.VersIsReady ?? default,
			DatePublished = letterView.VersDatePublished,
			PublisherUid = letterView.VersPublisherUid,
			PublisherTxt = letterView.VersPublisherTxt,
			IsTemplate = letterView.VersIsTemplate
		};
	}
	/// <summary>
	/// Built only from document-level columns. Each nullable key, type and flag that the entity
	/// needs as non-null becomes 0, false or Guid.Empty.
	/// </summary>
	public static explicit operator DocDocument(DocLetterView letterView)
	{
		return new DocDocument
		{
			Id = letterView.Id ?? default,
			Uid = letterView.Uid ?? default,
			StateId = letterView.StateId,
			DateCreate = letterView.DateCreate,
			Comment = letterView.Comment,
			AuthorUid = letterView.AuthorUid,
			ActualVersionId = letterView.ActualVersionId,
			Name = letterView.Name,
			IsReady = letterView.IsReady ?? default,
			TypeId = letterView.TypeId ?? default,
			SubtypeId = letterView.SubtypeId ?? default,
			KindId = letterView.KindId ?? default,
			RatState = letterView.RatState,
		};
	}

	public int? Id { get; set; }//внешний ключ на документ
	public Guid? Uid { get; set; }//уид документа
	public int? StateId { get; set; }
	public DateTime? DateCreate { get; set; }
	public string Comment { get; set; }
	public Guid? AuthorUid { get; set; }
	public string AuthorName { get; set; }
	public int? ActualVersionId { get; set; }
	public string Name { get; set; }
	public bool? IsReady { get; set; }
	public int? TypeId { get; set; }
	public int? SubtypeId { get; set; }
	public int? KindId { get; set; }
	public int? RatState { get; set; }
	/// <summary>
	/// These Vers-prefixed columns describe the version shown in this row and are what the
	/// DocDocumentVersion conversion reads.
	/// </summary>
	public int? VersId { get; set; }
	public Guid? VersUid { get; set; }
	public DateTime? VersDateCreate { get; set; }
	public DateTime? VersDateBegin { get; set; }
	public DateTime? VersDateEnd { get; set; }
	public Guid? VersAuthorUid { get; set; }
	public int? VersStateId { get; set; }
	public string VersComment { get; set; }
	public bool? VersIsReady { get; set; }
	public DateTime? VersDatePublished { get; set; }
	public string VersPublisherTxt { get; set; }
	public Guid? VersPublisherUid { get; set; }
	/// <summary>
	/// None of the three conversions copies these action totals, so they exist only on the view.
	/// </summary>
	public long? ActionTotal { get; set; }
	public long? ActionRead { get; set; }
	public long? ActionDone { get; set; }
	public string Subject { get; set; }
	public DateTime? DateSend { get; set; }
	public Guid? ControlUserUid { get; set; }
	public string ControlUserName { get; set; }
	public string NumberPages { get; set; }
	public string NumberSend { get; set; }
	public Guid? PreparerUserUid { get; set; }
	public string PreparerUserName { get; set; }
	public int? LetterPriority { get; set; }
	public int? LetterDirection { get; set; }
	public string TempNumberSend { get; set; }
	public Guid? UnitUid { get; set; }
	public bool? VersIsTemplate { get; set; }
}
