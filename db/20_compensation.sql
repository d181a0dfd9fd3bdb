-- Compensation planning (part 002): scenarios, employee groups, pay guides, calculation results,
-- the settings and code tables the calculation and its export read, menus and authorisations.

-- Menus: the authorisation object that guards a menu ('' = none); the menu tree (ParentId '' = top,
-- children in Sequence order) of a MenuType on a Device (D desktop, M mobile, B mobile bottom bar).
CREATE TABLE SMENU (
  MenuId VARCHAR(50) NOT NULL PRIMARY KEY,
  AuthorizationObject VARCHAR(50) NOT NULL DEFAULT '',
  ParentId VARCHAR(50) NOT NULL DEFAULT '',
  MenuType VARCHAR(20) NOT NULL DEFAULT '',
  Device CHAR(1) NOT NULL DEFAULT 'D',
  Sequence INT NOT NULL DEFAULT 0,
  Url VARCHAR(500) NOT NULL DEFAULT '',
  Icon VARCHAR(100) NOT NULL DEFAULT ''
);

-- Roles of users.
CREATE TABLE SUSERROLE (
  UserName VARCHAR(50) NOT NULL,
  RoleID VARCHAR(50) NOT NULL,
  PRIMARY KEY (UserName, RoleID)
);

-- Authorisations: a user (SUSER.UserName) or a role (SUSERROLE.RoleID) reaches the objects of one
-- class (E employee, O organisation, P position, ...) from ObjectFrom to ObjectTo ('*' in
-- ObjectFrom: all) under an authorisation object (SMENU.AuthorizationObject) or a menu (MenuId).
CREATE TABLE SUSERAUTH (
  UserRole VARCHAR(50) NOT NULL,
  AuthorizationObject VARCHAR(50) NOT NULL,
  ObjectClass VARCHAR(5) NOT NULL,
  ObjectFrom VARCHAR(20) NOT NULL,
  ObjectTo VARCHAR(20) NOT NULL DEFAULT '',
  PRIMARY KEY (UserRole, AuthorizationObject, ObjectClass, ObjectFrom)
);

-- General parameters (DATE_SPESIFICATION_HIRING_DATE_CODE, HR_MOV_TYPE_HIRING, PHRPYDEFAULTCURRENCY).
CREATE TABLE PCMEPGENPARAM (
  Parameter VARCHAR(50) NOT NULL PRIMARY KEY,
  Value1 VARCHAR(200)
);

-- Payroll parameters. ENCRYPTPAYROLL: 1 = PHRPA0004.Amount holds ciphertext.
CREATE TABLE PHRPYCU0307 (
  PayrollParameter VARCHAR(50) NOT NULL PRIMARY KEY,
  Value VARCHAR(200)
);
INSERT INTO PHRPYCU0307 (PayrollParameter, Value) VALUES ('ENCRYPTPAYROLL', '0');

-- Cumulation wage types: the wage types summed into WageTypeCum.
CREATE TABLE PHRPYCU0305 (
  WageTypeCum VARCHAR(10) NOT NULL,
  WageType VARCHAR(10) NOT NULL,
  StartDate VARCHAR(8) NOT NULL,
  EndDate VARCHAR(8) NOT NULL,
  PRIMARY KEY (WageTypeCum, WageType, StartDate)
);

-- Appraisal results.
CREATE TABLE PHRPA0029 (
  EmployeeID VARCHAR(20) NOT NULL,
  AppraisalType VARCHAR(10) NOT NULL,
  Period VARCHAR(10) NOT NULL,
  StartDate VARCHAR(8),
  EndDate VARCHAR(8),
  FinalScore DECIMAL(18,2),
  KPIScore DECIMAL(18,2),
  QualScore DECIMAL(18,2),
  Grade VARCHAR(10),
  CreateBy VARCHAR(50),
  CreateDate VARCHAR(14),
  ChangeBy VARCHAR(50),
  ChangeDate VARCHAR(14),
  PRIMARY KEY (EmployeeID, AppraisalType, Period)
);

-- Date specifications (Date yyyyMMdd of a DateType, e.g. the hiring date).
CREATE TABLE PHRPA0039 (
  EmployeeID VARCHAR(20) NOT NULL,
  DateType VARCHAR(10) NOT NULL,
  Date VARCHAR(8),
  PRIMARY KEY (EmployeeID, DateType)
);

-- Salary ranges ('*' = any); SalaryRatio = amount / MidAmount * 100.
CREATE TABLE PHRPYSALARYRANGE (
  CompanyID VARCHAR(20) NOT NULL,
  WageType VARCHAR(10) NOT NULL,
  PayrollType VARCHAR(10) NOT NULL,
  PayrollArea VARCHAR(10) NOT NULL,
  PayrollClass VARCHAR(10) NOT NULL,
  PayrollGrade VARCHAR(10) NOT NULL,
  MidAmount DECIMAL(18,2) NOT NULL,
  PRIMARY KEY (CompanyID, WageType, PayrollType, PayrollArea, PayrollClass, PayrollGrade)
);

