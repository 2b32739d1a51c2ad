-- Views of SphereDB that the EF model maps with ToView (sphereContext.Keys.cs); applied after sphere.sql.

-- A view: the tags of objects, with the tag's id and name, as AppObjectTag and AppListTag hold them.
CREATE VIEW "AppObjectListTagView" AS
SELECT ot."Id", ot."ObjUid", ot."TagUid", t."Id" AS "TagId", t."Name" AS "TagName", ot."DateAdd",
    ot."UserAddUid", ot."UserAddTxt"
FROM "AppObjectTag" ot
JOIN "AppListTag" t ON t."Uid" = ot."TagUid";

-- A view: the partners of CRM with their type's names before their own and their author's name.
CREATE VIEW "CrmPartnerView" AS
SELECT p."Id", p."Uid", p."Name", p."FullName", concat_ws(' ', t."Name", p."Name") AS "NameView",
    concat_ws(' ', t."FullName", p."FullName") AS "FullNameView", p."Inn", p."Kpp", p."Uadress",
    p."Fadress", p."Location", p."Email", p."Webadress", p."Contacts", p."Comments", p."Tel", p."Fax",
    p."Okpo", p."Ogrn", p."Okved", p."Misp", p."IntegrationUid", p."MispCheckDate", p."MispComments",
    p."ExternalUid", p."IsActive", p."AuthorUid", u."Displaytxt" AS "AuthorName", p."DateAdd", p."OrgTypeId"
FROM "CrmPartner" p
LEFT JOIN "CrmPartnerType" t ON t."Id" = p."OrgTypeId"
LEFT JOIN "SecUser" u ON u."Uid" = p."AuthorUid";

-- A view: the domains a user reaches through the roles SecUserRole gives him, AppDomainRole's
-- blocked links left out.
CREATE VIEW "AppDomainUser" AS
SELECT DISTINCT ur."UserUid", dr."DomainUid" AS "AppDomainUid"
FROM "SecUserRole" ur
JOIN "AppDomainRole" dr ON dr."RoleUid" = ur."RoleUid"
WHERE ur."UserUid" IS NOT NULL AND NOT dr."IsBlock";

-- Views: substitutions (SecUserSub) with the names of their users; IsActual says that a substitution
-- is in force now: switched on, and today within its dates (an empty date leaves that side open).
CREATE VIEW "SecUserSubActualWithTypeView" AS
SELECT s."Id", s."MainUid", m."Displaytxt" AS "MainName", s."SubUid", u."Displaytxt" AS "SubName",
    s."DateBegin", s."DateEnd", s."IsActive", s."TypeId",
    (coalesce(s."IsActive", false)
        AND (s."DateBegin" IS NULL OR s."DateBegin"::date <= current_date)
        AND (s."DateEnd" IS NULL OR s."DateEnd"::date >= current_date)) AS "IsActual",
    m."Id" AS "MainId", u."Id" AS "SubId", s."DateAdded", s."AuthorAddUid", a."Displaytxt" AS "AuthorAddName",
    s."Note"
FROM "SecUserSub" s
LEFT JOIN "SecUser" m ON m."Uid" = s."MainUid"
LEFT JOIN "SecUser" u ON u."Uid" = s."SubUid"
LEFT JOIN "SecUser" a ON a."Uid" = s."AuthorAddUid";

CREATE VIEW "SecUserSubActualView" AS
SELECT "Id", "MainUid", "MainName", "SubUid", "SubName", "DateBegin", "DateEnd", "IsActive", "IsActual",
    "MainId", "SubId"
FROM "SecUserSubActualWithTypeView";

-- Views of the tasks area: each row of ProTask, ProTaskResource, ProTaskComment and ProTaskNotify
-- with the names of the project, category and users it refers to.
CREATE VIEW "ProTaskView" AS
SELECT p."Name" AS "Projectname", t."Id", t."Name", t."Comment", t."Progress", t."ProjectId", t."Uid",
    t."StrongDateBegin", t."StrongDateEnd", t."BaseDateBegin", t."BaseDateEnd", t."PlanDateBegin",
    t."PlanDateEnd", t."FactDateBegin", t."FactDateEnd", t."TypeId", t."StateId", t."FluentId",
    t."PriorityId", t."ModeId", t."TaskId", t."IsSaved", t."DateSaved", t."Taskcode", t."InitiatorUid",
    t."IsDone", t."CloseModeId", t."DateDone", t."AcceptorUid", t."SourceUid",
    i."Displaytxt" AS "InitiatorName", a."Displaytxt" AS "AcceptorName", t."ResolutionId", t."StatusId",
    t."CheckList", t."CatId", c."Name" AS "Category", t."ParentTaskId", t."CreatorUid",
    u."Displaytxt" AS "CreatorName", t."Postponement"
