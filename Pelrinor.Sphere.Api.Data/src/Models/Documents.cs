using System;

namespace Pelrinor.Sphere.Api.Data.Models;

/// <summary>
/// Документ с карточкой исполнения, как его читают отчеты об истекших документах
/// </summary>
public class Documents
{
	public int Id { get; set; }
	public DocumentCard Document { get; set; }
}

/// <summary>
/// Карточка документа (хранится в строке документа): срок исполнения, ответственный, даты и номер
/// </summary>
public class DocumentCard
{
	public DateTime? EndExecDateTime { get; set; }
	public Guid? ResponsibleUid { get; set; }
	public DateTime? ReceivedDate { get; set; }
	public DateTime? DateAdd { get; set; }
	public string NamePreview { get; set; }
	public string RegNumber { get; set; }
}
