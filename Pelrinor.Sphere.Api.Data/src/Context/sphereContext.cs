/*
 * Exposes the database model through one Entity Framework Core context. The constructor hands the
 * caller's options to DbContext, and each DbSet property below is the entry point for LINQ queries
 * and for tracked inserts, updates and deletes of one entity type. A caller builds or receives an
 * instance, reads and changes entities through these sets, then calls SaveChanges on the same
 * instance to write what its change tracker recorded. Every set on an instance shares that
 * instance's tracker and connection, so related entities loaded through different sets are tracked
 * together. The class only lists sets, and any mapping beyond convention must come from the model
 * configuration.
 */
using Pelrinor.Sphere.Api.Data.Models;
using System;
using Microsoft.EntityFrameworkCore;
using AppDomain = Pelrinor.Sphere.Api.Data.Models.AppDomain;

namespace Pelrinor.Sphere.Api.Data.Context;

public partial class sphereContext : DbContext
{
    /// <summary>
    /// The options carry the provider and connection settings and are passed to DbContext
    /// unchanged, so this context talks to whichever database the caller set up. A DbContext
    /// instance is not thread-safe: use one instance per unit of work and do not run parallel
    /// queries on it. Because the class is partial, other declarations of it can add model
    /// configuration without editing this list of sets.
    /// </summary>
    public sphereContext(DbContextOptions<sphereContext> options)
        : base(options)
    {
    }

    /// <summary>
    /// Each set is public with a setter so that DbContext can assign it when the context is built,
    /// and virtual so that a subclass or a mocking library can replace it. By EF Core convention,
    /// the property name is the default table name unless the model configuration maps the entity
    /// elsewhere. Renaming a property can therefore change which table is queried.
    /// </summary>
    public virtual DbSet<AdmBookAdmonition> AdmBookAdmonition { get; set; }

    /// <summary>
    /// Adding an entity through a set only marks it Added in this instance's change tracker. The
    /// row is written when SaveChanges runs on the same instance, not when Add returns, and the
    /// change is lost if the instance is disposed first.
    /// </summary>
    public virtual DbSet<AdmBookAdmonitionComment> AdmBookAdmonitionComment { get; set; }

    public virtual DbSet<AdmBookAdmonitionDecision> AdmBookAdmonitionDecision { get; set; }

    /// <summary>
    /// Find on a set first looks among the entities this instance already tracks and queries the
    /// database only on a miss. A second Find for the same key within one unit of work therefore
    /// returns the same object without a round trip.
    /// </summary>
    public virtual DbSet<AdmBookProduct> AdmBookProduct { get; set; }

    public virtual DbSet<AdmBookResponsibles> AdmBookResponsibles { get; set; }

    /// <summary>
    /// A LINQ query on a set is deferred: chaining Where or Select sends nothing, and the SQL runs
    /// only when the query is enumerated, for example by ToList, First, Count or a foreach loop.
    /// </summary>
    public virtual DbSet<AppActivity> AppActivity { get; set; }

    /// <summary>
    /// If the model configuration gives AppActivityView no key, rows can still be read through this
    /// set, but an Add, Update or Remove on it makes SaveChanges throw.
    /// </summary>
    public virtual DbSet<AppActivityView> AppActivityView { get; set; }

    /// <summary>
    /// Entities returned by an ordinary query are tracked, so editing a property and then calling
    /// SaveChanges updates that row. AsNoTracking on a read-only query skips the tracking and the
    /// later change detection.
    /// </summary>
    public virtual DbSet<AppDict> AppDict { get; set; }

    public virtual DbSet<AppDictCat> AppDictCat { get; set; }

    /// <summary>
    /// The file imports System as well as the models namespace, and both contain an AppDomain. The
    /// alias makes the name here mean the entity type, and without it this line would fail to
    /// compile as ambiguous.
    /// </summary>
    public virtual DbSet<AppDomain> AppDomain { get; set; }

    public virtual DbSet<AppDomainDocDept> AppDomainDocDept { get; set; }

