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
