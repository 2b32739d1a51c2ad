using Pelrinor.Sphere.Api.Data;
using Pelrinor.Sphere.Api.Data.Constants;
using Pelrinor.Sphere.Api.Data.DataProtection;
using Pelrinor.Sphere.Api.Data.Extensions;
using Pelrinor.Sphere.Api.Data.Models;
using Pelrinor.Sphere.Api.Data.ViewModels.Document;
using Pelrinor.Sphere.Api.Data.ViewModels.PaginationRequest;
using Pelrinor.Sphere.Api.Main.Models;
using Pelrinor.Sphere.Api.Main.Models.Action.QueryParams;
using Pelrinor.Sphere.Api.Main.Models.AppObjectCategories;
using Pelrinor.Sphere.Api.Main.Models.AppObjectDomains;
using Pelrinor.Sphere.Api.Main.Models.AppObjects;
using Pelrinor.Sphere.Api.Main.Models.DocDocumentTags;
using Pelrinor.Sphere.Api.Main.Models.DocDocuments;
using Pelrinor.Sphere.Api.Main.Models.DocSubjectTags;
using Pelrinor.Sphere.Api.Main.Models.DocumentPagination;
using Pelrinor.Sphere.Api.Main.Models.DocVersionContent;
using Pelrinor.Sphere.Api.Main.Models.DocVersions;
using Pelrinor.Sphere.Api.Main.Models.FormularyList;
using Pelrinor.Sphere.Api.Main.Models.ObjectProperty;
using Pelrinor.Sphere.Api.Main.Models.Person;
using Pelrinor.Sphere.Api.Main.Models.PublicAccess;
using Pelrinor.Sphere.Api.Main.Models.ReferenceDestinationLink;
using Pelrinor.Sphere.Api.Main.Models.Role;
using Pelrinor.Sphere.Api.Main.Models.SubjectTag;
using Pelrinor.Sphere.Api.Main.Models.Tag;
using Pelrinor.Sphere.Api.Main.Models.Task;
using Pelrinor.Sphere.Api.Main.Models.UserAppAccessSphere;
using Pelrinor.Sphere.Api.Main.Services.ActionLoggerService;
using Pelrinor.Sphere.Api.Main.Services.Actions.Repository;
using Pelrinor.Sphere.Api.Main.Services.AppObjectDomains.Repository;
using Pelrinor.Sphere.Api.Main.Services.AppObjects.Repository;
using Pelrinor.Sphere.Api.Main.Services.Authentication;
using Pelrinor.Sphere.Api.Main.Services.DocVersions.Repository;
using Pelrinor.Sphere.Api.Main.Services.Formulary;
using Pelrinor.Sphere.Api.Main.Services.MailService;
using Pelrinor.Sphere.Api.Main.Services.ObjectPropertys.Repository;
using Pelrinor.Sphere.Api.Main.Services.PersonService;
using Pelrinor.Sphere.Api.Main.Services.Roles.Repository;
using Pelrinor.Sphere.Api.Main.Services.SubjectTags.Repository;
using Pelrinor.Sphere.Api.Main.Services.Tags.Repository;
using Pelrinor.Sphere.Api.Main.Services.TaskService.Repository;
using Pelrinor.Sphere.Api.Main.Services.UserAppAccessServices.Repository;
using Pelrinor.Sphere.Api.Main.Services.UserAppAccessServices.Repository.ViewModels;
using Pelrinor.Sphere.Api.Main.Services.UserSettingsValues.Repository;
using Pelrinor.Sphere.Api.Main.Services.UserSettingsValues.Repository.UserSettingsValueTypeData;
using Pelrinor.Sphere.Api.Main.Services.Users.Repository;
using Pelrinor.Sphere.Api.MessageSender.MessageSender;
using Pelrinor.Sphere.Api.MessageSender.Types;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Caching.Distributed;
using Microsoft.Extensions.Configuration;
using System.Runtime.InteropServices;
using System.Security.Claims;