    public virtual DbSet<AppDomainRole> AppDomainRole { get; set; }

    /// <summary>
    /// Remove marks a tracked entity Deleted. If other rows still point at it through a required
    /// foreign key, SaveChanges either cascades the delete or fails, depending on the delete
    /// behavior the model sets.
    /// </summary>
    public virtual DbSet<AppDomainUser> AppDomainUser { get; set; }

    public virtual DbSet<AppListTag> AppListTag { get; set; }

    public virtual DbSet<AppListTagOrgUnitView> AppListTagOrgUnitView { get; set; }

    public virtual DbSet<AppNote> AppNote { get; set; }

    public virtual DbSet<AppNumeration> AppNumeration { get; set; }

    public virtual DbSet<AppNumerationRegistry> AppNumerationRegistry { get; set; }

    public virtual DbSet<AppObject> AppObject { get; set; }

    /// <summary>
    /// Attach or Update throws when this instance already tracks a different object with the same
    /// key. An object loaded by another instance should therefore not be attached while a copy of
    /// it is tracked here.
    /// </summary>
    public virtual DbSet<AppObjectChange> AppObjectChange { get; set; }

    public virtual DbSet<AppObjectDomain> AppObjectDomain { get; set; }

    public virtual DbSet<AppObjectFile> AppObjectFile { get; set; }

    public virtual DbSet<AppObjectListTagView> AppObjectListTagView { get; set; }

    public virtual DbSet<AppObjectTag> AppObjectTag { get; set; }

    /// <summary>
    /// Filtering with Where before ToList keeps the filter in SQL. Calling ToList first loads every
    /// row of the set into memory and filters afterwards, so for a set of 10,000 rows all 10,000
    /// are read.
    /// </summary>
    public virtual DbSet<AppProductionCalendar> AppProductionCalendar { get; set; }

    public virtual DbSet<AppRatificationItem> AppRatificationItem { get; set; }

    public virtual DbSet<AppRoutingRules> AppRoutingRules { get; set; }

    /// <summary>
    /// SaveChanges writes the pending changes of all sets on this instance in one call. With a
    /// relational provider it wraps them in a single transaction by default, so if one statement
    /// fails none of the batch is committed.
    /// </summary>
    public virtual DbSet<AppSettings> AppSettings { get; set; }

    public virtual DbSet<AppTag> AppTag { get; set; }

    public virtual DbSet<AsppAuditDocuments> AsppAuditDocuments { get; set; }

    public virtual DbSet<AsppAuditOrders> AsppAuditOrders { get; set; }

    public virtual DbSet<AsppComponentMaterials> AsppComponentMaterials { get; set; }

    /// <summary>
    /// Without an OrderBy, rows come back in whatever order the database chooses. Paging with
    /// Skip(20).Take(10) returns rows 21 to 30 reliably only when an OrderBy fixes the order first.
    /// </summary>
    public virtual DbSet<AsppComponents> AsppComponents { get; set; }

    public virtual DbSet<AsppDocComponents> AsppDocComponents { get; set; }

    public virtual DbSet<AsppDocCustomMaterials> AsppDocCustomMaterials { get; set; }

    public virtual DbSet<AsppDocProcesses> AsppDocProcesses { get; set; }

    public virtual DbSet<AsppDocs> AsppDocs { get; set; }

    public virtual DbSet<AsppMaterials> AsppMaterials { get; set; }

    /// <summary>
    /// First returns the first match and throws on none, while FirstOrDefault returns null on none.
    /// Single throws when the query matches zero rows or more than one, so with two matching rows
    /// only the First variants succeed.
    /// </summary>
    public virtual DbSet<AsppOrders> AsppOrders { get; set; }

    public virtual DbSet<AsppProcessMaterials> AsppProcessMaterials { get; set; }

    public virtual DbSet<AsppProcesses> AsppProcesses { get; set; }

    public virtual DbSet<AsppUnits> AsppUnits { get; set; }

