-- HR master data shared by several modules: organisation objects and relations, personnel data,
-- pay master data, payroll customizing and companies. Validity: StartDate <= d AND EndDate >= d
-- (yyyyMMdd text, open end 99991231).

-- Organisation objects: O organisation, P position, J job, C/CC cost center, CE cost element, ...
CREATE TABLE PHROM0001 (
  ObjectID VARCHAR(20) NOT NULL,
  ObjectClass VARCHAR(5) NOT NULL,
  StartDate VARCHAR(8) NOT NULL,
  EndDate VARCHAR(8) NOT NULL,
  ObjectDescription VARCHAR(200),
  Abbreviation VARCHAR(50),
  PositionHead VARCHAR(1),
  CompanyID VARCHAR(20),
  RelationshipObjectClass VARCHAR(5),
  RelationshipObjectID VARCHAR(20),
  InitStartDate VARCHAR(8),
  InitEndDate VARCHAR(8),
  InitParentObject VARCHAR(20),
  InitParentClass VARCHAR(5),
  CreateBy VARCHAR(50),
  CreateDate VARCHAR(14),
  ChangeBy VARCHAR(50),
  ChangeDate VARCHAR(14),
  PRIMARY KEY (ObjectID, ObjectClass, StartDate)
);

-- Relations between organisation objects (RelationshipType 001, RelationshipDirectory A/B).
CREATE TABLE PHROM0002 (
  ObjectID VARCHAR(20) NOT NULL,
  ObjectClass VARCHAR(5) NOT NULL,
  RelationshipType VARCHAR(5) NOT NULL,
  RelationshipDirectory VARCHAR(1) NOT NULL,
  RelationshipClass VARCHAR(5) NOT NULL,
  RelationshipObject VARCHAR(20) NOT NULL,
  StartDate VARCHAR(8) NOT NULL,
  EndDate VARCHAR(8) NOT NULL,
  CreateBy VARCHAR(50),
  CreateDate VARCHAR(14),
  ChangeBy VARCHAR(50),
  ChangeDate VARCHAR(14),
  PRIMARY KEY (ObjectID, ObjectClass, RelationshipType, RelationshipDirectory, RelationshipClass, RelationshipObject, StartDate)
);

-- Personal data.
CREATE TABLE PHRPA0001 (
  EmployeeID VARCHAR(20) NOT NULL,
  StartDate VARCHAR(8) NOT NULL,
  EndDate VARCHAR(8) NOT NULL,
  FullName VARCHAR(200),
  CreateBy VARCHAR(50),
  CreateDate VARCHAR(14),
  ChangeBy VARCHAR(50),
  ChangeDate VARCHAR(14),
  PRIMARY KEY (EmployeeID, StartDate)
);

-- Organisational assignment (EmployeeStatus 01 = active).
CREATE TABLE PHRPA0002 (
  EmployeeID VARCHAR(20) NOT NULL,
  StartDate VARCHAR(8) NOT NULL,
  EndDate VARCHAR(8) NOT NULL,
  EmployeeStatus VARCHAR(2),
  MovementType VARCHAR(10),
  CompanyID VARCHAR(20),
  EmployeeArea VARCHAR(10),
  EmployeeOffice VARCHAR(10),
  CostCenter VARCHAR(20),
  EmployeeType VARCHAR(10),
  EmployeeSubType VARCHAR(10),
  Organization VARCHAR(20),
  PayrollGroup VARCHAR(10),
  Job VARCHAR(20),
  Position VARCHAR(20),
  CreateBy VARCHAR(50),
  CreateDate VARCHAR(14),
  ChangeBy VARCHAR(50),
  ChangeDate VARCHAR(14),
  PRIMARY KEY (EmployeeID, StartDate)
);

-- Payroll settings. TaxStatus: the income tax status (TK/0 ... K/3, PHRPYPTKP; blank = TK/0).
CREATE TABLE PHRPA0003 (
  EmployeeID VARCHAR(20) NOT NULL,
  StartDate VARCHAR(8) NOT NULL,
  EndDate VARCHAR(8) NOT NULL,
  PayrollType VARCHAR(10),
  PayrollArea VARCHAR(10),
  PayrollClass VARCHAR(10),
  PayrollGrade VARCHAR(10),
  TaxStatus VARCHAR(5),
  CreateBy VARCHAR(50),
  CreateDate VARCHAR(14),
  ChangeBy VARCHAR(50),
  ChangeDate VARCHAR(14),
  PRIMARY KEY (EmployeeID, StartDate)
);