namespace Pelrinor.Sphere.Api.Main.Services.Documents.Repository
{
    // Репозиторий документов
    /// <inheritdoc cref="IDocumentsRepository"/>
    public partial class DocumentsRepository
    {
        /// <inheritdoc/>
        public async Task<IEnumerable<DocDocumentVersionViewBase>> GetActualVersionListRestrictedByDomain(Guid domainUid, int limit = 0, int offset = 0,
            CancellationToken ct = default)
        {
            try
            {
                // Distinct removes duplicates produced when one version is linked to the same
                // domain more than once; only the actual version of each document is kept.
                var query = _sphereContext.DocDocumentVersionViewBase
                                                    .AsNoTracking()
                                                    .Join(_sphereContext.AppObjectDomain
                                                        .AsNoTracking(), docVersion => docVersion.Uid, domain => domain.ObjectUid, (docVersion, domain) => new { docVersion, domain })
                                                    .Where(pair => pair.domain.DomainUid == domainUid && pair.docVersion.VersId == pair.docVersion.ActualVersionId)
                                                    .Select(pair => pair.docVersion)
                                                    .Distinct();

                // Paging applies only when limit is positive; offset without limit is ignored and
                // the full unordered list is returned.
                query = limit > 0
                    ? offset > 0
                        ? query.OrderByDescending(x => x.DateCreate).Skip(offset).Take(limit)
                        : query.OrderByDescending(x => x.DateCreate).Take(limit)
                    : query;

                var result = await query.ToArrayAsync(ct);

                return result;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"Ошибка получения списка актуальных версий для области {domainUid}");
                // Errors are logged and turned into null, so callers must check for null as well
                // as for an empty list.
                return null;
            }
        }