    /// <summary>
    /// The property name is plural while the entity type is singular. Under the default convention
    /// the table name follows the property name, so changing either name can move the mapping.
    /// </summary>
    public virtual DbSet<BoardFieldValue> BoardFieldValue { get; set; }

    /// <summary>
    /// The property is BoardLogs while the entity type is BoardLog. Code reaches these rows through
    /// context.BoardLogs or through Set&lt;BoardLog&gt;(), which looks the set up by type rather
    /// than by name.
    /// </summary>
    public virtual DbSet<BoardLog> BoardLogs { get; set; }

    public virtual DbSet<BoardProject> BoardProject { get; set; }

    public virtual DbSet<BoardProjectBoardTaskState> BoardProjectBoardTaskState { get; set; }

    public virtual DbSet<BoardSprintHistory> BoardSprintHistory { get; set; }

    /// <summary>
    /// Include on a query through this set loads the named related entities with the results.
    /// Without it, navigation properties of the results are filled only for related entities this
    /// instance already tracks, or by lazy loading if that is enabled.
    /// </summary>
    public virtual DbSet<BoardTask> BoardTask { get; set; }

    /// <summary>
    /// The entity type and the property here share the plural name.
    /// </summary>
    public virtual DbSet<BoardTaskLogs> BoardTaskLogs { get; set; }

    public virtual DbSet<BoardTaskState> BoardTaskState { get; set; }

    public virtual DbSet<BoardTaskWatcher> BoardTaskWatcher { get; set; }

    /// <summary>
    /// Update on a detached entity marks every property modified, so all mapped columns are
    /// written. Changing a tracked entity instead writes only the properties that differ from the
    /// values loaded.
    /// </summary>
    public virtual DbSet<CalCalendar> CalCalendar { get; set; }

    public virtual DbSet<CalCalendarRole> CalCalendarRole { get; set; }

    public virtual DbSet<CalEvent> CalEvent { get; set; }

    public virtual DbSet<CalEventComment> CalEventComment { get; set; }

    public virtual DbSet<CalEventMember> CalEventMember { get; set; }

    public virtual DbSet<CalEventSubscriber> CalEventSubscriber { get; set; }

    /// <summary>
    /// By convention each set property here adds its entity type to the model, so a type listed in
    /// this class is mapped even if no other configuration mentions it.
    /// </summary>
    public virtual DbSet<CdaFileInfo> CdaFileInfo { get; set; }

    public virtual DbSet<CdaFolder> CdaFolder { get; set; }

    public virtual DbSet<CdaProject> CdaProject { get; set; }

    public virtual DbSet<CdaSignatureInfo> CdaSignatureInfo { get; set; }

    public virtual DbSet<ChatMessage> ChatMessage { get; set; }

    public virtual DbSet<Contract> Contract { get; set; }

    public virtual DbSet<ContractStep> ContractStep { get; set; }

    public virtual DbSet<CrmPartner> CrmPartner { get; set; }

    public virtual DbSet<CrmPartnerType> CrmPartnerType { get; set; }

    public virtual DbSet<CrmPartnerUser> CrmPartnerUser { get; set; }

    public virtual DbSet<CrmPartnerView> CrmPartnerView { get; set; }

    public virtual DbSet<DocActionsFix> DocActionsFix { get; set; }

    public virtual DbSet<DocActionsView> DocActionsView { get; set; }

    public virtual DbSet<DocContract> DocContract { get; set; }

    public virtual DbSet<DocContractNomenclature> DocContractNomenclature { get; set; }

    public virtual DbSet<DocContractNomenclatureView> DocContractNomenclatureView { get; set; }

    public virtual DbSet<DocContractParty> DocContractParty { get; set; }

    public virtual DbSet<DocContractPartyView> DocContractPartyView { get; set; }

    public virtual DbSet<DocContractView> DocContractView { get; set; }

    public virtual DbSet<DocDepartment> DocDepartment { get; set; }

    public virtual DbSet<DocDepartmentUser> DocDepartmentUser { get; set; }