FROM "ProTask" t
LEFT JOIN "ProProject" p ON p."Id" = t."ProjectId"
LEFT JOIN "ProTaskCat" c ON c."Id" = t."CatId"
LEFT JOIN "SecUser" i ON i."Uid" = t."InitiatorUid"
LEFT JOIN "SecUser" a ON a."Uid" = t."AcceptorUid"
LEFT JOIN "SecUser" u ON u."Uid" = t."CreatorUid";

CREATE VIEW "ProTaskResourceView" AS
SELECT r."Id", r."ResourceType", r."ResourceUid", r."RoleId", r."InitiatorUid", r."TaskId",
    NULL::text AS "RoleName", u."Displaytxt" AS "ResourceName", r."Progress", r."StateId", r."TaskUid",
    r."DateRead", r."WhoRead", i."Displaytxt" AS "InitiatorName"
FROM "ProTaskResource" r
LEFT JOIN "SecUser" u ON u."Uid" = r."ResourceUid"
LEFT JOIN "SecUser" i ON i."Uid" = r."InitiatorUid";

CREATE VIEW "ProTaskCommentView" AS
SELECT m."Id", m."ElemId", m."Name", m."DateSaved", m."AuthorUid", u."Displaytxt" AS "AuthorName", m."TypeId"
FROM "ProTaskComment" m
LEFT JOIN "SecUser" u ON u."Uid" = m."AuthorUid";

CREATE VIEW "ProTaskNotifyView" AS
SELECT n."Id", n."TaskId", n."SubscUid", n."TypeId", NULL::text AS "TypeName", u."Displaytxt" AS "SubscriberName"
FROM "ProTaskNotify" n
LEFT JOIN "SecUser" u ON u."Uid" = n."SubscUid";

-- Views: approval processes (RatProcess) and their steps (RatProcessStep) with the names of their
-- users and responsible unit; FavouriteAuthorUid is the process's author (GetFavoriteProcesses reads
-- the user's favourites from Favourites, not from it).
CREATE VIEW "RatProcView" AS
SELECT p."Id", p."Uid", p."Name", p."DateAdd", p."AuthorUid", p."TypeId", p."StateId", p."Comment", p."TemplateUid",
    a."Displaytxt" AS "AuthorName", p."IsArchive", p."ParentUid", p."PrevProcUid", p."PriorityId", p."UserCloseUid",
    p."DateClose", p."UserCloseDisplaytxt", p."AuthorUid" AS "FavouriteAuthorUid", p."Isnewtypeprocess", p."WhatsNew",
    p."DocVersionUid", p."IsProcessUrgent", p."ResponsibleOrgunitUid", o."Name" AS "ResponsibleOrgunitName",
    p."ProcessCloseComment", p."UserRestartedContinuedProcess"
FROM "RatProcess" p
LEFT JOIN "SecUser" a ON a."Uid" = p."AuthorUid"
LEFT JOIN "OrgUnit" o ON o."Uid" = p."ResponsibleOrgunitUid";

CREATE VIEW "RatProcStepView" AS
SELECT s."Id", s."Uid", s."ProcUid", s."DateAdd", s."AuthorUid", s."OrderFlow", s."Name", s."StateId", s."InitiatorUid",
    s."ResponsibleUid", s."BlockTypeId", s."Resolution", s."DateClose", s."AcceptorUid", s."DateRead", s."DateEnd",
    s."TypeId", a."Displaytxt" AS "AuthorName", i."Displaytxt" AS "InitiatorName", r."Displaytxt" AS "ResponsibleName",
    c."Displaytxt" AS "AcceptorName", s."WaitForAll", s."UsersBefore", s."Iscontinued", s."ParentStepUid", s."StepTag",
    s."IsLastStep", s."DateStepReceived", s."ToRatificationList", s."ActualUserHandledUid",
    h."Displaytxt" AS "ActualUserHandledName", s."TempTimeLeftToRespond", s."TempTimePassedFromBeginning",
    s."IsFromTemplate"
FROM "RatProcessStep" s
LEFT JOIN "SecUser" a ON a."Uid" = s."AuthorUid"
LEFT JOIN "SecUser" i ON i."Uid" = s."InitiatorUid"
LEFT JOIN "SecUser" r ON r."Uid" = s."ResponsibleUid"
LEFT JOIN "SecUser" c ON c."Uid" = s."AcceptorUid"
LEFT JOIN "SecUser" h ON h."Uid" = s."ActualUserHandledUid";

