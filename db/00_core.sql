-- Core tables: message catalog, clients, users and their login sessions.
-- Dates are yyyyMMdd text, stamps yyyyMMddHHmmss text.

CREATE TABLE SMESSAGECATALOG (
  MessageId VARCHAR(20) NOT NULL,
  LangId VARCHAR(5) NOT NULL,
  Message VARCHAR(500) NOT NULL,
  PRIMARY KEY (MessageId, LangId)
);

INSERT INTO SMESSAGECATALOG (MessageId, LangId, Message) VALUES
  ('000005', 'EN', 'The process failed: {0}');

-- ClientSecret: SHA-256 hex digest of the secret.
CREATE TABLE SCLIENT (
  ClientID VARCHAR(50) NOT NULL PRIMARY KEY,
  ClientSecret VARCHAR(64) NOT NULL,
  ClientName VARCHAR(100)
);

-- Password: SHA-256 hex digest of the password. IsLocked 1: the user cannot log in.
CREATE TABLE SUSER (
  UserName VARCHAR(50) NOT NULL PRIMARY KEY,
  ClientID VARCHAR(50) NOT NULL,
  Password VARCHAR(64) NOT NULL,
  EmployeeID VARCHAR(20),
  Email VARCHAR(100),
  IsLocked CHAR(1) NOT NULL DEFAULT '0',
  CreateBy VARCHAR(50),
  CreateDate VARCHAR(14),
  ChangeBy VARCHAR(50),
  ChangeDate VARCHAR(14)
);

CREATE TABLE SSESSION (
  Token VARCHAR(64) NOT NULL PRIMARY KEY,
  UserName VARCHAR(50) NOT NULL,
  ClientID VARCHAR(50) NOT NULL,
  EmployeeID VARCHAR(20),
  LangId VARCHAR(5),
  LoginDate VARCHAR(14),
  LastAccess VARCHAR(14),
  KEY (UserName)
);

-- Running numbers: the row of a table names its numbering field and the last number issued
-- (zero-padded digits that keep their width).
CREATE TABLE PCMBSENTERPRISENUMBERDOC (
  TableName VARCHAR(50) NOT NULL,
  FieldName VARCHAR(50) NOT NULL,
  CurrentID VARCHAR(20) NOT NULL,
  ChangeBy VARCHAR(50),
  ChangeDate VARCHAR(14),
  PRIMARY KEY (TableName, FieldName)
);
