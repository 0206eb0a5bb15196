-- The application schema for PostgreSQL. One column per line; each CREATE TABLE ends with ");".
CREATE TABLE IF NOT EXISTS "DbObject"
(
    "Uid" VARCHAR(36) NOT NULL,
    "Name" TEXT NOT NULL,
    "Type" TEXT NOT NULL,
    "DateCreated" TIMESTAMP NOT NULL,
    "DateModified" TIMESTAMP NOT NULL,
    "Data" TEXT NOT NULL,
    PRIMARY KEY ("Uid")
);

CREATE TABLE IF NOT EXISTS "RevisionedObject"
(
    "Uid" VARCHAR(36) NOT NULL,
    "RevisionUid" VARCHAR(36) NOT NULL,
    "RevisionName" TEXT NOT NULL,
    "RevisionType" TEXT NOT NULL,
    "RevisionDate" TIMESTAMP NOT NULL,
    "RevisionData" TEXT NOT NULL,
    PRIMARY KEY ("Uid")
);

CREATE TABLE IF NOT EXISTS "LibraryFile"
(
    "Uid" VARCHAR(36) NOT NULL,
    "Name" TEXT NOT NULL,
    "Status" INT NOT NULL,
    "OriginalSize" BIGINT NOT NULL,
    "IsDirectory" BOOLEAN NOT NULL,
    "DateCreated" TIMESTAMP NOT NULL,
    "OriginalMetadata" TEXT NULL,
    "FinalMetadata" TEXT NULL,
    "ExecutedNodes" TEXT NULL,
    "CustomVariables" TEXT NULL,
    "Additional" TEXT NULL,
    "Tags" TEXT NULL,
    PRIMARY KEY ("Uid")
);

CREATE TABLE IF NOT EXISTS "AuditLog"
(
    "Uid" VARCHAR(36) NOT NULL,
    "OperatorName" TEXT NOT NULL,
    "LogDate" TIMESTAMP NOT NULL,
    "Action" INT NOT NULL,
    "Parameters" TEXT NULL,
    "Changes" TEXT NULL,
    PRIMARY KEY ("Uid")
);
