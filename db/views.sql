-- Views of SphereDB that the EF model maps with ToView (sphereContext.Keys.cs); applied after sphere.sql.

-- A view: the tags of objects, with the tag's id and name, as AppObjectTag and AppListTag hold them.
CREATE VIEW "AppObjectListTagView" AS
SELECT ot."Id", ot."ObjUid", ot."TagUid", t."Id" AS "TagId", t."Name" AS "TagName", ot."DateAdd",
    ot."UserAddUid", ot."UserAddTxt"
FROM "AppObjectTag" ot
JOIN "AppListTag" t ON t."Uid" = ot."TagUid";
