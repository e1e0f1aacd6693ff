-- The two game databases that Program.cs reads, with only the columns it reads, for MariaDB.
CREATE DATABASE IF NOT EXISTS ALROTOR_Character;
CREATE DATABASE IF NOT EXISTS ALROTOR_GameLog;

CREATE TABLE ALROTOR_Character.tCharacter (
    nCharNo INT PRIMARY KEY,
    sID VARCHAR(20) NOT NULL,
    nLevel TINYINT UNSIGNED NOT NULL DEFAULT 1,
    nAdminLevel TINYINT UNSIGNED NOT NULL DEFAULT 0,
    bDeleted TINYINT UNSIGNED NOT NULL DEFAULT 0
);

CREATE TABLE ALROTOR_Character.tCharacterShape (
    nCharNo INT PRIMARY KEY,
    nClass TINYINT UNSIGNED NOT NULL
);

CREATE TABLE ALROTOR_Character.tItem (
    nItemKey BIGINT PRIMARY KEY,
    nItemID INT NOT NULL,
    nOwner INT NOT NULL,
    nStorageType TINYINT UNSIGNED NOT NULL,
    nStorage INT NOT NULL,
    dDate DATETIME NOT NULL
);

CREATE TABLE ALROTOR_GameLog.tGameLog (
    nLogNo BIGINT AUTO_INCREMENT PRIMARY KEY,
    nType INT NOT NULL,
    dDate DATETIME NOT NULL,
    nCharNo INT NULL,
    nTargetCharNo INT NULL,
    nTargetID INT NULL,
    nInt1 INT NULL,
    nInt2 INT NULL,
    nInt3 INT NULL,
    nItemKey BIGINT NULL,
    nBigint1 BIGINT NULL,
    sMap VARCHAR(32) NULL,
    nMapX INT NULL,
    nMapY INT NULL
);