    /// <summary>
    /// Two queries on the same instance must not overlap. Starting a second ToListAsync on this or
    /// any other set before the first is awaited throws, because every set uses the one context.
    /// </summary>
    public virtual DbSet<DocDocument> DocDocument { get; set; }

    public virtual DbSet<DocDocumentComment> DocDocumentComment { get; set; }

    public virtual DbSet<DocDocumentCommentView> DocDocumentCommentView { get; set; }

    public virtual DbSet<DocDocumentDocumentLink> DocDocumentDocumentLink { get; set; }

    public virtual DbSet<DocDocumentDocumentLinkView> DocDocumentDocumentLinkView { get; set; }

    public virtual DbSet<DocDocumentNumering> DocDocumentNumering { get; set; }

    public virtual DbSet<DocDocumentProject> DocDocumentProject { get; set; }

    public virtual DbSet<DocDocumentProjectView> DocDocumentProjectView { get; set; }

    public virtual DbSet<DocDocumentVersion> DocDocumentVersion { get; set; }

    public virtual DbSet<DocDocumentVersionAction> DocDocumentVersionAction { get; set; }

    public virtual DbSet<DocDocumentVersionActionView> DocDocumentVersionActionView { get; set; }

    public virtual DbSet<DocDocumentVersionDelivery> DocDocumentVersionDelivery { get; set; }

    public virtual DbSet<DocDocumentVersionFix> DocDocumentVersionFix { get; set; }

    public virtual DbSet<DocDocumentVersionFix2> DocDocumentVersionFix2 { get; set; }

    public virtual DbSet<DocDocumentVersionTransfer> DocDocumentVersionTransfer { get; set; }

    /// <summary>
    /// Queries through this set return only what the mapped source provides. Saving through it
    /// needs a key and a writable mapping for the entity type.
    /// </summary>
    public virtual DbSet<DocDocumentVersionViewBase> DocDocumentVersionViewBase { get; set; }

    public virtual DbSet<DocDocumentView> DocDocumentView { get; set; }

    /// <summary>
    /// Tracked entities stay referenced until the instance is disposed. A loop that loads many rows
    /// through this set on one instance keeps enlarging its change tracker and slows every later
    /// SaveChanges.
    /// </summary>
    public virtual DbSet<DocFile> DocFile { get; set; }

    public virtual DbSet<DocFileApprovalView> DocFileApprovalView { get; set; }

    public virtual DbSet<DocFileAudit> DocFileAudit { get; set; }

    public virtual DbSet<DocFileAuditView> DocFileAuditView { get; set; }

    public virtual DbSet<DocFileView> DocFileView { get; set; }

    public virtual DbSet<DocLetter> DocLetter { get; set; }

    public virtual DbSet<DocLetterParticipant> DocLetterParticipant { get; set; }

    /// <summary>
    /// Contains on an in-memory list inside a Where translates to an SQL IN clause. Filtering by
    /// three known ids therefore sends one query with those three values rather than three queries.
    /// </summary>
    public virtual DbSet<DocLetterParticipantView> DocLetterParticipantView { get; set; }

    public virtual DbSet<DocLetterReceiveMark> DocLetterReceiveMark { get; set; }

    public virtual DbSet<DocLetterReceiveMarkView> DocLetterReceiveMarkView { get; set; }

    public virtual DbSet<DocLetterView> DocLetterView { get; set; }

    /// <summary>
    /// Reading a value, changing it and saving it through this set takes two round trips, and
    /// another instance can change the row in between. Only a concurrency token in the model turns
    /// that into a DbUpdateConcurrencyException instead of a silent overwrite.
    /// </summary>
    public virtual DbSet<DocNumerationCounters> DocNumerationCounters { get; set; }

    public virtual DbSet<DocNumerationTemplates> DocNumerationTemplates { get; set; }

    public virtual DbSet<DocNumerationView> DocNumerationView { get; set; }

    public virtual DbSet<DocVersionActionView> DocVersionActionView { get; set; }

    public virtual DbSet<Documents> Documents { get; set; }

    public virtual DbSet<ExportSecUser> ExportSecUser { get; set; }

