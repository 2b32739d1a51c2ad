using Pelrinor.Sphere.Api.Data.Models;
using Microsoft.EntityFrameworkCore;

namespace Pelrinor.Sphere.Api.Data.Context;

/// <summary>
/// Keys of the entities that have no "Id" column: a row is told apart by its columns together, or
/// the entity is a view and has no key.
/// </summary>
public partial class sphereContext
{
    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        // ManufacturingRepository finds classifier codes by trigram similarity.
        modelBuilder.HasPostgresExtension("pg_trgm");
        modelBuilder.Entity<AppObject>().HasKey(x => x.Uid);
        modelBuilder.Entity<BoardProjectBoardTaskState>().HasKey(x => new { x.ProjectUid, x.TaskStateId });
        modelBuilder.Entity<BoardTaskWatcher>().HasKey(x => new { x.BoardTaskUid, x.UserUid });
        modelBuilder.Entity<DocActionsView>().ToView("DocActionsView").HasKey(x => x.DocActionId);
        modelBuilder.Entity<Faq>().HasKey(x => x.Uid);
        modelBuilder.Entity<FavouriteDocs>().HasKey(x => new { x.UserUid, x.ObjUid });
        modelBuilder.Entity<GroupBoardProject>().HasKey(x => new { x.ProjectUid, x.GroupUid });
        modelBuilder.Entity<GroupSecUser>().HasKey(x => new { x.GroupUid, x.UserUid });
        // A row of LpPmoView is an employment, with its PMO when it has one.
        modelBuilder.Entity<LpPmoView>().HasKey(x => x.EmploymentId);
        modelBuilder.Entity<LpPmoListDepartment>().HasKey(x => new { x.ListId, x.LpDepartmentId });
        modelBuilder.Entity<RatProcessObject>().HasKey(x => new { x.ProcUid, x.ObjUid });
        modelBuilder.Entity<RatProcessStepXtResponsiblelist>().HasKey(x => x.Uid);
        modelBuilder.Entity<RatProcessTemplateXtResponsiblelist>().HasKey(x => x.Uid);
        modelBuilder.Entity<RatProcessTemplateXtStep>().HasKey(x => x.Uid);
        modelBuilder.Entity<RatProcessTemplateXtStepResponsiblelist>().HasKey(x => x.Uid);
        modelBuilder.Entity<RatProcessXtResponsiblelist>().HasKey(x => x.Uid);
        modelBuilder.Entity<SecRight>().HasKey(x => new { x.CatId, x.NRule });
        modelBuilder.Entity<Video>().HasKey(x => x.Uid);
        modelBuilder.Entity<AppDomainUser>().HasNoKey().ToView("AppDomainUser");
        modelBuilder.Entity<AppObjectListTagView>().ToView("AppObjectListTagView");
        modelBuilder.Entity<CrmPartnerView>().ToView("CrmPartnerView");
        modelBuilder.Entity<DocDocumentDocumentLinkView>().ToView("DocDocumentDocumentLinkView");
        modelBuilder.Entity<DocDocumentProjectView>().ToView("DocDocumentProjectView");
        modelBuilder.Entity<DocDocumentVersionActionView>().ToView("DocDocumentVersionActionView");
        // A row a version of a document: the document's Id repeats.
        modelBuilder.Entity<DocDocumentVersionViewBase>().HasNoKey().ToView("DocDocumentVersionViewBase");
        modelBuilder.Entity<ProTaskCommentView>().ToView("ProTaskCommentView");
        modelBuilder.Entity<ProTaskNotifyView>().ToView("ProTaskNotifyView");
        modelBuilder.Entity<ProTaskResourceView>().ToView("ProTaskResourceView");
        modelBuilder.Entity<ProTaskView>().ToView("ProTaskView");
        modelBuilder.Entity<RatProcStepView>().ToView("RatProcStepView");
        modelBuilder.Entity<RatProcView>().ToView("RatProcView");
        modelBuilder.Entity<RatProcessStepXtResponsiblelistView>().ToView("RatProcessStepXtResponsiblelistView").HasKey(x => x.Uid);
        modelBuilder.Entity<RatProcessTemplateXtResponsiblelistView>().ToView("RatProcessTemplateXtResponsiblelistView").HasKey(x => x.Uid);
        modelBuilder.Entity<RatProcessTemplateXtStepResponsiblelistView>().ToView("RatProcessTemplateXtStepResponsiblelistView").HasKey(x => x.Uid);
        modelBuilder.Entity<RatProcessTemplateXtStepView>().ToView("RatProcessTemplateXtStepView").HasKey(x => x.Uid);
        modelBuilder.Entity<RatProcessXtResponsiblelistView>().ToView("RatProcessXtResponsiblelistView").HasKey(x => x.Uid);
        modelBuilder.Entity<DocContractNomenclatureView>().ToView("DocContractNomenclatureView");
        modelBuilder.Entity<DocContractPartyView>().ToView("DocContractPartyView");
        modelBuilder.Entity<DocContractView>().ToView("DocContractView");
        modelBuilder.Entity<DocFileApprovalView>().HasNoKey();
        modelBuilder.Entity<DocFileAuditView>().HasNoKey();
        modelBuilder.Entity<DocFileView>().HasNoKey();
        modelBuilder.Entity<LpChangeLogsView>().ToView("LpChangeLogsView");
        modelBuilder.Entity<LpPmoListView>().ToView("LpPmoListView");
        modelBuilder.Entity<LpPmoView>().ToView("LpPmoView");
        modelBuilder.Entity<LpSoutView>().ToView("LpSoutView");
        modelBuilder.Entity<LpUserEmplTrainingView>().ToView("LpUserEmplTrainingView");
        modelBuilder.Entity<LpUserEmploymentView>().ToView("LpUserEmploymentView");
        modelBuilder.Entity<DocLetterParticipantView>().ToView("DocLetterParticipantView");
        modelBuilder.Entity<DocLetterReceiveMarkView>().ToView("DocLetterReceiveMarkView");
        modelBuilder.Entity<DocLetterView>().HasNoKey().ToView("DocLetterView");
        modelBuilder.Entity<DocVersionActionView>().ToView("DocVersionActionView");
        modelBuilder.Entity<MonActivityUnique>().HasNoKey();
        modelBuilder.Entity<ObjLinkView>().ToView("ObjLinkView");
        modelBuilder.Entity<SecUserSubActualView>().HasNoKey().ToView("SecUserSubActualView");
        modelBuilder.Entity<SecUserSubActualWithTypeView>().HasNoKey().ToView("SecUserSubActualWithTypeView");
        modelBuilder.Entity<SupportRequestView>().ToView("SupportRequestView");
        ConfigureRelations(modelBuilder);
        // Harmful factors of a PMO, many to many through the table LpPmoLpPmoFactor; a row of
        // LpPmoView reads those of its PMO through the view LpPmoViewFactor over that table.
        modelBuilder.Entity<LpPmo>().HasMany(x => x.Factor).WithMany(x => x.Pmo);
        modelBuilder.Entity<LpPmoView>().HasMany(x => x.Factor).WithMany().UsingEntity<Dictionary<string, object>>(
            "LpPmoViewFactor",
            r => r.HasOne<LpPmoFactor>().WithMany().HasForeignKey("FactorId"),
            l => l.HasOne<LpPmoView>().WithMany().HasForeignKey("EmploymentId"),
            j => j.ToView("LpPmoViewFactor"));
        // Board projects, tasks and groups are added without a Uid as well.
        modelBuilder.Entity<BoardProject>().Property(x => x.Uid).HasDefaultValueSql("gen_random_uuid()");
        modelBuilder.Entity<BoardTask>().Property(x => x.Uid).HasDefaultValueSql("gen_random_uuid()");
        modelBuilder.Entity<Group>().Property(x => x.Uid).HasDefaultValueSql("gen_random_uuid()");
        // Documents, their versions and the participants and receive marks of letters are added
        // without a Uid: the database gives it.
        modelBuilder.Entity<DocDocument>().Property(x => x.Uid).HasDefaultValueSql("gen_random_uuid()");
        modelBuilder.Entity<DocDocumentVersion>().Property(x => x.Uid).HasDefaultValueSql("gen_random_uuid()");
        // Actions too: a copy clears its Uid to get a new one.
        modelBuilder.Entity<DocDocumentVersionAction>().Property(x => x.Uid).HasDefaultValueSql("gen_random_uuid()");
        modelBuilder.Entity<DocLetterParticipant>().Property(x => x.Uid).HasDefaultValueSql("gen_random_uuid()");
        modelBuilder.Entity<DocLetterReceiveMark>().Property(x => x.Uid).HasDefaultValueSql("gen_random_uuid()");
        // An event is added without its Uid and a comment without its date: the database gives them.
        modelBuilder.Entity<CalEvent>().Property(x => x.Uid).HasDefaultValueSql("gen_random_uuid()");
        modelBuilder.Entity<CalEventComment>().Property(x => x.DateAdd).HasDefaultValueSql("now()");
        // Tags, copies of users, OKPD codes, PMO lists, PMOs, list snapshots and contract lines are
        // added without a Uid (or with Guid.Empty) as well.
        modelBuilder.Entity<AppListTag>().Property(x => x.Uid).HasDefaultValueSql("gen_random_uuid()");
        modelBuilder.Entity<SecUser>().Property(x => x.Uid).HasDefaultValueSql("gen_random_uuid()");
        modelBuilder.Entity<ManOkpd>().Property(x => x.Uid).HasDefaultValueSql("gen_random_uuid()");
        modelBuilder.Entity<LpPmoList>().Property(x => x.Uid).HasDefaultValueSql("gen_random_uuid()");
        modelBuilder.Entity<LpPmo>().Property(x => x.Uid).HasDefaultValueSql("gen_random_uuid()");
        modelBuilder.Entity<LpPmoListSnapshot>().Property(x => x.Uid).HasDefaultValueSql("gen_random_uuid()");
        modelBuilder.Entity<DocContractNomenclature>().Property(x => x.Uid).HasDefaultValueSql("gen_random_uuid()");
        // The card of a document is kept in the document's row (of the view Documents)
        modelBuilder.Entity<Documents>().ToView("Documents").OwnsOne(x => x.Document);
        // NumerationRepository locks a counter by SQL that names its table and columns so.
        modelBuilder.Entity<DocNumerationCounters>(counter =>
        {
            counter.ToTable("doc_numeration_counters");
            counter.Property(x => x.Id).HasColumnName("id");
            counter.Property(x => x.Counter).HasColumnName("counter");
            counter.Property(x => x.MacroType).HasColumnName("macro_type");
            counter.Property(x => x.DateGenerated).HasColumnName("date_generated");
        });
        // A contract is registered without the Uids of its parties (its document and version: above).
        modelBuilder.Entity<DocContractParty>().Property(x => x.Uid).HasDefaultValueSql("gen_random_uuid()");
        // A file is registered without its Uid and folder: the database gives them.
        modelBuilder.Entity<DocFile>().Property(x => x.Uid).HasDefaultValueSql("gen_random_uuid()");
        modelBuilder.Entity<DocFile>().Property(x => x.Path).HasDefaultValueSql("to_char(now(), 'YYYY-MM')");
        modelBuilder.Entity<DocFile>().HasMany(x => x.AppObjectFiles).WithOne()
            .HasForeignKey(x => x.FileUid).HasPrincipalKey(x => x.Uid);
        // An audit entry of an Aspp order or document is written without its date: the database gives it.
        modelBuilder.Entity<AsppAuditDocuments>().Property(x => x.ActionDate).HasDefaultValueSql("now()");
        modelBuilder.Entity<AsppAuditOrders>().Property(x => x.ActionDate).HasDefaultValueSql("now()");
        // A task's resources: the rows of ProTaskResourceView that name it by TaskId.
        modelBuilder.Entity<ProTaskView>().HasMany(x => x.Resources).WithOne().HasForeignKey(x => x.TaskId);
        // A partner and its employee are added without their Uid: the database gives it.
        modelBuilder.Entity<CrmPartner>().Property(x => x.Uid).HasDefaultValueSql("gen_random_uuid()");
        modelBuilder.Entity<CrmPartnerUser>().Property(x => x.Uid).HasDefaultValueSql("gen_random_uuid()");
        // A partner is removed with its employees.
        modelBuilder.Entity<CrmPartner>().HasMany(x => x.CrmPartnerUser).WithOne(x => x.PartnerU).OnDelete(DeleteBehavior.Cascade);
        // The lists of processes, steps and templates are views of their rows, keyed by their owner's Uid.
        modelBuilder.Entity<RatProcView>().HasMany(x => x.RatProcessXtResponsiblelist).WithOne()
            .HasForeignKey(x => x.ProcUid).HasPrincipalKey(x => x.Uid);
        modelBuilder.Entity<RatProcView>().HasMany(x => x.RatProcessSteps).WithOne()
            .HasForeignKey(x => x.ProcUid).HasPrincipalKey(x => x.Uid);
        modelBuilder.Entity<RatProcStepView>().HasMany(x => x.StepResponsibleList).WithOne()
            .HasForeignKey(x => x.StepUid).HasPrincipalKey(x => x.Uid);
        modelBuilder.Entity<RatProcessTemplate>().HasMany(x => x.ResponsibleList).WithOne()
            .HasForeignKey(x => x.TemplUid).HasPrincipalKey(x => x.Uid);
        modelBuilder.Entity<RatProcessTemplate>().HasMany(x => x.ListOfSteps).WithOne()
            .HasForeignKey(x => x.TemplUid).HasPrincipalKey(x => x.Uid);
        modelBuilder.Entity<RatProcessTemplateXtStepView>().HasMany(x => x.StepResponsibleList).WithOne()
            .HasForeignKey(x => x.StepTemplUid);
        modelBuilder.Entity<RatProcessTemplateXtStep>().HasMany(x => x.StepResponsibleList).WithOne()
            .HasForeignKey(x => x.StepTemplUid);
        // A process step is not continued until a new step continues it; the step continuing it is
        // added without its Uid: the database gives it.
        modelBuilder.Entity<RatProcessStep>().Property(x => x.Iscontinued).HasDefaultValue(false);
        modelBuilder.Entity<RatProcessStep>().Property(x => x.Uid).HasDefaultValueSql("gen_random_uuid()");
        // A process is removed with its steps and admonitions.
        modelBuilder.Entity<RatProcess>().HasMany(x => x.RatProcessStep).WithOne(x => x.ProcU).OnDelete(DeleteBehavior.Cascade);
        modelBuilder.Entity<RatProcess>().HasMany(x => x.RatProcessAdmonition).WithOne(x => x.ProcU).OnDelete(DeleteBehavior.Cascade);
    }
}
