-- Views of SphereDB that the EF model maps with ToView (sphereContext.Keys.cs); applied after sphere.sql.

-- A view: the tags of objects, with the tag's id and name, as AppObjectTag and AppListTag hold them.
CREATE VIEW "AppObjectListTagView" AS
SELECT ot."Id", ot."ObjUid", ot."TagUid", t."Id" AS "TagId", t."Name" AS "TagName", ot."DateAdd",
    ot."UserAddUid", ot."UserAddTxt"
FROM "AppObjectTag" ot
JOIN "AppListTag" t ON t."Uid" = ot."TagUid";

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