    public virtual DbSet<ExportTable> ExportTable { get; set; }

    public virtual DbSet<ExportTableDocDocument> ExportTableDocDocument { get; set; }

    public virtual DbSet<ExportTableDocDocumentDocumentLink> ExportTableDocDocumentDocumentLink { get; set; }

    public virtual DbSet<ExportTableDocDocumentVersion> ExportTableDocDocumentVersion { get; set; }

    public virtual DbSet<ExportTableDocDocumentVersionAction> ExportTableDocDocumentVersionAction { get; set; }

    public virtual DbSet<ExportTableProject> ExportTableProject { get; set; }

    public virtual DbSet<Faq> Faq { get; set; }

    public virtual DbSet<FavouriteDocs> FavouriteDocs { get; set; }

    public virtual DbSet<Favourites> Favourites { get; set; }

    public virtual DbSet<Group> Group { get; set; }

    public virtual DbSet<GroupBoardProject> GroupBoardProject { get; set; }

    public virtual DbSet<GroupSecUser> GroupSecUser { get; set; }

    public virtual DbSet<InfUserTransfer> InfUserTransfer { get; set; }

    public virtual DbSet<LpChangeLogs> LpChangeLogs { get; set; }

    public virtual DbSet<LpChangeLogsView> LpChangeLogsView { get; set; }

    public virtual DbSet<LpDepDomain> LpDepDomain { get; set; }

    public virtual DbSet<LpDepartment> LpDepartment { get; set; }

    public virtual DbSet<LpOrgBranch> LpOrgBranch { get; set; }

    public virtual DbSet<LpPmo> LpPmo { get; set; }

    public virtual DbSet<LpPmoFactor> LpPmoFactor { get; set; }

    public virtual DbSet<LpPmoList> LpPmoList { get; set; }

    public virtual DbSet<LpPmoListDepartment> LpPmoListDepartment { get; set; }

    public virtual DbSet<LpPmoListSnapshot> LpPmoListSnapshot { get; set; }

    public virtual DbSet<LpPmoListView> LpPmoListView { get; set; }

    public virtual DbSet<LpPmoSnapshot> LpPmoSnapshot { get; set; }

    public virtual DbSet<LpPmoView> LpPmoView { get; set; }

    public virtual DbSet<LpSout> LpSout { get; set; }

    public virtual DbSet<LpSoutRight> LpSoutRight { get; set; }

    public virtual DbSet<LpSoutView> LpSoutView { get; set; }

    public virtual DbSet<LpUser> LpUser { get; set; }

    public virtual DbSet<LpUserEmplTraining> LpUserEmplTraining { get; set; }

    public virtual DbSet<LpUserEmplTrainingView> LpUserEmplTrainingView { get; set; }

    public virtual DbSet<LpUserEmployment> LpUserEmployment { get; set; }

    public virtual DbSet<LpUserEmploymentView> LpUserEmploymentView { get; set; }

    public virtual DbSet<LpWorkplace> LpWorkplace { get; set; }

    public virtual DbSet<ManOkpd> ManOkpd { get; set; }

    public virtual DbSet<ManOkpdTag> ManOkpdTag { get; set; }

    public virtual DbSet<MessageSettings> MessageSettings { get; set; }

    public virtual DbSet<MonActivity> MonActivity { get; set; }

    /// <summary>
    /// Once the instance is disposed, querying this or any other set on it throws
    /// ObjectDisposedException. Entities already loaded remain usable as plain objects but are no
    /// longer tracked.
    /// </summary>
    public virtual DbSet<MonActivityUnique> MonActivityUnique { get; set; }

    public virtual DbSet<MonError> MonError { get; set; }

    public virtual DbSet<MsgMessage> MsgMessage { get; set; }

    public virtual DbSet<MsgNotificationOption> MsgNotificationOption { get; set; }

    public virtual DbSet<MsgNotificationSettings> MsgNotificationSettings { get; set; }

    public virtual DbSet<MsgNews> MsgNews { get; set; }

    public virtual DbSet<MsgNewsRole> MsgNewsRole { get; set; }

