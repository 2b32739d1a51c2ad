/*
 * Flat view row for one letter participant, with names joined in. The explicit conversion builds a
 * DocLetterParticipant from it by copying identifiers and turning nullable keys into defaults.
 */
using System;

namespace Pelrinor.Sphere.Api.Data.Models;

public class DocLetterParticipantView
{
	public int? Id { get; set; }
	public Guid? Uid { get; set; }
	public Guid? LetterUid { get; set; }
	public int? RoleTypeId { get; set; }
	public Guid? OrgUid { get; set; }
	public string OrgName { get; set; }
	public Guid? UnitUid { get; set; }
	public string UnitName { get; set; }
	public Guid? EmployeeUid { get; set; }
	public string EmployeeName { get; set; }
	public int? ParticipantType { get; set; }
	public string BsoNum { get; set; }
	public int? DeliveryType { get; set; }

	/// <summary>
	/// A null Id or RoleTypeId becomes 0 and a null LetterUid becomes Guid.Empty. OrgName and
	/// UnitName stay on the view and are not copied. A null view throws when its properties are
	/// read.
	/// </summary>
	public static explicit operator DocLetterParticipant(DocLetterParticipantView participantView)
	{
		return new DocLetterParticipant
		{
			Id = participantView.Id ?? default,
			Uid = participantView.Uid,
			LetterUid = participantView.LetterUid ?? default,
			BsoNum = participantView.BsoNum,
			DeliveryType = participantView.DeliveryType,
			EmployeeUid = participantView.EmployeeUid,
			EmployeeName = participantView.EmployeeName,
			OrgUid = participantView.OrgUid,
			ParticipantType = participantView.ParticipantType,
			RoleTypeId = participantView.RoleTypeId ?? default,
			UnitUid = participantView.UnitUid
		};
	}
}