        /// <inheritdoc/>
        public async Task<IEnumerable<DocDocumentVersionViewBase>> GetActualVersionListRestrictedByUser(Guid orgUid, int limit = 0,
            int offset = 0, CancellationToken ct = default)
        {
            try
            {
                var result = await _sphereContext.DocDocumentVersionViewBase
                                                    .AsNoTracking()
                                                    .Join(_sphereContext.AppObjectOrganization
                                                        .AsNoTracking(), docVersion => docVersion.Uid, domain => domain.ObjectUid, (docVersion, domain) => new { docVersion, domain })
                                                    .Where(pair => pair.domain.OrgUid == orgUid && pair.docVersion.VersId == pair.docVersion.ActualVersionId)
                                                    .Select(pair => pair.docVersion)
                                                    .Distinct()
                                                    .PaginationOptional(limit, offset)
                                                    .ToArrayAsync(ct);

                return result;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"Ошибка получения списка актуальных версий для области {orgUid}");
                return null;
            }
        }

        /// <summary>
        /// Публикация версии
        /// </summary>
        /// <param name="docVersionId">Идентификатор версии документа</param>
        /// <param name="publisher">Пользователь, опубликовавший документ</param>
        /// <param name="publishDate">Реквизит даты публикации версии документа</param>
        /// <param name="silent">тихий режим (без доп. проверок при public)</param>
        /// <param name="ct">Токен отмены задачи</param>
        public async Task<DocDocumentVersionViewBase> PublishVersion(Int32 docVersionId, SecUser publisher = null, Boolean silent = false,
            DateTime? publishDate = null, CancellationToken ct = default)
        {
            // Form code used to look up the active workflow stage for publishing; the same number
            // is compared against FormUid, not against the document's VId.
            const Int32 publishedStageCode = 5;

            // Поиск версии
            var searchVersion = await _sphereContext.DocDocument.FirstAsync(x => x.Uid == docVersionId, ct);

            // Поиск этапа публикации вида документов
            var vId = searchVersion.VId;
            // SingleOrDefaultAsync throws if more than one active stage has this form code; no
            // active stage gives null, which leaves stageId and skipApprove null as well.
            var formStage = await _sphereContext.FormWorkflowStage.SingleOrDefaultAsync(w => w.FormUid == publishedStageCode && w.Activity, ct);
            var stageId = formStage != null ? formStage.StageId : (Int32?)null;
            var skipApprove = formStage?.SkipApprove;

            var version = await _docVersionsRepository.GetVersion(docVersionId, ct);

            var oldVersionId = version.LastVersionUid;

            // Service documents are rejected before the transaction is opened, so nothing needs
            // rolling back.
            if (version.Searchable == false)
            {
                throw new ArgumentException("Документ является служебным");
            }

            using var transaction = (await _sphereContext.Database.BeginTransactionAsync(ct)).GetDbTransaction();
            try
            {
                #region Валидация настроек метода

                // In silent mode the access check is skipped, which is the only path where
                // publisher may be null up to this point.
                if (silent == false)
                {
                    // publisher.UserUid is read without a null check, so a non-silent call needs a
                    // publisher.
                    _ = await _accessRightsRepository.ValidateAndThrow(docVersionId, publisher.UserUid, methodUid: AccessRightsRepositoryMethodPublicUid, cancellationToken: ct);
                }

                #endregion Валидация настроек метода

                #region Отпрапка уведомлений

                // Поиск пользователей с атрибутом уведомления документы на подпись и сразу их собираем в массив
                var signingNotifyUids = await (from formElem in _sphereContext.FormElement
                                       join formValue in _sphereContext.FormElementValue on formElem.FormElementId equals formValue.FormElementId
                                       where formValue.HasValueBool.Value == true && formElem.TypeId == FormularyHelper.PropertyFormElementType && formElem.ElementCode == FormLibLinkConstants.InformationDocsToSigning
                                       select formValue.ObjectPropertyUid).ToArrayAsync(ct);
                // Notification tasks are started here but awaited only near the end, after the
                // other steps, so mail sending overlaps with the database work.
                List<Task> SendMessageTasks = new List<Task>();

                // Если есть хоть один пользователь с атрибутом уведомления отправляем каждому уведомление
                if (signingNotifyUids.Length > 0)
                {
                    // Сначала получаем данные по документу и по вставителю, чтоб не дублировать запрос к БД
                    var document = await _sphereContext.DocDocumentVersionView.FirstAsync(x => x.VersId == docVersionId, ct);

                    // A user may map to several person rows; organisation names are joined and
                    // de-duplicated, while positions are joined without de-duplication.
                    var persons = await _sphereContext.SecUser.Where(x => x.UserUid == publisher.UserUid).Select(s => s.Person).ToArrayAsync(ct);

                    // Blank combined names are dropped; for example "Org A 2" and a second "Org A
                    // 2" become a single "Org A 2".
                    var orgName = String.Join(", ",
                        persons.Select(persons => persons.OrgShortName + " " + persons.OrgVersion)
                            .Where(persons => !string.IsNullOrWhiteSpace(persons))
                            .Distinct());
                    var positions = String.Join(", ", persons.Select(person => person.PositionName));
                    foreach (var formSiging in signingNotifyUids)
                    {
                        // One message task per user uid flagged for signing notifications; a
                        // duplicate uid in the list sends a duplicate message.
                        SendMessageTasks.Add(AllActionsForSentMessages.CreateMessageDocumentIsPublished(document, publisher.Person.ShortFullName, orgName, positions, _messageSender, formSiging, ct));
                    }
                }

                #endregion Отпрапка уведомлений

                #region CreateTask

                // Создаем задачу на запрос согласования документа, если документ не был согласован, файл change
                DocExecControl currentTask = null;
                SecUser approver = null;
                // skipApprove is a nullable bool, so a missing stage (null) skips task creation
                // just like SkipApprove = true; only an explicit false creates the approval task.
                if (skipApprove == false)
                {
                    currentTask = await _docVersionsRepository.GetTaskForPublishVersion(docVersionId, ct);
                    // A new publish task is added only when the current task has no planned end
                    // date, so DatePlanEnd below always resolves to DateTime.Now on this path.
                    if (currentTask.DatePlanEnd == null)
                    {
                        // FirstAsync throws if the superuser record is absent, which aborts
                        // publishing through the catch block and rolls the transaction back.
                        var defaultControllerId = await _sphereContext.SecUser.Where(x => x.UserUid == SecUser.SuperuserUid).Select(x => x.PersonId).FirstAsync(ct);

                        approver = await _sphereContext.SecUser.FirstOrDefaultAsync(x => x.UserUid == currentTask.UserPerformer, ct);
                        var approverName = approver?.Person?.ShortFullName;
                        await _sphereContext.DocExecControl.AddAsync(new DocExecControl()
                        {
                            DocUid = version.VersId,
                            ControlCode = DocDocumentVersionStageTaskCodes.Published,
                            ControlTitle = $"{DocDocumentVersionStageTaskCodes.PublishedTitle}{(approverName != null ? $" {approverName}" : "")}",
                            DatePlanEnd = currentTask.DatePlanEnd == null ? DateTime.Now : currentTask.DatePlanEnd,
                            UserAuthor = currentTask.UserPerformer != null ? currentTask.UserPerformer : currentTask.UserAuthor,
                            UserPerformer = currentTask.UserAuthor != null ? currentTask.UserAuthor : defaultControllerId,
                            UserController = currentTask.UserController != null ? currentTask.UserController : defaultControllerId,
                            ControlResult = true,
                            Direct = false
                        },
                        ct);
                        // Saved right away so the new task is written inside the open transaction
                        // before the version is marked approved and published.
                        await _sphereContext.SaveChangesAsync(ct);
                    }
                }

                #endregion CreateTask

                #region изменение метаданных версии

                // Approval is set before publication on every path, including when skipApprove is
                // true or null and no task was created.
                await _docVersionsRepository.SetApproved(docVersionId, ct);

                await _docVersionsRepository.SetPublished(docVersionId, ct);

                #endregion изменение метаданных версии

                #region Обработка замены в справочнике ссылок на документы

                if (version.SuccessorUid != null)
                {
                    // References are moved from the previous version (LastVersionUid) to the
                    // successor only when a successor exists; oldVersionId was read before the
                    // transaction began.
                    await _docVersionsRepository.ReplaceReferenceLinks(oldVersionId, version.SuccessorUid.Value, ct);
                }

                #endregion Обработка замены в справочнике ссылок на документы

                #region Поиск и завершение задач этапа на подпись

                // Для завершения задачи на подпись:
                // ControlCode у задачи - WorkPlan.Sign или WorkPlan.Edit
                // Список карточек заданий fk_wp_task_id = список fk_control_id задачи на подпись
                // Нам нужен флаг в задании: completed = 1, и дата фактического исполнения данного задания - fact_date_end
                // Сгенерировать отчет по заданию с типом [WorkPlan.TimestampSigning]
                if (formStage != null && stageId != null)
                {
                    // The stage task of this version is the parent; the sign and edit tasks found
                    // next are matched to it through FkWpTaskId equal to its ControlId.
                    var workplanTask = await _sphereContext.WpWorkPlanTask.Where(x => x.ObjectUid == version.VersId && x.StageId == stageId).FirstOrDefaultAsync(ct);
                    if (workplanTask != null)
                    {
                        var signTasks = await _sphereContext.WpWorkPlanTask.Where(x => x.ControlCode == WorkPlanTaskCodes.Sign || x.ControlCode == WorkPlanTaskCodes.Edit).Where(x => x.FkWpTaskId == workplanTask.ControlId).ToArrayAsync(ct);
                        foreach (var signTask in signTasks)
                        {
                            // The loop variable is reassigned to each sign task, so after the loop
                            // workplanTask no longer points to the stage task.
                            workplanTask = signTask;
                            workplanTask.Complited = true;
                            workplanTask.FactDateEnd = DateTime.Now;
                            workplanTask.ResultText = "Автоматически исполнено в соответствии с настройками 'Без согласования'";

                            // The report definition does not depend on the sign task, so every
                            // iteration returns the same row; with no definition the tasks are
                            // still completed but get no report.
                            var signReportDef = await _sphereContext.WpWorkPlanReportDef.Where(x => x.FormUid == WorkPlanTaskCodes.TimestampSigningUid).FirstOrDefaultAsync(ct);
                            if (signReportDef != null)
                            {
                                var signReport = new WpWorkPlanReport()
                                {
                                    ReportDefId = signReportDef.RepDefId,
                                    ControlId = signTask.ControlId,
                                    UserUid = publisher.UserUid,
                                    ReportItemText = "ЭП проставлена автоматически в соответствии с настройками 'Без согласования'",
                                };
                                // Added to the context only; these reports and the task changes
                                // depend on later SaveChanges calls made inside the repository
                                // methods before commit.
                                await _sphereContext.WpWorkPlanReport.AddAsync(signReport, ct);
                            }
                        }
                    }
                }

                #endregion Поиск и завершение задач этапа на подпись

                #region Хранение копии документа перед отправкой в опубликованные

                // Формируем журнал метаданных/[Этапы обработки]
                // documentName = doc_document.short_name
                // documentLocalId = doc_document.document_version
                // documentGuid = doc_document.doc_uid
                // documentFileName = либо файл оригинала, либо отсканированный
                // path=doc_version_content.file_path
                // hash=doc_version_content.publish_hash или content_hash

                AppActionParams copyDocBeforePublish = new AppActionParams()
                {
                    ActionGroupUids = [new() { ActionUid = AppActionConstants.DocumentEditing, Silent = true }],
                    ActionArgs = new Dictionary<string, string?>()
                    {
                        ["documentName"] = version.VersShortName,
                        ["documentLocalId"] = version.VersionNumber,
                        ["documentGuid"] = version.VersId.ToString(),
                        ["path"] = _fileStorageService.TryCleanNodePath(version.EffectiveFilePath, FileStorageMode.Static),
                        ["hash"] = version.VersionFilePublishHash ?? version.VersionFileContentHash,
                        ["type"] = "1", // тип документа (реестровая запись)
                        ["category"] = "02", // Классификатор документов (т.е. Сведения об объекте)
                        ["change-type"] = "01", // Этап обработки документа
                        ["change-category"] = "15", // Записать копии документа перед публикацией.
                        ["note"] = "Формирование копии в соответствии с настройкой 'Хранить копии документов перед переводом в опубликованные'",
                        ["force"] = "true"
                    }
                };
                // The copy action runs inside the transaction, so a failure here rolls back the
                // approval and publish flags set above.
                await _actionRepository.RunAction(copyDocBeforePublish, ct);

                #endregion Хранение копии документа перед отправкой в опубликованные

                #region Логгирование

                // Logged after the state changes so that the journal entry records a publish that
                // has already been applied in this transaction.
                AppActionParams logActionData = new AppActionParams()
                {
                    ActionGroupUids = [new() { ActionUid = AppActionConstants.DocumentActions }],
                    ActionArgs = new Dictionary<string, string?>()
                    {               // Тип события в журнале действий пользователей
                        ["type"] = ActionLoggerService.LoggerActionTypeConstants.DocumentPublish,
                        // Объекты
                        ["recordOriginalModelUid"] = version.VersId.ToString(),
                        ["recordModelUid"] = version.VersId.ToString(),
                        // Инициатор
                        ["subjectUid"] = publisher?.UserUid.ToString(),
                        ["userPosition"] = publisher?.Person?.ShortFullName,
                        ["subjectOrgUid"] = (await _systemRepository.GetUserOrgUid(publisher.UserUid, ct)).ToString(),
                        ["subjectDepUid"] = (await _systemRepository.GetUserDepUid(publisher.UserUid, ct)).ToString()
                    }
                };
                await _actionRepository.RunAction(logActionData, ct);

                #endregion Логгирование

                #region Поиск пользователей и отправка им уведомлений

                // УВЕДОМЛЕНИЕ
                // Если изменился текущий документ, то уведомить:
                //    -руководителей организаций пользователей, которые имели жесткие ограничения по прошлой версии ? групповая рассылка
                //    -руководителей организаций и пользователей через ссылки ? групповая рассылка
                if (approver == null)
                {
                    // Falls back to the publisher when no approval task was created or its
                    // performer was not found.
                    approver = publisher;
                }
                // The cancellation token is not passed here, so this send is not cancelled
                // together with the request.
                await _messageSender.SendMessageAsync(
                                 MessageSenderConstants.Consumers.Name.Sphere,
                                 new MessageDocumentVersionIsChange(version.VersId, approver.UserUid), default);

                // Any failed notification faults WhenAll, which lands in the catch block and rolls
                // back a publish whose other steps already succeeded.
                await Task.WhenAll(SendMessageTasks);

                #endregion Поиск пользователей и отправка им уведомлений

                // Commit comes last, so every step above either lands together or is rolled back.
                await transaction.CommitAsync(ct);

                return version;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Ошибка при публикации документа");
                // After rollback the method returns null rather than rethrowing, so callers must
                // treat null as a failed publish.
                await transaction.RollbackAsync(ct);
                return null;
            }
        }
    }
}