    public virtual DbSet<MsgNewsUser> MsgNewsUser { get; set; }

    public virtual DbSet<MsgNewsUsersView> MsgNewsUsersView { get; set; }

    public virtual DbSet<MsgUsersettings> MsgUsersettings { get; set; }

    public virtual DbSet<ObjLink> ObjLink { get; set; }

    public virtual DbSet<ObjLinkView> ObjLinkView { get; set; }

    public virtual DbSet<OblObligation> OblObligation { get; set; }

    public virtual DbSet<OblObligationObligationLink> OblObligationObligationLink { get; set; }

    public virtual DbSet<OblObligationObligationLinkView> OblObligationObligationLinkView { get; set; }

    public virtual DbSet<OblObligationProject> OblObligationProject { get; set; }

    public virtual DbSet<OblObligationProjectView> OblObligationProjectView { get; set; }

    public virtual DbSet<OblObligationStep> OblObligationStep { get; set; }

    public virtual DbSet<OblProfit> OblProfit { get; set; }

    public virtual DbSet<OneSAction> OneSAction { get; set; }

    /// <summary>
    /// This set maps a type separate from the one above. Changes written through one of them are
    /// not tracked by the other.
    /// </summary>
    public virtual DbSet<OneSActionLegacy> OneSActionLegacy { get; set; }

    public virtual DbSet<OpenApiKey> OpenApiKey { get; set; }

    public virtual DbSet<OrgUnit> OrgUnit { get; set; }

    public virtual DbSet<OrgUnitUser> OrgUnitUser { get; set; }

    public virtual DbSet<OrgUnitUserView> OrgUnitUserView { get; set; }

    public virtual DbSet<OrgUserDelegate> OrgUserDelegate { get; set; }

    public virtual DbSet<PmActivity> PmActivity { get; set; }

    public virtual DbSet<PmComment> PmComment { get; set; }

    public virtual DbSet<PmCpeList> PmCpeList { get; set; }

    public virtual DbSet<PmDateByTask> PmDateByTask { get; set; }

    public virtual DbSet<PmProject> PmProject { get; set; }

    public virtual DbSet<PmProjectReadMark> PmProjectReadMark { get; set; }

    public virtual DbSet<PmTask> PmTask { get; set; }

    public virtual DbSet<SecUser> SecUser { get; set; }

    /// <summary>
    /// This set and the ones after it break the alphabetical run of the list. Property order has no
    /// effect on the model, so a new set can be placed anywhere in the class.
    /// </summary>
    public virtual DbSet<DocDocumentVersionView> DocDocumentVersionView { get; set; }

    public virtual DbSet<OrgStructureDepartment> OrgStructureDepartment { get; set; }

    public virtual DbSet<PpChangeHistory> PpChangeHistory { get; set; }

    public virtual DbSet<PpCorrection> PpCorrection { get; set; }

    public virtual DbSet<PpDailyRaport> PpDailyRaport { get; set; }

    public virtual DbSet<PpManufactoryComprasion> PpManufactoryComprasion { get; set; }

    public virtual DbSet<PpParserAction> PpParserAction { get; set; }

    public virtual DbSet<PpProdPlan> PpProdPlan { get; set; }

    public virtual DbSet<PpProdPlanKit> PpProdPlanKit { get; set; }

    public virtual DbSet<PpProdPlanKitComponent> PpProdPlanKitComponent { get; set; }

    public virtual DbSet<PpProduct> PpProduct { get; set; }

    public virtual DbSet<PpRawChange> PpRawChange { get; set; }

    public virtual DbSet<PpRawRaport> PpRawRaport { get; set; }

    public virtual DbSet<ProProject> ProProject { get; set; }

    public virtual DbSet<ProProjectCat> ProProjectCat { get; set; }

    public virtual DbSet<ProProjectRight> ProProjectRight { get; set; }

    /// <summary>
    /// A Select that projects into a new shape returns untracked results, so editing them and
    /// calling SaveChanges writes nothing for this set.
    /// </summary>
    public virtual DbSet<ProTask> ProTask { get; set; }