-- Views: the responsible lists of processes and steps, and of templates and their steps with the
-- names of their users.
CREATE VIEW "RatProcessXtResponsiblelistView" AS
SELECT x."Uid", x."ProcUid", x."ResponsibleUid", x."DisplayTxt", x."IsNotify"
FROM "RatProcessXtResponsiblelist" x;

CREATE VIEW "RatProcessStepXtResponsiblelistView" AS
SELECT x."Uid", x."StepUid", x."ResponsibleUid", x."DisplayTxt", x."SubOrderFlow", x."DaysToRespond",
    x."TimeToRespond", x."HoursToRespond", x."IsCurrentlyInWork"
FROM "RatProcessStepXtResponsiblelist" x;

CREATE VIEW "RatProcessTemplateXtResponsiblelistView" AS
SELECT x."Uid", x."TemplUid", x."ResponsibleUid", u."Displaytxt" AS "DisplayTxt", x."IsNotify"
FROM "RatProcessTemplateXtResponsiblelist" x
LEFT JOIN "SecUser" u ON u."Uid" = x."ResponsibleUid";

CREATE VIEW "RatProcessTemplateXtStepView" AS
SELECT x."Uid", x."TemplUid", x."StepTag", x."TypeId", x."IsLastStep", x."OrderFlow", x."BlockTypeId",
    x."ResponsibleUid", u."Displaytxt" AS "ResponsibleName", x."ToRatificationList"
FROM "RatProcessTemplateXtStep" x
LEFT JOIN "SecUser" u ON u."Uid" = x."ResponsibleUid";

CREATE VIEW "RatProcessTemplateXtStepResponsiblelistView" AS
SELECT x."Uid", x."StepTemplUid", x."ResponsibleUid", u."Displaytxt" AS "DisplayTxt", x."SubOrderFlow",
    x."DaysToRespond", x."TimeToRespond", x."HoursToRespond", x."IsCurrentlyInWork"
FROM "RatProcessTemplateXtStepResponsiblelist" x
LEFT JOIN "SecUser" u ON u."Uid" = x."ResponsibleUid";

-- A view: links of objects (ObjLink) with the names AppObject gives their two ends; the sub-types
-- are kept by no table, so they stay empty.
CREATE VIEW "ObjLinkView" AS
SELECT l."Id", l."UidS", s."Name" AS "NameS", l."TypeS", NULL::integer AS "SubTypeS", l."UidD",
    d."Name" AS "NameD", l."TypeD", NULL::integer AS "SubTypeD", l."LinkTypeId", l."Comment", l."DateAdd",
    l."UserAdd", l."UserAddText"
FROM "ObjLink" l
LEFT JOIN "AppObject" s ON s."Uid" = l."UidS"
LEFT JOIN "AppObject" d ON d."Uid" = l."UidD";

-- A view: support requests (SupportRequest) with the names of their initiator and responsible.
CREATE VIEW "SupportRequestView" AS
SELECT r."Id", r."Topic", r."TypeId", r."StatusId", r."InitiatorUid", i."Displaytxt" AS "InitiatorName",
    r."ResponsibleUid", p."Displaytxt" AS "ResponsibleName", r."DateAdd", r."Comment"
FROM "SupportRequest" r
LEFT JOIN "SecUser" i ON i."Uid" = r."InitiatorUid"
LEFT JOIN "SecUser" p ON p."Uid" = r."ResponsibleUid";

