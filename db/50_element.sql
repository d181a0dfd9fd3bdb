-- Master-data tooling (Element, Upload, Report web services): file catalog and employee pictures,
-- report catalog and parameters, pay-slip passwords, accounting balances and journals, initial
-- payroll cumulation. Dates yyyyMMdd text, stamps yyyyMMddHHmmss text.

-- Files on the server (mass picture upload); ID = highest ID + 1.
CREATE TABLE PCMFILECATALOG (
  ID INT NOT NULL PRIMARY KEY,
  FileName VARCHAR(200) NOT NULL,
  FilePath VARCHAR(500) NOT NULL,
  EmployeeID VARCHAR(20),
  CreateBy VARCHAR(50),
  CreateDate VARCHAR(14),
  ChangeBy VARCHAR(50),
  ChangeDate VARCHAR(14)
);

-- The employee's picture: an ID of PCMFILECATALOG.
CREATE TABLE PHRPAPICTURE (
  EmployeeID VARCHAR(20) NOT NULL PRIMARY KEY,
  PictureID INT NOT NULL,
  CreateBy VARCHAR(50),
  CreateDate VARCHAR(14),
  ChangeBy VARCHAR(50),
  ChangeDate VARCHAR(14)
);

-- Reports offered to the users, one row per language.
CREATE TABLE SREPORTCATALOG (
  ReportID VARCHAR(50) NOT NULL,
  LangId VARCHAR(5) NOT NULL,
  ReportGroup VARCHAR(50),
  ReportName VARCHAR(200),
  ReportFile VARCHAR(200),
  Sequence INT NOT NULL DEFAULT 0,
  PRIMARY KEY (ReportID, LangId)
);

-- Parameters of a report, one row per language.
CREATE TABLE SREPORTPARAM (
  ReportID VARCHAR(50) NOT NULL,
  ParamID VARCHAR(50) NOT NULL,
  LangId VARCHAR(5) NOT NULL,
  Sequence INT NOT NULL DEFAULT 0,
  ParamLabel VARCHAR(200),
  ParamType VARCHAR(20),
  DefaultValue VARCHAR(200),
  Mandatory VARCHAR(1),
  PRIMARY KEY (ReportID, ParamID, LangId)
);

-- Passwords of the employees' pay-slip files, by Kode.
CREATE TABLE PHRPYSLIPPASSWORD (
  EmployeeID VARCHAR(20) NOT NULL,
  Kode VARCHAR(20) NOT NULL,
  Password VARCHAR(100) NOT NULL,
  CreateBy VARCHAR(50),
  CreateDate VARCHAR(14),
  ChangeBy VARCHAR(50),
  ChangeDate VARCHAR(14),
  PRIMARY KEY (EmployeeID, Kode)
);

-- Account balances of a company per fiscal year (4 digits) and period (2 digits).
CREATE TABLE PTRACCBALANCE (
  CompanyID VARCHAR(20) NOT NULL,
  FiscalYear VARCHAR(4) NOT NULL,
  FiscalPeriod VARCHAR(2) NOT NULL,
  GLAccountID VARCHAR(20) NOT NULL,
  CostCenter VARCHAR(20),
  Currency VARCHAR(5),
  AmountDebet DECIMAL(18,2),
  AmountCredit DECIMAL(18,2),
  CreateBy VARCHAR(50),
  CreateDate VARCHAR(14),
  ChangeBy VARCHAR(50),
  ChangeDate VARCHAR(14),
  PRIMARY KEY (CompanyID, FiscalYear, FiscalPeriod, GLAccountID)
);

-- Journal lines; the lines of one DocNo balance (sum AmountDebet = sum AmountCredit).
CREATE TABLE PTRACCJOURNAL (
  CompanyID VARCHAR(20) NOT NULL,
  FiscalYear VARCHAR(4) NOT NULL,
  FiscalPeriod VARCHAR(2) NOT NULL,
  DocNo VARCHAR(20) NOT NULL,
  DocItemID INT NOT NULL,
  PostingDate VARCHAR(8),
  GLAccountID VARCHAR(20),
  CostCenter VARCHAR(20),
  Description VARCHAR(200),
  AmountDebet DECIMAL(18,2),
  AmountCredit DECIMAL(18,2),
  CreateBy VARCHAR(50),
  CreateDate VARCHAR(14),
  ChangeBy VARCHAR(50),
  ChangeDate VARCHAR(14),
  PRIMARY KEY (CompanyID, FiscalYear, FiscalPeriod, DocNo, DocItemID)
);

-- Initial payroll cumulation: amounts per employee and wage type up to a fiscal period.
CREATE TABLE PHRPYINITCUMM (
  EmployeeID VARCHAR(20) NOT NULL,
  WageType VARCHAR(10) NOT NULL,
  FiscalYear VARCHAR(4) NOT NULL,
  FiscalPeriod VARCHAR(2) NOT NULL,
  Amount DECIMAL(18,2),
  Number DECIMAL(18,4),
  Currency VARCHAR(5),
  CreateBy VARCHAR(50),
  CreateDate VARCHAR(14),
  ChangeBy VARCHAR(50),
  ChangeDate VARCHAR(14),
  PRIMARY KEY (EmployeeID, WageType, FiscalYear, FiscalPeriod)
);