-- Recurring payments. Amount is text: an en-US decimal, or its ciphertext when pay data is encrypted.
CREATE TABLE PHRPA0004 (
  EmployeeID VARCHAR(20) NOT NULL,
  WageType VARCHAR(10) NOT NULL,
  StartDate VARCHAR(8) NOT NULL,
  EndDate VARCHAR(8) NOT NULL,
  Sequence INT NOT NULL DEFAULT 1,
  Amount VARCHAR(200),
  Number DECIMAL(18,4),
  Currency VARCHAR(5),
  Flag VARCHAR(5),
  Overwrite VARCHAR(5),
  Notes VARCHAR(200),
  CreateBy VARCHAR(50),
  CreateDate VARCHAR(14),
  ChangeBy VARCHAR(50),
  ChangeDate VARCHAR(14),
  PRIMARY KEY (EmployeeID, WageType, StartDate, Sequence)
);

-- Irregular payments.
CREATE TABLE PHRPA0005 (
  EmployeeID VARCHAR(20) NOT NULL,
  WageType VARCHAR(10) NOT NULL,
  StartDate VARCHAR(8) NOT NULL,
  EndDate VARCHAR(8) NOT NULL,
  Sequence INT NOT NULL DEFAULT 1,
  Amount VARCHAR(200),
  Number DECIMAL(18,4),
  Currency VARCHAR(5),
  Flag VARCHAR(5),
  Overwrite VARCHAR(5),
  Notes VARCHAR(200),
  CreateBy VARCHAR(50),
  CreateDate VARCHAR(14),
  ChangeBy VARCHAR(50),
  ChangeDate VARCHAR(14),
  PRIMARY KEY (EmployeeID, WageType, StartDate, Sequence)
);

-- Wage type definitions. Valuation: D direct, I1/I2/I3 indirect (tariff), ... ProcessingClass (payroll):
-- E taxable earning (also when blank), N earning not taxed, D deduction from the pay.
CREATE TABLE PHRPYCU0300 (
  WageTypeDefinition VARCHAR(10) NOT NULL,
  StartDate VARCHAR(8) NOT NULL,
  EndDate VARCHAR(8) NOT NULL,
  WTDefinitionDesc VARCHAR(200),
  BudgetAcc VARCHAR(20),
  Valuation VARCHAR(5),
  Overwrite VARCHAR(5),
  ProcessingClass VARCHAR(1),
  PRIMARY KEY (WageTypeDefinition, StartDate)
);

-- Tariff constants.
CREATE TABLE PHRPYCU0303 (
  WageType VARCHAR(10) NOT NULL,
  StartDate VARCHAR(8) NOT NULL,
  EndDate VARCHAR(8) NOT NULL,
  IsActive VARCHAR(1),
  Amount DECIMAL(18,2),
  PRIMARY KEY (WageType, StartDate)
);

-- Pay scale ('*' = any).
CREATE TABLE PHRPYCU0304 (
  WageType VARCHAR(10) NOT NULL,
  PayrollType VARCHAR(10) NOT NULL,
  PayrollArea VARCHAR(10) NOT NULL,
  PayrollClass VARCHAR(10) NOT NULL,
  PayrollGrade VARCHAR(10) NOT NULL,
  StartDate VARCHAR(8) NOT NULL,
  EndDate VARCHAR(8) NOT NULL,
  PayrollGradeFrom VARCHAR(10),
  PayrollGradeTo VARCHAR(10),
  IsActive VARCHAR(1),
  Amount DECIMAL(18,2),
  PRIMARY KEY (WageType, PayrollType, PayrollArea, PayrollClass, PayrollGrade, StartDate)
);

-- Companies.
CREATE TABLE PCMEPCOMPID (
  CompanyID VARCHAR(20) NOT NULL,
  StartDate VARCHAR(8) NOT NULL,
  EndDate VARCHAR(8) NOT NULL,
  CompanyDescription VARCHAR(200),
  PRIMARY KEY (CompanyID, StartDate)
);
