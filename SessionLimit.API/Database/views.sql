-- The four views the model maps with ToView. Written so that SQL Server and PostgreSQL both accept it:
-- double-quoted names, COALESCE, no TOP/APPLY. Statements are separated by lines holding only GO.
CREATE VIEW "vw_ComputerAgent" AS
SELECT c."Id" AS "ComputerId", c."Name" AS "ComputerName", d."FQDN" AS "ComputerDomainName", c."IpAddress",
       c."LastHeartBeat", u."SamAccountName" AS "LastLoggedUserName", ud."FQDN" AS "LastLoggedUserDomainName",
       c."OperatingSystem", c."AgentVersion", c."LastLogon",
       (SELECT s."SessionEnd" FROM "t_Sessions" s WHERE s."Id" =
           (SELECT MAX(s2."Id") FROM "t_Sessions" s2 WHERE s2."ComputerId" = c."Id" AND s2."IsDeleted" = 0)) AS "SessionEnd"
FROM "t_Computers" c
JOIN "t_Domains" d ON d."Id" = c."DomainId"
LEFT JOIN "t_Users" u ON u."Id" = c."LastLogonUserId"
LEFT JOIN "t_Domains" ud ON ud."Id" = u."DomainId"
WHERE c."IsDeleted" = 0 AND c."AgentVersion" IS NOT NULL
GO
CREATE VIEW "vw_Dashboard" AS
SELECT s."Id" AS "SessionId", s."UserId", u."SamAccountName" AS "Username", c."Name" AS "Computername", c."IpAddress",
       s."SessionStart", COALESCE(c."LastHeartBeat", s."SessionStart") AS "LastHeartBeat", sc."ScopeName"
FROM "t_Sessions" s
JOIN "t_Users" u ON u."Id" = s."UserId"
JOIN "t_Computers" c ON c."Id" = s."ComputerId"
LEFT JOIN "t_Events" le ON le."Id" =
    (SELECT MAX(e."Id") FROM "t_Events" e WHERE e."SessionId" = s."Id" AND e."IsDeleted" = 0)
LEFT JOIN "t_Scopes" sc ON sc."Id" = le."ActivityTypeScopeId"
WHERE s."SessionEnd" IS NULL AND s."IsDeleted" = 0
GO
CREATE VIEW "vw_Events" AS
SELECT e."Id" AS "EventId", s."UserId", s."ComputerId", u."SamAccountName", d."FQDN" AS "DomainName",
       c."Name" AS "ComputerName", e."IPAddress" AS "IpAddress", dc."Name" AS "DomainController",
       e."CreatedAt" AS "EventDate", s."UserLogonTime" AS "LastLogonTime", sc."ScopeName" AS "ActivityTypeScopeName",
       e."IsRemote"
FROM "t_Events" e
JOIN "t_Sessions" s ON s."Id" = e."SessionId"
JOIN "t_Users" u ON u."Id" = s."UserId"
JOIN "t_Domains" d ON d."Id" = s."DomainId"
JOIN "t_Computers" c ON c."Id" = s."ComputerId"
LEFT JOIN "t_DomainControllers" dc ON dc."Id" = e."DomainControllerId"
JOIN "t_Scopes" sc ON sc."Id" = e."ActivityTypeScopeId"
WHERE e."IsDeleted" = 0
GO
CREATE VIEW "vw_Limitations" AS
SELECT u."Id", CAST(7003 AS bigint) AS "AdObjectTypeScopeId", ot."ScopeName" AS "AdObjectTypeScopeName",
       u."UserTypeScopeId" AS "ProtectionTypeScopeId", pt."ScopeName" AS "ProtectionTypeScopeName",
       d."FQDN", u."SamAccountName", p."Name" AS "PolicyName", p."Id" AS "PolicyId", u."ObjectGUID" AS "ObjectGuid",
       u."DomainId",
       CASE WHEN CAST(p."EnableValue" AS int) = 1 THEN 'True' ELSE 'False' END AS "PolicyEnable",
       CASE WHEN CAST(pum."IsProtected" AS int) = 1 THEN 'True' ELSE 'False' END AS "PolicyUserMapIsProtected",
       CAST(NULL AS varchar(255)) AS "GroupName"
FROM "t_Users" u
JOIN "t_Domains" d ON d."Id" = u."DomainId" AND d."IsDeleted" = 0
LEFT JOIN "t_Scopes" ot ON ot."Id" = 7003
LEFT JOIN "t_Scopes" pt ON pt."Id" = u."UserTypeScopeId"
LEFT JOIN "t_PolicyUserMaps" pum ON pum."UserId" = u."Id" AND pum."IsDeleted" = 0
LEFT JOIN "t_Policies" p ON p."Id" = pum."PolicyId" AND p."IsDeleted" = 0
WHERE u."IsDeleted" = 0 AND u."UserTypeScopeId" IN (11002, 11003)
UNION ALL
SELECT o."Id", o."ADObjectTypeScopeId", ot."ScopeName", o."ProtectionScopeId", pt."ScopeName", d."FQDN",
       COALESCE(o."SamAccountName", o."Name"), p."Name", p."Id", o."ObjectGUID", o."DomainId",
       CASE WHEN CAST(p."EnableValue" AS int) = 1 THEN 'True' ELSE 'False' END,
       CASE WHEN CAST(pum."IsProtected" AS int) = 1 THEN 'True' ELSE 'False' END, o."Name"
FROM "t_ADObjects" o
LEFT JOIN "t_Domains" d ON d."Id" = o."DomainId"
LEFT JOIN "t_Scopes" ot ON ot."Id" = o."ADObjectTypeScopeId"
LEFT JOIN "t_Scopes" pt ON pt."Id" = o."ProtectionScopeId"
LEFT JOIN "t_PolicyUserMaps" pum ON pum."ADObjectId" = o."Id" AND pum."IsDeleted" = 0
LEFT JOIN "t_Policies" p ON p."Id" = pum."PolicyId" AND p."IsDeleted" = 0
WHERE o."IsDeleted" = 0 AND o."ProtectionScopeId" IN (11002, 11003)
