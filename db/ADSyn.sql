-- The tables and stored procedures that ADSyn calls, for MariaDB. It can be loaded again: tables
-- that exist are kept, and procedures are replaced.
-- Inside a procedure a parameter shadows a column of the same name, so columns are qualified.

CREATE TABLE IF NOT EXISTS org (
    OrgID BIGINT AUTO_INCREMENT PRIMARY KEY,
    OrgName VARCHAR(255),
    OrgCode VARCHAR(64) CHARACTER SET utf8mb4 COLLATE utf8mb4_bin NOT NULL,
    OrgADR VARCHAR(255),
    OrgDesc VARCHAR(255),
    ParentID BIGINT NOT NULL DEFAULT 0,
    OrgAdminID BIGINT NOT NULL DEFAULT 0,
    Email VARCHAR(255)
);

CREATE TABLE IF NOT EXISTS user (
    UserID BIGINT AUTO_INCREMENT PRIMARY KEY,
    OrgID BIGINT NOT NULL DEFAULT 0,
    UserName VARCHAR(255) CHARACTER SET utf8mb4 COLLATE utf8mb4_bin NOT NULL,
    RealName VARCHAR(255),
    Email VARCHAR(255),
    Mobile VARCHAR(64),
    Phone VARCHAR(64),
    UserType INT NOT NULL DEFAULT 0,
    JobTitle VARCHAR(255),
    ManagerID BIGINT NOT NULL DEFAULT 0
);

CREATE TABLE IF NOT EXISTS `group` (
    GroupID BIGINT AUTO_INCREMENT PRIMARY KEY,
    GroupName VARCHAR(255) CHARACTER SET utf8mb4 COLLATE utf8mb4_bin NOT NULL,
    GroupDesc VARCHAR(1024)
);

CREATE TABLE IF NOT EXISTS UserGroup (
    UserID BIGINT NOT NULL,
    GroupID BIGINT NOT NULL
);

DELIMITER //

-- org

CREATE OR REPLACE PROCEDURE InsertOrg(OrgName VARCHAR(255), OrgCode VARCHAR(64), OrgADR VARCHAR(255), OrgDesc VARCHAR(255))
    INSERT INTO org (OrgName, OrgCode, OrgADR, OrgDesc) VALUES (OrgName, OrgCode, OrgADR, OrgDesc)//

CREATE OR REPLACE PROCEDURE UpdateOrgInfoByCode(OrgName VARCHAR(255), OrgCode VARCHAR(64), OrgADR VARCHAR(255), OrgDesc VARCHAR(255))
    UPDATE org o SET o.OrgName = OrgName, o.OrgADR = OrgADR, o.OrgDesc = OrgDesc WHERE o.OrgCode = OrgCode//

CREATE OR REPLACE PROCEDURE CheckOrgADInDB(OrgCode VARCHAR(64), OUT CheckResult BOOLEAN)
    SET CheckResult = EXISTS (SELECT 1 FROM org o WHERE o.OrgCode = OrgCode)//

-- OrgID 0 gives every org.
CREATE OR REPLACE PROCEDURE GetOrgInfoByID(OrgID BIGINT)
    SELECT o.* FROM org o WHERE OrgID = 0 OR o.OrgID = OrgID//

CREATE OR REPLACE PROCEDURE DeleteOrgByCode(OrgCode VARCHAR(64))
    DELETE o FROM org o WHERE o.OrgCode = OrgCode//

CREATE OR REPLACE PROCEDURE GetOrgIDByOrgCode(OrgCode VARCHAR(64))
    SELECT o.OrgID FROM org o WHERE o.OrgCode = OrgCode//

-- The org's head: its user whose manager is not a user of the same org, the lowest UserID of
-- several. NULL when the org has no users.
CREATE OR REPLACE PROCEDURE GetOrgAdminID(OrgCode VARCHAR(64), OUT AdminID BIGINT)
    SELECT MIN(u.UserID) INTO AdminID
    FROM user u JOIN org o ON o.OrgID = u.OrgID
    WHERE o.OrgCode = OrgCode
      AND NOT EXISTS (SELECT 1 FROM user m WHERE m.UserID = u.ManagerID AND m.OrgID = u.OrgID)//