CREATE TABLE PHRCMSCENARIO (
  Scenario VARCHAR(20) NOT NULL PRIMARY KEY,
  ScenarioDescription VARCHAR(200)
);

-- Employee groups: the employees matching a row ('*' any, '' no filter).
CREATE TABLE PHRCMEMPGROUP (
  EmployeeGroup VARCHAR(20) NOT NULL,
  Sequence INT NOT NULL DEFAULT 1,
  EmployeeGroupDesc VARCHAR(200),
  CompanyID VARCHAR(20) NOT NULL DEFAULT '',
  EmployeeType VARCHAR(10) NOT NULL DEFAULT '',
  EmployeeSubType VARCHAR(10) NOT NULL DEFAULT '',
  PayrollGroup VARCHAR(10) NOT NULL DEFAULT '',
  PayrollType VARCHAR(10) NOT NULL DEFAULT '',
  PayrollArea VARCHAR(10) NOT NULL DEFAULT '',
  PayrollClass VARCHAR(10) NOT NULL DEFAULT '',
  PayrollGradeStart VARCHAR(10) NOT NULL DEFAULT '',
  PayrollGradeEnd VARCHAR(10) NOT NULL DEFAULT '',
  PRIMARY KEY (EmployeeGroup, Sequence)
);

-- Fixed pay guide: score, service and salary ratio ranges ('*' = any) and the increase of WageTypeTarget.
-- ProrateType D days / M months, ProrateConstanta the divisor, ProrateRoundType RD round down.
CREATE TABLE PHRCMFIXEDGUIDE (
  Scenario VARCHAR(20) NOT NULL,
  EmployeeGroup VARCHAR(20) NOT NULL,
  StartDate VARCHAR(8) NOT NULL,
  EndDate VARCHAR(8) NOT NULL,
  Sequence INT NOT NULL DEFAULT 1,
  WageTypeTarget VARCHAR(10),
  PerformanceScoreStart VARCHAR(20) NOT NULL DEFAULT '*',
  PerformanceScoreEnd VARCHAR(20) NOT NULL DEFAULT '*',
  KPIScoreStart VARCHAR(20) NOT NULL DEFAULT '*',
  KPIScoreEnd VARCHAR(20) NOT NULL DEFAULT '*',
  CompetencyScoreStart VARCHAR(20) NOT NULL DEFAULT '*',
  CompetencyScoreEnd VARCHAR(20) NOT NULL DEFAULT '*',
  YearOfServiceStart VARCHAR(20) NOT NULL DEFAULT '*',
  YearOfServiceEnd VARCHAR(20) NOT NULL DEFAULT '*',
  SalaryRatioStart VARCHAR(20) NOT NULL DEFAULT '*',
  SalaryRatioEnd VARCHAR(20) NOT NULL DEFAULT '*',
  PercentageIncrease DECIMAL(18,4) NOT NULL DEFAULT 0,
  AmountIncrease DECIMAL(18,2) NOT NULL DEFAULT 0,
  ProratePeriodMin DECIMAL(18,2) NOT NULL DEFAULT 0,
  ProrateType VARCHAR(2) NOT NULL DEFAULT '',
  ProrateConstanta DECIMAL(18,4) NOT NULL DEFAULT 1,
  ProrateRoundType VARCHAR(2) NOT NULL DEFAULT '',
  PRIMARY KEY (Scenario, EmployeeGroup, StartDate, Sequence)
);

-- Variable pay guide: as the fixed one; the pay is Number x the cumulated WageTypeBase + DirectAmount.
CREATE TABLE PHRCMVARIABLEGUIDE LIKE PHRCMFIXEDGUIDE;
ALTER TABLE PHRCMVARIABLEGUIDE
  ADD WageTypeBase VARCHAR(10),
  ADD Number DECIMAL(18,4) NOT NULL DEFAULT 0,
  ADD DirectAmount DECIMAL(18,2) NOT NULL DEFAULT 0;

