-- The application schema for MySQL and MariaDB. One column per line; each CREATE TABLE ends with ");".
CREATE TABLE IF NOT EXISTS `DbObject`
(
    `Uid` VARCHAR(36) NOT NULL,
    `Name` VARCHAR(1024) NOT NULL,
    `Type` VARCHAR(1024) NOT NULL,
    `DateCreated` DATETIME NOT NULL,
    `DateModified` DATETIME NOT NULL,
    `Data` LONGTEXT NOT NULL,
    PRIMARY KEY (`Uid`)
);

CREATE TABLE IF NOT EXISTS `RevisionedObject`
(
    `Uid` VARCHAR(36) NOT NULL,
    `RevisionUid` VARCHAR(36) NOT NULL,
    `RevisionName` VARCHAR(1024) NOT NULL,
    `RevisionType` VARCHAR(1024) NOT NULL,
    `RevisionDate` DATETIME NOT NULL,
    `RevisionData` LONGTEXT NOT NULL,
    PRIMARY KEY (`Uid`)
);

CREATE TABLE IF NOT EXISTS `LibraryFile`
(
    `Uid` VARCHAR(36) NOT NULL,
    `Name` VARCHAR(1024) NOT NULL,
    `Status` INT NOT NULL,
    `OriginalSize` BIGINT NOT NULL,
    `IsDirectory` TINYINT(1) NOT NULL,
    `DateCreated` DATETIME NOT NULL,
    `OriginalMetadata` LONGTEXT NULL,
    `FinalMetadata` LONGTEXT NULL,
    `ExecutedNodes` LONGTEXT NULL,
    `CustomVariables` LONGTEXT NULL,
    `Additional` LONGTEXT NULL,
    `Tags` LONGTEXT NULL,
    PRIMARY KEY (`Uid`)
);

CREATE TABLE IF NOT EXISTS `AuditLog`
(
    `Uid` VARCHAR(36) NOT NULL,
    `OperatorName` VARCHAR(1024) NOT NULL,
    `LogDate` DATETIME NOT NULL,
    `Action` INT NOT NULL,
    `Parameters` LONGTEXT NULL,
    `Changes` LONGTEXT NULL,
    PRIMARY KEY (`Uid`)
);