CREATE OR REPLACE PROCEDURE UpdateOrgInfo(OrgID BIGINT, ParentID BIGINT, OrgAdminID BIGINT, Email VARCHAR(255))
    UPDATE org o SET o.ParentID = ParentID, o.OrgAdminID = OrgAdminID, o.Email = Email WHERE o.OrgID = OrgID//

-- user

CREATE OR REPLACE PROCEDURE AddUser(OrgID BIGINT, UserName VARCHAR(255), RealName VARCHAR(255), Email VARCHAR(255),
        Mobile VARCHAR(64), Phone VARCHAR(64), UserType INT, JobTitle VARCHAR(255), ManagerID BIGINT)
    INSERT INTO user (OrgID, UserName, RealName, Email, Mobile, Phone, UserType, JobTitle, ManagerID)
    VALUES (OrgID, UserName, RealName, Email, Mobile, Phone, UserType, JobTitle, ManagerID)//

CREATE OR REPLACE PROCEDURE UpdateUser(UserName VARCHAR(255), RealName VARCHAR(255), Email VARCHAR(255),
        Mobile VARCHAR(64), Phone VARCHAR(64), UserType INT, JobTitle VARCHAR(255), ManagerID BIGINT)
    UPDATE user u SET u.RealName = RealName, u.Email = Email, u.Mobile = Mobile, u.Phone = Phone,
        u.UserType = UserType, u.JobTitle = JobTitle, u.ManagerID = ManagerID
    WHERE u.UserName = UserName//

CREATE OR REPLACE PROCEDURE CheckUserADInDB(UserName VARCHAR(255), OUT CheckResult BOOLEAN)
    SET CheckResult = EXISTS (SELECT 1 FROM user u WHERE u.UserName = UserName)//

-- UserID 0 gives every user.
CREATE OR REPLACE PROCEDURE GetUserByID(UserID BIGINT)
    SELECT u.* FROM user u WHERE UserID = 0 OR u.UserID = UserID//

CREATE OR REPLACE PROCEDURE DeleteUserByName(UserName VARCHAR(255))
    DELETE u FROM user u WHERE u.UserName = UserName//

CREATE OR REPLACE PROCEDURE SetUserOrgID(UserID BIGINT, OrgID BIGINT)
    UPDATE user u SET u.OrgID = OrgID WHERE u.UserID = UserID//

-- 0 when no user matches, as for a manager not stored yet.
CREATE OR REPLACE PROCEDURE GetUserIDByRealName(RealName VARCHAR(255), OUT UserID BIGINT)
    SELECT IFNULL(MIN(u.UserID), 0) INTO UserID FROM user u WHERE u.RealName = RealName//

CREATE OR REPLACE PROCEDURE GetUserIDByUserName(UserName VARCHAR(255), OUT UserID BIGINT)
    SELECT IFNULL(MIN(u.UserID), 0) INTO UserID FROM user u WHERE u.UserName = UserName//

-- group

CREATE OR REPLACE PROCEDURE AddGroup(GroupName VARCHAR(255), GroupDesc VARCHAR(1024))
    INSERT INTO `group` (GroupName, GroupDesc) VALUES (GroupName, GroupDesc)//

CREATE OR REPLACE PROCEDURE UpdateGroupByName(GroupName VARCHAR(255), GroupDesc VARCHAR(1024))
    UPDATE `group` g SET g.GroupDesc = GroupDesc WHERE g.GroupName = GroupName//

CREATE OR REPLACE PROCEDURE CheckADGroupInDB(GroupName VARCHAR(255), OUT CheckResult BOOLEAN)
    SET CheckResult = EXISTS (SELECT 1 FROM `group` g WHERE g.GroupName = GroupName)//

CREATE OR REPLACE PROCEDURE GetAllGroupInfo()
    SELECT g.* FROM `group` g//

CREATE OR REPLACE PROCEDURE DeleteGroupByName(GroupName VARCHAR(255))
    DELETE g FROM `group` g WHERE g.GroupName = GroupName//

CREATE OR REPLACE PROCEDURE GetGroupIDByName(GroupName VARCHAR(255), OUT GroupID BIGINT)
    SELECT g.GroupID INTO GroupID FROM `group` g WHERE g.GroupName = GroupName//

CREATE OR REPLACE PROCEDURE AddGroupUserInfo(UserID BIGINT, GroupID BIGINT)
    INSERT INTO UserGroup (UserID, GroupID) VALUES (UserID, GroupID)//

DELIMITER ;