-- Calculation results (EmpoyeeGroup is spelt so by the code).
CREATE TABLE PHRCMTRFIXEDCAL (
  Scenario VARCHAR(20) NOT NULL,
  EmpoyeeGroup VARCHAR(20) NOT NULL,
  EmployeeID VARCHAR(20) NOT NULL,
  StartDate VARCHAR(8) NOT NULL,
  EndDate VARCHAR(8) NOT NULL,
  CompanyID VARCHAR(20),
  HiringDate VARCHAR(8),
  Position VARCHAR(20),
  Organization VARCHAR(20),
  Job VARCHAR(20),
  CostCenter VARCHAR(20),
  EmployeeType VARCHAR(10),
  EmployeeSubType VARCHAR(10),
  PayrollGroup VARCHAR(10),
  PayrollType VARCHAR(10),
  PayrollArea VARCHAR(10),
  PayrollClass VARCHAR(10),
  PayrollGrade VARCHAR(10),
  PerformanceScore DECIMAL(18,2),
  KPIScore DECIMAL(18,2),
  CompetencyScore DECIMAL(18,2),
  YearOfService DECIMAL(18,2),
  SalaryRatio DECIMAL(18,4),
  WageTypeTarget VARCHAR(10),
  Amount DECIMAL(18,2),
  PercentageIncrease DECIMAL(18,4),
  AmountIncrease DECIMAL(18,2),
  Prorate VARCHAR(2),
  ProrateNumber DECIMAL(18,4),
  AmountTotal DECIMAL(18,2),
  AmountAdjustment DECIMAL(18,2),
  PayrollDate VARCHAR(8),
  Notes VARCHAR(200),
  CreateBy VARCHAR(50),
  CreateDate VARCHAR(14),
  ChangeBy VARCHAR(50),
  ChangeDate VARCHAR(14),
  PRIMARY KEY (Scenario, EmpoyeeGroup, EmployeeID, StartDate, EndDate)
);

CREATE TABLE PHRCMTRVARIABLECAL LIKE PHRCMTRFIXEDCAL;
ALTER TABLE PHRCMTRVARIABLECAL
  ADD WageTypeBase VARCHAR(10),
  ADD Number DECIMAL(18,4);

-- Only its columns matter: the column list of the Excel exports of both results.
CREATE TABLE PDSCMVAREXPORT (
  StartDate VARCHAR(10), EndDate VARCHAR(10), PayrollDate VARCHAR(10), ScenarioDescription VARCHAR(200),
  EmployeeGroupDesc VARCHAR(200), EmployeeID VARCHAR(20), CompanyDescription VARCHAR(200),
  HiringDate VARCHAR(10), Position VARCHAR(20), Organization VARCHAR(20), Job VARCHAR(20),
  CostCenter VARCHAR(20), EmployeeTypeDescription VARCHAR(200), EmployeeSubTypeDesc VARCHAR(200),
  PayrollGroupDescription VARCHAR(200), PayrollTypeDescription VARCHAR(200),
  PayrollAreaDescription VARCHAR(200), PayrollClassDescription VARCHAR(200),
  PayrollGradeDescription VARCHAR(200), PerformanceScore VARCHAR(20), KPIScore VARCHAR(20),
  CompetencyScore VARCHAR(20), YearOfService VARCHAR(20), SalaryRatio VARCHAR(20),
  WageTypeTarget VARCHAR(10), WageTypeBase VARCHAR(10), Amount VARCHAR(20),
  PercentageIncrease VARCHAR(20), AmountIncrease VARCHAR(20), Number VARCHAR(20), Prorate VARCHAR(2),
  ProrateNumber VARCHAR(20), AmountTotal VARCHAR(20), AmountAdjustment VARCHAR(20), Notes VARCHAR(200),
  CreateBy VARCHAR(50), CreateDate VARCHAR(14), ChangeBy VARCHAR(50), ChangeDate VARCHAR(14)
);

-- Code tables of the export.
CREATE TABLE PCMEPEMPTYP (EmployeeType VARCHAR(10) NOT NULL PRIMARY KEY, EmployeeTypeDescription VARCHAR(200));
CREATE TABLE PCMEPEMPSTYP (EmployeeSubType VARCHAR(10) NOT NULL PRIMARY KEY, EmployeeSubTypeDesc VARCHAR(200));
CREATE TABLE PHRPYPGRUP (PayrollGroup VARCHAR(10) NOT NULL PRIMARY KEY, PayrollGroupDescription VARCHAR(200));
CREATE TABLE PHRPYPTYP (PayrollType VARCHAR(10) NOT NULL PRIMARY KEY, PayrollTypeDescription VARCHAR(200));
CREATE TABLE PHRPYPAREA (PayrollArea VARCHAR(10) NOT NULL PRIMARY KEY, PayrollAreaDescription VARCHAR(200));
CREATE TABLE PHRPYPCLASS (PayrollClass VARCHAR(10) NOT NULL PRIMARY KEY, PayrollClassDescription VARCHAR(200));
CREATE TABLE PHRPYPGRAD (PayrollGrade VARCHAR(10) NOT NULL PRIMARY KEY, PayrollGradeDescription VARCHAR(200));

-- A yyyyMMdd date in a format of YYYY, MM and DD (e.g. 'DD/MM/YYYY'); other values unchanged.
DELIMITER //
CREATE FUNCTION fn_formatdatetime(value VARCHAR(14), format VARCHAR(20)) RETURNS VARCHAR(20) DETERMINISTIC
BEGIN
  IF value IS NULL OR LENGTH(value) < 8 THEN RETURN value; END IF;
  RETURN REPLACE(REPLACE(REPLACE(format, 'YYYY', LEFT(value, 4)), 'MM', SUBSTRING(value, 5, 2)), 'DD', SUBSTRING(value, 7, 2));
END //
DELIMITER ;
