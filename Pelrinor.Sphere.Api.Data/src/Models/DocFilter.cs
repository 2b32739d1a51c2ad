/*
 * Search criteria for document lists. DocFilter holds the shared text, project, period and paging
 * values. The letter and contract filters inherit from it and add their own criteria, while the
 * letter admin filter is a separate type with toggles that choose which fields are searched. Each
 * period is stored as an int, PeriodVal, and exposed as FilterPeriod through a casting property.
 */
using Pelrinor.Sphere.Api.Data.Extensions;
using System;
using System.Collections.Generic;

namespace Pelrinor.Sphere.Api.Data.Models;

public class DocFilter
{
	public string DocId { get; set; }
	public string FindText { get; set; }
	/// <summary>
	/// Guid.Empty is the default here when no project is given.
	/// </summary>
	public Guid Project { get; set; } = Guid.Empty;
	public int OtherQuery { get; set; }
	public Period PeriodDates { get; set; }
	public bool? IsActive { get; set; }
	public int PeriodVal { get; set; }
	/// <summary>
	/// The cast is not checked, so a PeriodVal that matches no FilterPeriod member yields an
	/// undefined value. Period(FilterPeriod) turns such a value into null Start and End.
	/// </summary>
	public FilterPeriod Period
	{
		get { return (FilterPeriod)PeriodVal; }
		set { PeriodVal = (int)value; }
	}
	public bool IsExactly { get; set; }
	/// <summary>
	/// Limit and Offset together give paging, for example Offset 20 with Limit 10 for the third
	/// page of ten.
	/// </summary>
	public int Limit { get; set; }
	public int Offset { get; set; }
	public LazyLoadArgs LazyLoadArgs { get; set; }

	public DocFilter()
	{
		// FindText starts as an empty string rather than null, so text checks need no null guard.
		FindText = "";
	}
}

public class DocLetterFilter : DocFilter
{
	public bool? SearchIsDone { get; set; } = null;
	public bool? SearchIsReady { get; set; } = null;
	/// <summary>
	/// The null initializer is overwritten by the constructor, so a new instance always starts with
	/// an empty Tags list.
	/// </summary>
	public List<AppListTag> Tags { get; set; } = null;
	public List<int> Types { get; set; }
	public List<int> Subtypes { get; set; }
	public List<int> Kindes { get; set; }
	public int Direction { get; set; }

	public bool SearchOrders { get; set; }
	public bool SearchDirectives { get; set; }

	public string LetterNum { get; set; } = null;
	public string BSONum { get; set; } = null;
	public string LetterPreparer { get; set; } = null;

	public Guid? Preparer { get; set; } = null;
	public Guid? Partner { get; set; } = null;
	public Guid? RecieverOrgUnitUid { get; set; } = null;
	public Guid? SenderOrgUnitUid { get; set; } = null;
	public Guid? RecieverPersonUid { get; set; } = null;
	public Guid? SenderPersonUid { get; set; } = null;
	public Guid? AuthorPersonUid { get; set; } = null;

	public bool? ActionIsReady { get; set; } = null;

	/// <summary>
	/// All four lists start empty, so callers can add items without null checks.
	/// </summary>
	public DocLetterFilter()
	{
		Types = new List<int>();
		Subtypes = new List<int>();
		Kindes = new List<int>();
		Tags = new List<AppListTag>();
	}
}

/// <summary>
/// Not derived from DocFilter, so it has its own period, exactness and limit fields.
/// </summary>
public class DocLetterAdminFilter
{
	/// <summary>
	/// Искать по заголовкам
	/// </summary>
	public bool SearchInHeaders { get; set; }
	/// <summary>
	/// Искать по комментариям и согласующим
	/// </summary>
	public bool SearchInComments { get; set; }
	/// <summary>
	/// Искать по номерам писем
	/// </summary>
	public bool SearchInNums { get; set; }
	/// <summary>
	/// Искать по отправителям и получателям
	/// </summary>
	public bool SearchInSendersReceivers { get; set; }
	/// <summary>
	/// Искать по исполнителям
	/// </summary>
	public bool SearchInPreparers { get; set; }
	/// <summary>
	/// Искать по авторам
	/// </summary>
	public bool SearchInAuthors { get; set; }
	/// <summary>
	/// Искать по бсо
	/// </summary>
	public bool SearchInBSO { get; set; }
	/// <summary>
	/// Опубликованные версии
	/// </summary>
	public bool SearchInPubs { get; set; }
	/// <summary>
	/// Не опубликованные версии
	/// </summary>
	public bool SearchInNotPubs { get; set; }

	public Period PeriodDates { get; set; }
	public bool IsExactly { get; set; }
	public List<int> DocsTypes { get; set; } = new List<int>();
	/// <summary>
	/// Искать по полю (ПоискПисемПоВсему)
	/// </summary>
	public bool SearchInAll { get; set; } = true;
	public string SearchString { get; set; } = string.Empty;
	public int PeriodVal { get; set; }
	/// <summary>
	/// Same int-backed cast as DocFilter.Period, with the same lack of range checking.
	/// </summary>
	public FilterPeriod Period
	{
		get { return (FilterPeriod)PeriodVal; }
		set { PeriodVal = (int)value; }
	}
	public int Limit { get; set; }
}

public class DocContractFilter : DocFilter
{
	/// <summary>
	/// String fields default to empty and Guid fields to Guid.Empty, so a new filter has no null
	/// criteria.
	/// </summary>
	public string ContractNumber { get; set; } = "";
	public Guid PartyGuid { get; set; } = Guid.Empty;
	public Guid ResponsibleEmployeeGuid { get; set; } = Guid.Empty;
	public Guid OrgUnit { get; set; } = Guid.Empty;
	public string OkpdCode { get; set; } = string.Empty;
	public string Price { get; set; } = "";
	public int ExcludeState { get; set; }

	public DateTime BeginPeriod { get; set; }
	public DateTime EndPeriod { get; set; }

	public int PurchasePunkt { get; set; }
	public int StatusId { get; set; }
	public List<int> StatusIdList { get; set; }
	public List<int> Types { get; set; }
	public int Type { get; set; }

	/// <summary>
	/// The base constructor sets FindText first, then both list fields are made empty.
	/// </summary>
	public DocContractFilter() : base()
	{
		StatusIdList = new List<int>();
		Types = new List<int>();
	}
}
