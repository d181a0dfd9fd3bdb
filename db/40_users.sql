-- User control and e-recruitment: login and menu logs, messages shown after login, applicants
-- and their sessions, persons in charge of master-data tables. Users themselves are SUSER
-- (00_core.sql). Dates are yyyyMMdd text, stamps yyyyMMddHHmmss text.

-- One row per login attempt (SesID = session token); LogoutDate is stamped by UpdateLoginLog.
CREATE TABLE SLOGINLOG (
  LogID INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  UserName VARCHAR(50) NOT NULL,
  EmployeeID VARCHAR(20),
  LdapID VARCHAR(50),
  SesID VARCHAR(64),
  Status VARCHAR(50),
  StatusText VARCHAR(200),
  ClientIP VARCHAR(50),
  ClientHost VARCHAR(100),
  ClientPort VARCHAR(10),
  ClientMac VARCHAR(50),
  ServerIP VARCHAR(50),
  ServerHost VARCHAR(100),
  ServerPort VARCHAR(10),
  ServerMac VARCHAR(50),
  Agent VARCHAR(200),
  Locked CHAR(1),
  LangID VARCHAR(5),
  ErrorMessage VARCHAR(500),
  LoginDate VARCHAR(14),
  LogoutDate VARCHAR(14),
  KEY (UserName, SesID)
);

-- One row per menu opened.
CREATE TABLE SMENULOG (
  LogID INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  UserName VARCHAR(50) NOT NULL,
  EmployeeID VARCHAR(20),
  LdapID VARCHAR(50),
  SesID VARCHAR(64),
  MenuID VARCHAR(50),
  AppTime VARCHAR(50),
  LogDate VARCHAR(14)
);

-- Messages shown after login from StartDate to EndDate; a blank UserName means every user.
CREATE TABLE SLOGINMESSAGE (
  MessageID INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  UserName VARCHAR(50) NOT NULL DEFAULT '',
  LangId VARCHAR(5) NOT NULL,
  StartDate VARCHAR(8) NOT NULL,
  EndDate VARCHAR(8) NOT NULL,
  Message VARCHAR(1000) NOT NULL
);

-- E-recruitment applicants. Password: SHA-256 hex digest; KTP: national id number.
CREATE TABLE SAPPLICANT (
  UserName VARCHAR(50) NOT NULL PRIMARY KEY,
  ClientID VARCHAR(50) NOT NULL,
  Password VARCHAR(64) NOT NULL,
  KTP VARCHAR(30) NOT NULL UNIQUE,
  BirthDate VARCHAR(8),
  FullName VARCHAR(200),
  Email VARCHAR(100),
  CreateDate VARCHAR(14)
);

CREATE TABLE SAPPLICANTSESSION (
  Token VARCHAR(64) NOT NULL PRIMARY KEY,
  UserName VARCHAR(50) NOT NULL,
  ClientID VARCHAR(50) NOT NULL,
  LangId VARCHAR(5),
  LoginDate VARCHAR(14),
  LastAccess VARCHAR(14)
);

-- Persons in charge (SUSER user names) mailed when an employee's master data in TableName changes.
CREATE TABLE SMAILPIC (
  TableName VARCHAR(50) NOT NULL PRIMARY KEY,
  PIC VARCHAR(50) NOT NULL DEFAULT '',
  PIC2 VARCHAR(50) NOT NULL DEFAULT '',
  PIC3 VARCHAR(50) NOT NULL DEFAULT ''
);
