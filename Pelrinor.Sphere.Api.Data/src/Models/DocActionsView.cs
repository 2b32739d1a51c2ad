using System;

namespace Pelrinor.Sphere.Api.Data.Models;

/// <summary>
/// Поручение по документу со сроком исполнения, как его читают отчеты об истекших поручениях
/// </summary>
public class DocActionsView
{
	public int? DocActionId { get; set; }
	public Guid? ResponsibleUid { get; set; }
	/// <summary>
	/// Начало исполнения
	/// </summary>
	public DateTime? Start { get; set; }
	/// <summary>
	/// Срок исполнения
	/// </summary>
	public DateTime? DateExpired { get; set; }
	/// <summary>
	/// Дата закрытия исполнения
	/// </summary>
	public DateTime? DateProgressClose { get; set; }
	public string DocName { get; set; }
	public string DocRegNumber { get; set; }
}