-- Views: contracts as AddContract registers them (DocDocument, its version DocDocumentVersion and the
-- DocContract row that shares the version's key), their parties with the partner's name, and their
-- nomenclature with the OKPD code; names of users and units are joined, actions of a version counted.
CREATE VIEW "DocContractPartyView" AS
SELECT p."Id", p."Uid", p."ContractUid", p."OrgUid", o."Name" AS "OrgName", o."Misp" AS "OrgIsMisp",
    o."Inn" AS "OrgInn", p."Role", p."ContractDate", p."ContractNumber"
FROM "DocContractParty" p
LEFT JOIN "CrmPartner" o ON o."Uid" = p."OrgUid";

CREATE VIEW "DocContractView" AS
SELECT d."Id", d."Uid", d."StateId", d."DateCreate", d."Comment", d."AuthorUid", a."Displaytxt" AS "AuthorName",
    d."ActualVersionId", d."Name", d."IsReady", d."TypeId", d."SubtypeId", d."KindId", d."RatState",
    v."Id" AS "VersId", v."Uid" AS "VersUid", v."DateCreate" AS "VersDateCreate", v."DateBegin" AS "VersDateBegin",
    v."DateEnd" AS "VersDateEnd", v."AuthorUid" AS "VersAuthorUid", v."StateId" AS "VersStateId",
    v."Comment" AS "VersComment", v."IsReady" AS "VersIsReady", v."DatePublished" AS "VersDatePublished",
    v."PublisherTxt" AS "VersPublisherTxt", v."PublisherUid" AS "VersPublisherUid",
    (SELECT count(*) FROM "DocDocumentVersionAction" x WHERE x."DocumentVersionId" = v."Id") AS "ActionTotal",
    (SELECT count(*) FROM "DocDocumentVersionAction" x WHERE x."DocumentVersionId" = v."Id" AND x."IsRead") AS "ActionRead",
    (SELECT count(*) FROM "DocDocumentVersionAction" x WHERE x."DocumentVersionId" = v."Id" AND x."IsDone") AS "ActionDone",
    c."Subject", c."CustomerUid", c."ContractorUid", c."ContractNumber", c."SignedDate", c."RecieveDate",
    c."ContractDate", c."IsAllDone", c."IsSmallBusiness", c."IsOpenOrderPlacementProcedure",
    c."OrderPlacementProcedureType", c."ContractAdditionalType", c."OrderPlacementPurchaseDepartmentNumber",
    c."StatusId", c."ContractEndDate", c."Price", c."PriceCurrencyId", c."CountResponsibleEmployeeUid",
    cr."Displaytxt" AS "CountResponsibleEmployeeName", c."ResponsibleEmployeeUid",
    r."Displaytxt" AS "ResponsibleEmployeeName", c."OkpdUid", k."Code", c."IsOpen", c."OrgUnitUid",
    u."Name" AS "OrgUnitName", c."IsPlanned", c."ZakupEPId", c."RegulationParagraph", c."ReportPeriod",
    c."ProtokolNeeded", c."IsOpenProcedure", c."ConcernNumber", c."OneCNumber", c."OrderNumber", c."TaxTypeId",
    c."Tax", c."TaxAmount", v."IsTemplate" AS "VersIsTemplate"
FROM "DocDocument" d
JOIN "DocDocumentVersion" v ON v."DocumentId" = d."Id"
JOIN "DocContract" c ON c."Id" = v."Id"
LEFT JOIN "SecUser" a ON a."Uid" = d."AuthorUid"
LEFT JOIN "SecUser" cr ON cr."Uid" = c."CountResponsibleEmployeeUid"
LEFT JOIN "SecUser" r ON r."Uid" = c."ResponsibleEmployeeUid"
LEFT JOIN "ManOkpd" k ON k."Uid" = c."OkpdUid"
LEFT JOIN "OrgUnit" u ON u."Uid" = c."OrgUnitUid";

CREATE VIEW "DocContractNomenclatureView" AS
SELECT n."Id", n."Uid", n."ContractUid", n."Name", n."OkpdUid", k."Code" AS "OkpdCode", n."ApproveId",
    n."TaxTypeId", n."Amount", n."Comment", n."MispOk", NULL::integer AS "DocContractViewId"
FROM "DocContractNomenclature" n
LEFT JOIN "ManOkpd" k ON k."Uid" = n."OkpdUid";

-- Views of labor protection. The place of an employment: its workplace with the org branch, the
-- department and the department's domain; a PMO list takes the departments added to it.
CREATE VIEW "LpUserEmploymentView" AS
SELECT w."Id" AS "WorkplaceId", w."JobTitle" AS "WorkplaceJobTitle", w."IsHead" AS "WorkplaceIsHead",
    w."Number" AS "WorkplaceNumber", w."PhoneNumber" AS "WorkplacePhoneNumber", w."OrgBranchId",
    o."Name" AS "OrgBranchName", o."Address" AS "OrgBranchAddress", w."DepartmentId",
    d."Code" AS "DepartmentCode", d."Name" AS "DepartmentName", w."DomainId" AS "DepDomainId",
    dd."Code" AS "DepDomainCode", dd."Name" AS "DepDomainName", u."Id", u."FirstName", u."LastName",
    u."MiddleName", u."IsMale", u."DateOfBirth", u."Snils", u."MedPolicyNumber", u."RegistrationAddress",
    e."Id" AS "EmploymentId", e."PersonnelNumber" AS "EmploymentPersonnelNumber",
    e."IsPrimary" AS "EmploymentIsPrimary", e."EmploymentDate"
FROM "LpUser" u
LEFT JOIN "LpUserEmployment" e ON e."UserId" = u."Id"
LEFT JOIN "LpWorkplace" w ON w."Id" = e."WorkplaceId"
LEFT JOIN "LpOrgBranch" o ON o."Id" = w."OrgBranchId"
LEFT JOIN "LpDepartment" d ON d."Id" = w."DepartmentId"
LEFT JOIN "LpDepDomain" dd ON dd."Id" = w."DomainId";

-- SOUT of a workplace, one row for each employment on it (or one without an employee).
CREATE VIEW "LpSoutView" AS
SELECT s.*, w."JobTitle" AS "WorkplaceJobTitle", w."IsHead" AS "WorkplaceIsHead",
    w."Number" AS "WorkplaceNumber", w."OldNumber" AS "WorkplaceOldNumber",
    w."PhoneNumber" AS "WorkplacePhoneNumber", w."OrgBranchId", o."Name" AS "OrgBranchName",
    o."Address" AS "OrgBranchAddress", w."DepartmentId", d."Code" AS "DepartmentCode",
    d."Name" AS "DepartmentName", w."DomainId" AS "DepDomainId", dd."Code" AS "DepDomainCode",
    dd."Name" AS "DepDomainName", u."Id" AS "UserId", u."FirstName" AS "UserFirstName",
    u."LastName" AS "UserLastName", u."MiddleName" AS "UserMiddleName", u."IsMale" AS "UserIsMale",
    u."DateOfBirth" AS "UserDateOfBirth", u."Snils" AS "UserSnils", u."MedPolicyNumber" AS "UserMedPolicyNumber",
    u."RegistrationAddress" AS "UserRegistrationAddress", e."Id" AS "UserEmploymentId",
    e."PersonnelNumber" AS "UserEmploymentPersonnelNumber", e."IsPrimary" AS "UserEmploymentIsPrimary",
    e."EmploymentDate" AS "UserEmploymentDate"
FROM "LpSout" s
JOIN "LpWorkplace" w ON w."Id" = s."WorkplaceId"
JOIN "LpOrgBranch" o ON o."Id" = w."OrgBranchId"
JOIN "LpDepartment" d ON d."Id" = w."DepartmentId"
LEFT JOIN "LpDepDomain" dd ON dd."Id" = w."DomainId"
LEFT JOIN "LpUserEmployment" e ON e."WorkplaceId" = w."Id"
LEFT JOIN "LpUser" u ON u."Id" = e."UserId";

-- Training of an employment.
CREATE VIEW "LpUserEmplTrainingView" AS
SELECT t."Id", t."CertificationDate", w."Id" AS "WorkplaceId", w."JobTitle" AS "WorkplaceJobTitle",
    w."IsHead" AS "WorkplaceIsHead", w."Number" AS "WorkplaceNumber", w."PhoneNumber" AS "WorkplacePhoneNumber",
    w."OrgBranchId" AS "OrgId", o."Name" AS "OrgName", o."Address" AS "OrgBranchAddress", w."DepartmentId",
    d."Code" AS "DepartmentCode", d."Name" AS "DepartmentName", w."DomainId" AS "DepDomainId",
    dd."Code" AS "DepDomainCode", dd."Name" AS "DepDomainName", u."Id" AS "UserId",
    u."FirstName" AS "UserFirstName", u."LastName" AS "UserLastName", u."MiddleName" AS "UserMiddleName",
    u."IsMale" AS "UserIsMale", u."DateOfBirth" AS "UserDateOfBirth", u."Snils" AS "UserSnils",
    u."MedPolicyNumber" AS "UserMedPolicyNumber", u."RegistrationAddress" AS "UserRegistrationAddress",
    e."Id" AS "UserEmploymentId", e."PersonnelNumber" AS "UserEmploymentPersonnelNumber",
    e."IsPrimary" AS "UserEmploymentIsPrimary", e."EmploymentDate" AS "UserEmploymentDate", t."HasChanges"
FROM "LpUserEmplTraining" t
JOIN "LpUserEmployment" e ON e."Id" = t."EmploymentId"
JOIN "LpUser" u ON u."Id" = e."UserId"
JOIN "LpWorkplace" w ON w."Id" = e."WorkplaceId"
JOIN "LpOrgBranch" o ON o."Id" = w."OrgBranchId"
JOIN "LpDepartment" d ON d."Id" = w."DepartmentId"
LEFT JOIN "LpDepDomain" dd ON dd."Id" = w."DomainId";

-- Every employment with its PMO (empty when it has none) and the PMO list of its department.
CREATE VIEW "LpPmoView" AS
SELECT p."Id", p."Uid", p."Comment", p."IsActive", p."WorkExp", p."MedContraindicationId",
    p."NeedSpaTreatment", p."NeedAddMedExam", p."PmoOnceYear", p."NeedMedExam", e."Id" AS "EmploymentId",
    p."PmoDates", p."NextPmoDate", w."Id" AS "WorkplaceId", w."JobTitle" AS "WorkplaceJobTitle",
    w."IsHead" AS "WorkplaceIsHead", w."Number" AS "WorkplaceNumber", w."PhoneNumber" AS "WorkplacePhoneNumber",
    w."OrgBranchId", o."Name" AS "OrgBranchName", o."Address" AS "OrgBranchAddress", w."DepartmentId",
    d."Code" AS "DepartmentCode", d."Name" AS "DepartmentName", w."DomainId" AS "DepDomainId",
    dd."Code" AS "DepDomainCode", dd."Name" AS "DepDomainName", u."Id" AS "UserId",
    u."FirstName" AS "UserFirstName", u."LastName" AS "UserLastName", u."MiddleName" AS "UserMiddleName",
    u."IsMale" AS "UserIsMale", u."DateOfBirth" AS "UserDateOfBirth", u."Snils" AS "UserSnils",
    e."PersonnelNumber" AS "UserEmploymentPersonnelNumber", e."IsPrimary" AS "UserEmploymentIsPrimary",
    e."EmploymentDate" AS "UserEmploymentDate", ld."ListId", l."StateId" AS "ListStateId"
FROM "LpUserEmployment" e
JOIN "LpUser" u ON u."Id" = e."UserId"
JOIN "LpWorkplace" w ON w."Id" = e."WorkplaceId"
JOIN "LpOrgBranch" o ON o."Id" = w."OrgBranchId"
JOIN "LpDepartment" d ON d."Id" = w."DepartmentId"
LEFT JOIN "LpDepDomain" dd ON dd."Id" = w."DomainId"
LEFT JOIN "LpPmo" p ON p."EmploymentId" = e."Id"
LEFT JOIN "LpPmoListDepartment" ld ON ld."LpDepartmentId" = d."Id"
LEFT JOIN "LpPmoList" l ON l."Id" = ld."ListId";

-- The harmful factors of a row of LpPmoView (by its employment).
CREATE VIEW "LpPmoViewFactor" AS
SELECT p."EmploymentId", l."FactorId"
FROM "LpPmoLpPmoFactor" l
JOIN "LpPmo" p ON p."Id" = l."PmoId";

-- PMO lists with their author's name.
CREATE VIEW "LpPmoListView" AS
SELECT l."Id", l."Uid", l."Name", l."StateId", l."AuthorUid", u."Lastname" AS "UserLastname",
    u."Firstname" AS "UserFirstname", u."Middlename" AS "UserMiddlename"
FROM "LpPmoList" l
LEFT JOIN "SecUser" u ON u."Uid" = l."AuthorUid";

-- Changes of labor protection objects with their author's name.
CREATE VIEW "LpChangeLogsView" AS
SELECT c."Id", c."ObjId", c."ObjTypeId", c."PropertyName", c."OldValue", c."NewValue", c."AuthorUid",
    c."DateAdd", c."ProviderTypeId", u."Displaytxt" AS "AuthorName"
FROM "LpChangeLogs" c
LEFT JOIN "SecUser" u ON u."Uid" = c."AuthorUid";

-- The names that GetDepartmentsForUser's SQL gives, unquoted (so lower case): the PMO lists with
-- their author's uid as text (the SQL binds the uid as a string), the 1C uids of a list's
-- departments, and LpDepartment with its 1C uid under that SQL's column name as well.
CREATE VIEW hst_list AS
SELECT l."Id" AS id, l."AuthorUid"::text AS user_uid
FROM "LpPmoList" l;

CREATE VIEW hst_list_object_rights AS
SELECT ld."ListId" AS list_id, d."OneSUid" AS object_uid
FROM "LpPmoListDepartment" ld
JOIN "LpDepartment" d ON d."Id" = ld."LpDepartmentId";

CREATE VIEW lp_department AS
SELECT d.*, d."OneSUid" AS one_s_uid
FROM "LpDepartment" d;

-- Views: documents with each of their versions and the counts of the versions' actions
-- (DocDocumentVersionViewBase), and letters the same way with the letter of the version
-- (DocLetterView); a row's "Id" and "Uid" are the document's, its "Vers..." columns the version's.
CREATE VIEW "DocDocumentVersionViewBase" AS
SELECT d."Id", d."Uid", d."StateId", d."DateCreate", d."Comment", d."AuthorUid", a."Displaytxt" AS "AuthorName",
    d."ActualVersionId", d."Name", d."IsReady", d."TypeId", d."SubtypeId", d."KindId", d."RatState",
    v."Id" AS "VersId", v."Uid" AS "VersUid", v."DateCreate" AS "VersDateCreate", v."DateBegin" AS "VersDateBegin",
    v."DateEnd" AS "VersDateEnd", v."AuthorUid" AS "VersAuthorUid", v."StateId" AS "VersStateId",
    v."Comment" AS "VersComment", v."IsReady" AS "VersIsReady", v."DatePublished" AS "VersDatePublished",
    v."PublisherTxt" AS "VersPublisherTxt", v."PublisherUid" AS "VersPublisherUid",
    (SELECT count(*) FROM "DocDocumentVersionAction" x WHERE x."DocumentVersionId" = v."Id") AS "ActionTotal",
    (SELECT count(*) FROM "DocDocumentVersionAction" x WHERE x."DocumentVersionId" = v."Id" AND x."IsRead") AS "ActionRead",
    (SELECT count(*) FROM "DocDocumentVersionAction" x WHERE x."DocumentVersionId" = v."Id" AND x."IsDone") AS "ActionDone",
    v."IsTemplate" AS "VersIsTemplate"
FROM "DocDocument" d
JOIN "DocDocumentVersion" v ON v."DocumentId" = d."Id"
LEFT JOIN "SecUser" a ON a."Uid" = d."AuthorUid";

CREATE VIEW "DocLetterView" AS
SELECT b."Id", b."Uid", b."StateId", b."DateCreate", b."Comment", b."AuthorUid", b."AuthorName", b."ActualVersionId",
    b."Name", b."IsReady", b."TypeId", b."SubtypeId", b."KindId", b."RatState", b."VersId", b."VersUid",
    b."VersDateCreate", b."VersDateBegin", b."VersDateEnd", b."VersAuthorUid", b."VersStateId", b."VersComment",
    b."VersIsReady", b."VersDatePublished", b."VersPublisherTxt", b."VersPublisherUid", b."ActionTotal",
    b."ActionRead", b."ActionDone", l."Subject", l."DateSend", l."ControlUserUid", c."Displaytxt" AS "ControlUserName",
    l."NumberPages", l."NumberSend", l."PreparerUserUid", l."PreparerUserName", l."LetterPriority",
    l."LetterDirection", l."TempNumberSend", l."UnitUid", b."VersIsTemplate"
FROM "DocDocumentVersionViewBase" b
JOIN "DocLetter" l ON l."Id" = b."VersId"
LEFT JOIN "SecUser" c ON c."Uid" = l."ControlUserUid";

-- Views: participants and receive marks of letters, with the names of their organisation, unit
-- and department.
CREATE VIEW "DocLetterParticipantView" AS
SELECT p."Id", p."Uid", p."LetterUid", p."RoleTypeId", p."OrgUid", o."Name" AS "OrgName", p."UnitUid",
    u."Name" AS "UnitName", p."EmployeeUid", p."EmployeeName", p."ParticipantType", p."BsoNum", p."DeliveryType"
FROM "DocLetterParticipant" p
LEFT JOIN "CrmPartner" o ON o."Uid" = p."OrgUid"
LEFT JOIN "OrgUnit" u ON u."Uid" = p."UnitUid";

CREATE VIEW "DocLetterReceiveMarkView" AS
SELECT m."Id", m."Uid", m."LetterUid", m."NumberReceive", m."DateReceive", m."DepartmentUid",
    d."Name" AS "DepartmentName", m."ReceiverName"
FROM "DocLetterReceiveMark" m
LEFT JOIN "DocDepartment" d ON d."Uid" = m."DepartmentUid";

-- Views: links between documents with the names of both documents (no list names the link types),
-- and links of documents to projects with the project's name.
CREATE VIEW "DocDocumentDocumentLinkView" AS
SELECT k."Id", k."PdocUid", k."CdocUid", k."LinkTypeId", p."Name" AS "Docname", c."Name" AS "Cdocname",
    NULL::text AS "Linkname"
FROM "DocDocumentDocumentLink" k
LEFT JOIN "DocDocument" p ON p."Uid" = k."PdocUid"
LEFT JOIN "DocDocument" c ON c."Uid" = k."CdocUid";

CREATE VIEW "DocDocumentProjectView" AS
SELECT dp."Id", dp."DocUid", dp."ProUid", p."Name" AS "Projectname"
FROM "DocDocumentProject" dp
LEFT JOIN "ProProject" p ON p."Uid" = dp."ProUid";

-- Views: actions of document versions (DocDocumentVersionAction) with the names of their users (a
-- responsible may be an org unit) and of their type (AppDict); DocVersionActionView also gives the
-- version's Uid where the action has none.
CREATE VIEW "DocVersionActionView" AS
SELECT a."Id", coalesce(r."Displaytxt", ru."Name") AS "ResponsibleName", i."Displaytxt" AS "InitiatorName",
    a."ResponsibleUid", a."InitiatorUid", a."TypeId", a."IsRead", a."IsDone", a."DocumentVersionId" AS "DocVersionId",
    coalesce(a."DocVersionUid", v."Uid") AS "DocVersionUid", a."DateRead", a."DateDone", a."DateSaved",
    t."Name", a."DateBegin", a."AuthorUid", au."Displaytxt" AS "AuthorName", a."Comment", a."DateEnd",
    a."TrackTypeId", a."AcceptorUid", ac."Displaytxt" AS "AcceptorName", a."Uid", a."IsReady", a."DateReady",
    a."CommentReady", a."ParentActionId", a."ParentActionUid", a."Postponement", a."ControlTypeId",
    a."ResponsibleTypeId", a."Marker"
FROM "DocDocumentVersionAction" a
LEFT JOIN "DocDocumentVersion" v ON v."Id" = a."DocumentVersionId"
LEFT JOIN "AppDict" t ON t."Id" = a."TypeId"
LEFT JOIN "SecUser" r ON r."Uid" = a."ResponsibleUid"
LEFT JOIN "OrgUnit" ru ON ru."Uid" = a."ResponsibleUid"
LEFT JOIN "SecUser" i ON i."Uid" = a."InitiatorUid"
LEFT JOIN "SecUser" au ON au."Uid" = a."AuthorUid"
LEFT JOIN "SecUser" ac ON ac."Uid" = a."AcceptorUid";

CREATE VIEW "DocDocumentVersionActionView" AS
SELECT "ResponsibleName", "InitiatorName", "Id", "ResponsibleUid", "InitiatorUid", "TypeId", "IsRead", "IsDone",
    "DocVersionId" AS "DocumentVersionId", "DateRead", "DateDone", "DateSaved", "Name", "DateBegin", "AuthorUid",
    "AuthorName", "Comment", "DateEnd", "TrackTypeId", "AcceptorUid", "AcceptorName", "Uid", "IsReady",
    "DateReady", "CommentReady", "ParentActionId", "ControlTypeId", "ResponsibleTypeId"
FROM "DocVersionActionView";

-- Views for the reports of expired documents and actions. DocActionsView: every action of a
-- document version with its start, deadline and closing (DateBegin, DateEnd, DateDone), the name of
-- its document (or the subject of its letter) and the number of its letter. Documents: a document
-- on execution control, a row for each responsible of the open control actions (ControlTypeId 1, as
-- for the letters on control) of its actual version, with their earliest deadline and start.
CREATE VIEW "DocActionsView" AS
SELECT a."Id" AS "DocActionId", a."ResponsibleUid", a."DateBegin" AS "Start", a."DateEnd" AS "DateExpired",
    a."DateDone" AS "DateProgressClose", coalesce(d."Name", l."Subject") AS "DocName", l."NumberSend" AS "DocRegNumber"
FROM "DocDocumentVersionAction" a
LEFT JOIN "DocDocumentVersion" v ON v."Id" = a."DocumentVersionId"
LEFT JOIN "DocDocument" d ON d."Id" = v."DocumentId"
LEFT JOIN "DocLetter" l ON l."Id" = a."DocumentVersionId";

CREATE VIEW "Documents" AS
SELECT d."Id", min(a."DateEnd") AS "Document_EndExecDateTime", a."ResponsibleUid" AS "Document_ResponsibleUid",
    min(a."DateBegin") AS "Document_ReceivedDate", d."DateCreate" AS "Document_DateAdd",
    coalesce(d."Name", l."Subject") AS "Document_NamePreview", l."NumberSend" AS "Document_RegNumber"
FROM "DocDocument" d
JOIN "DocDocumentVersionAction" a ON a."DocumentVersionId" = d."ActualVersionId" AND a."ControlTypeId" = 1 AND NOT a."IsDone"
LEFT JOIN "DocLetter" l ON l."Id" = d."ActualVersionId"
GROUP BY d."Id", a."ResponsibleUid", d."DateCreate", d."Name", l."Subject", l."NumberSend";
