-- The application schema for SQLite. One column per line; each CREATE TABLE ends with ");".
CREATE TABLE IF NOT EXISTS "DbObject"
(
    "Uid" TEXT NOT NULL,
    "Name" TEXT NOT NULL,
    "Type" TEXT NOT NULL,
    "DateCreated" DATETIME NOT NULL,
    "DateModified" DATETIME NOT NULL,
    "Data" TEXT NOT NULL,
    PRIMARY KEY ("Uid")
);

CREATE TABLE IF NOT EXISTS "RevisionedObject"
(
    "Uid" TEXT NOT NULL,
    "RevisionUid" TEXT NOT NULL,
    "RevisionName" TEXT NOT NULL,
    "RevisionType" TEXT NOT NULL,
    "RevisionDate" DATETIME NOT NULL,
    "RevisionData" TEXT NOT NULL,
    PRIMARY KEY ("Uid")
);

CREATE TABLE IF NOT EXISTS "LibraryFile"
(
    "Uid" TEXT NOT NULL,
    "Name" TEXT NOT NULL,
    "Status" INTEGER NOT NULL,
    "OriginalSize" BIGINT NOT NULL,
    "IsDirectory" BOOLEAN NOT NULL,
    "DateCreated" DATETIME NOT NULL,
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
    "Uid" TEXT NOT NULL,
    "OperatorName" TEXT NOT NULL,
    "LogDate" DATETIME NOT NULL,
    "Action" INTEGER NOT NULL,
    "Parameters" TEXT NULL,
    "Changes" TEXT NULL,
    PRIMARY KEY ("Uid")
);