    public virtual DbSet<ProTaskCat> ProTaskCat { get; set; }

    public virtual DbSet<ProTaskComment> ProTaskComment { get; set; }

    public virtual DbSet<ProTaskCommentView> ProTaskCommentView { get; set; }

    public virtual DbSet<ProTaskNotify> ProTaskNotify { get; set; }

    public virtual DbSet<ProTaskNotifyView> ProTaskNotifyView { get; set; }

    public virtual DbSet<ProTaskRelation> ProTaskRelation { get; set; }

    public virtual DbSet<ProTaskResource> ProTaskResource { get; set; }

    public virtual DbSet<ProTaskResourceView> ProTaskResourceView { get; set; }

    public virtual DbSet<ProTaskView> ProTaskView { get; set; }

    public virtual DbSet<RatProcStepView> RatProcStepView { get; set; }

    public virtual DbSet<RatProcView> RatProcView { get; set; }

    public virtual DbSet<RatProcess> RatProcess { get; set; }

    public virtual DbSet<RatProcessAdmonition> RatProcessAdmonition { get; set; }

    public virtual DbSet<RatProcessObject> RatProcessObject { get; set; }

    public virtual DbSet<RatProcessStep> RatProcessStep { get; set; }

    public virtual DbSet<RatProcessStepXtResponsiblelist> RatProcessStepXtResponsiblelist { get; set; }

    public virtual DbSet<RatProcessStepXtResponsiblelistView> RatProcessStepXtResponsiblelistView { get; set; }

    public virtual DbSet<RatProcessTemplate> RatProcessTemplate { get; set; }

    public virtual DbSet<RatProcessTemplateXtResponsiblelist> RatProcessTemplateXtResponsiblelist { get; set; }

    public virtual DbSet<RatProcessTemplateXtResponsiblelistView> RatProcessTemplateXtResponsiblelistView { get; set; }

    public virtual DbSet<RatProcessTemplateXtStep> RatProcessTemplateXtStep { get; set; }

    public virtual DbSet<RatProcessTemplateXtStepResponsiblelist> RatProcessTemplateXtStepResponsiblelist { get; set; }

    public virtual DbSet<RatProcessTemplateXtStepResponsiblelistView> RatProcessTemplateXtStepResponsiblelistView { get; set; }

    public virtual DbSet<RatProcessTemplateXtStepView> RatProcessTemplateXtStepView { get; set; }

    public virtual DbSet<RatProcessXtResponsiblelist> RatProcessXtResponsiblelist { get; set; }

    public virtual DbSet<RatProcessXtResponsiblelistView> RatProcessXtResponsiblelistView { get; set; }

    public virtual DbSet<SecRight> SecRight { get; set; }

    public virtual DbSet<SecRightCat> SecRightCat { get; set; }

    public virtual DbSet<SecRole> SecRole { get; set; }

    public virtual DbSet<SecRoleRightCat> SecRoleRightCat { get; set; }

    public virtual DbSet<SecUserRole> SecUserRole { get; set; }

    public virtual DbSet<SecUserSendersList> SecUserSendersList { get; set; }

    public virtual DbSet<SecUserSub> SecUserSub { get; set; }

    public virtual DbSet<SecUserSubActualView> SecUserSubActualView { get; set; }

    public virtual DbSet<SecUserSubActualWithTypeView> SecUserSubActualWithTypeView { get; set; }

    public virtual DbSet<SupportRequest> SupportRequest { get; set; }

    public virtual DbSet<SupportRequestView> SupportRequestView { get; set; }

    public virtual DbSet<Templates> Templates { get; set; }

    public virtual DbSet<TemplatesData> TemplatesData { get; set; }

    /// <summary>
    /// A new entity type becomes reachable through this context by adding a DbSet property anywhere
    /// in the class or in another partial declaration of it, plus whatever mapping the default
    /// conventions do not derive.
    /// </summary>
    public virtual DbSet<Video> Video { get; set; }
}
