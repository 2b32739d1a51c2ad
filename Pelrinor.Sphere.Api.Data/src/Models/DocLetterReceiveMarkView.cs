/*
 * Flat view row for a letter's receive mark. It converts explicitly into DocLetterReceiveMark.
 */
using System;

namespace Pelrinor.Sphere.Api.Data.Models;

public class DocLetterReceiveMarkView
{
	public int? Id { get; set; }
	public Guid? Uid { get; set; }
	public Guid? LetterUid { get; set; }
	public string NumberReceive { get; set; }
	public DateTime? DateReceive { get; set; }
	public Guid? DepartmentUid { get; set; }
	public string DepartmentName { get; set; }
	public string ReceiverName { get; set; }
	/// <summary>
	/// A null Id becomes 0 and a null LetterUid becomes Guid.Empty. DepartmentName is not copied,
	/// and a null view throws.
	/// </summary>
	public static explicit operator DocLetterReceiveMark(DocLetterReceiveMarkView markView)
	{
		return new DocLetterReceiveMark
		{
			Id = markView.Id ?? default,
			Uid = markView.Uid,
			DateReceive = markView.DateReceive,
			DepartmentUid = markView.DepartmentUid,
			LetterUid = markView.LetterUid ?? default,
			NumberReceive = markView.NumberReceive,
			ReceiverName = markView.ReceiverName
		};
	}
}
