-- Budget (part 001): scenarios, employee groups, budget results per cost object, the organisation
-- details and pay data only the budget reads, and the procedures its SQL calls.
-- Dates are yyyyMMdd text, stamps yyyyMMddHHmmss text.

-- Organisation details: the cost center of an organisation.
CREATE TABLE PHROM0004 (
  ObjectID VARCHAR(20) NOT NULL,
  StartDate VARCHAR(8) NOT NULL,
  EndDate VARCHAR(8) NOT NULL,
  CostCenter VARCHAR(20),
  PRIMARY KEY (ObjectID, StartDate)
);

-- Position details.
CREATE TABLE PHROM0006 (
  ObjectID VARCHAR(20) NOT NULL,
  StartDate VARCHAR(8) NOT NULL,
  EndDate VARCHAR(8) NOT NULL,
  Job VARCHAR(20),
  CostCenter VARCHAR(20),
  MonthlySalary DECIMAL(18,2),
  MinSalary DECIMAL(18,2),
  PayrollGradeStart VARCHAR(10),
  PayrollGradeEnd VARCHAR(10),
  PRIMARY KEY (ObjectID, StartDate)
);

-- Salary band of a position (ObjectClass P).
CREATE TABLE PHROM0014 (
  ObjectID VARCHAR(20) NOT NULL,
  ObjectClass VARCHAR(5) NOT NULL,
  StartDate VARCHAR(8) NOT NULL,
  EndDate VARCHAR(8) NOT NULL,
  MinimumSalary DECIMAL(18,2),
  MiddleSalary DECIMAL(18,2),
  PayrollGradeStart VARCHAR(10),
  PayrollGradeEnd VARCHAR(10),
  PRIMARY KEY (ObjectID, ObjectClass, StartDate)
);

-- Cost center details: the company of a cost center.
CREATE TABLE PHROM0016 (
  ObjectID VARCHAR(20) NOT NULL,
  StartDate VARCHAR(8) NOT NULL,
  EndDate VARCHAR(8) NOT NULL,
  CompanyID VARCHAR(20),
  PRIMARY KEY (ObjectID, StartDate)
);

-- Cost elements (their names are PHROM0001 objects of class CE).
CREATE TABLE PHROM0017 (
  ObjectID VARCHAR(20) NOT NULL,
  StartDate VARCHAR(8) NOT NULL,
  EndDate VARCHAR(8) NOT NULL,
  PRIMARY KEY (ObjectID, StartDate)
);

-- The pay master-data table (PHRPA0004 regular, PHRPA0005 irregular) of a wage type (MdSub).
CREATE TABLE PCMEPMDCONSUB (
  TableName VARCHAR(50) NOT NULL,
  MdSub VARCHAR(10) NOT NULL,
  PRIMARY KEY (TableName, MdSub)
);

-- Payroll transactions: amounts of wage types kept in neither PHRPA0004 nor PHRPA0005, one row
-- per employee, wage type and pay date (StartDate = EndDate). Amount is en-US decimal text.
-- Rows the time data transfer (wsTM) writes carry its TransactionID and the Number of units.
CREATE TABLE PHRPA0015 (
  EmployeeID VARCHAR(20) NOT NULL,
  WageType VARCHAR(10) NOT NULL,
  StartDate VARCHAR(8) NOT NULL,
  EndDate VARCHAR(8) NOT NULL,
  Sequence INT NOT NULL DEFAULT 1,
  Amount VARCHAR(200),
  Number DECIMAL(18,4),
  TransactionID BIGINT,
  CreateBy VARCHAR(50),
  CreateDate VARCHAR(14),
  ChangeBy VARCHAR(50),
  ChangeDate VARCHAR(14),
  PRIMARY KEY (EmployeeID, WageType, StartDate, Sequence)
);

-- Budget employee groups ('*' = any).
CREATE TABLE PHRBUEMPGROUP (
  EmployeeGroup VARCHAR(20) NOT NULL,
  StartDate VARCHAR(8) NOT NULL,
  EndDate VARCHAR(8) NOT NULL,
  EmployeeType VARCHAR(10) NOT NULL DEFAULT '*',
  EmployeeSubType VARCHAR(10) NOT NULL DEFAULT '*',
  PayrollType VARCHAR(10) NOT NULL DEFAULT '*',
  PayrollArea VARCHAR(10) NOT NULL DEFAULT '*',
  PayrollGradeStart VARCHAR(10) NOT NULL DEFAULT '*',
  PayrollGradeEnd VARCHAR(10) NOT NULL DEFAULT '*',
  PRIMARY KEY (EmployeeGroup, StartDate)
);

-- Budget scenario lines: per cost object type (E, CC, O, P) and employee group, one wage type or
-- one cost element ('*' = not used) with its increase. NewTariff 1 = amounts from the tariff.
CREATE TABLE PHRBUCALPARAM (
  Scenario VARCHAR(20) NOT NULL,
  StartDate VARCHAR(8) NOT NULL,
  EndDate VARCHAR(8) NOT NULL,
  CostObjectType VARCHAR(5) NOT NULL,
  CompanyID VARCHAR(20) NOT NULL DEFAULT '',
  EmployeeGroup VARCHAR(20) NOT NULL DEFAULT '',
  CostElement VARCHAR(20) NOT NULL DEFAULT '*',
  WageType VARCHAR(10) NOT NULL DEFAULT '*',
  NewTariff INT NOT NULL DEFAULT 0,
  PercentageIncrease DECIMAL(18,2) NOT NULL DEFAULT 0,
  AmountIncrease DECIMAL(18,2) NOT NULL DEFAULT 0,
  NewAmount DECIMAL(18,2) NOT NULL DEFAULT 0,
  PRIMARY KEY (Scenario, StartDate, CostObjectType, CompanyID, EmployeeGroup, CostElement, WageType)
);

-- Budget results per employee (PHRBU0001), cost center (PHRBU0002) and position (PHRBU0003).
CREATE TABLE PHRBU0001 (
  Scenario VARCHAR(20) NOT NULL,
  StartDate VARCHAR(8) NOT NULL,
  EndDate VARCHAR(8) NOT NULL,
  CostObjectType VARCHAR(5) NOT NULL,
  CostObjectID VARCHAR(20) NOT NULL,
  WageType VARCHAR(10) NOT NULL,
  EmployeeGroup VARCHAR(20),
  CompanyID VARCHAR(20),
  CostCenter VARCHAR(20),
  CostElement VARCHAR(20),
  AmountBase DECIMAL(18,2),
  PercentageIncrease DECIMAL(18,2),
  AmountIncrease DECIMAL(18,2),
  NewAmount DECIMAL(18,2),
  NewTariff DECIMAL(18,2),
  Month01 DECIMAL(18,2), Month02 DECIMAL(18,2), Month03 DECIMAL(18,2), Month04 DECIMAL(18,2),
  Month05 DECIMAL(18,2), Month06 DECIMAL(18,2), Month07 DECIMAL(18,2), Month08 DECIMAL(18,2),
  Month09 DECIMAL(18,2), Month10 DECIMAL(18,2), Month11 DECIMAL(18,2), Month12 DECIMAL(18,2),
  TotalAmount DECIMAL(18,2),
  Adjustment01 DECIMAL(18,2), Adjustment02 DECIMAL(18,2), Adjustment03 DECIMAL(18,2), Adjustment04 DECIMAL(18,2),
  Adjustment05 DECIMAL(18,2), Adjustment06 DECIMAL(18,2), Adjustment07 DECIMAL(18,2), Adjustment08 DECIMAL(18,2),
  Adjustment09 DECIMAL(18,2), Adjustment10 DECIMAL(18,2), Adjustment11 DECIMAL(18,2), Adjustment12 DECIMAL(18,2),
  TotalAdjustment DECIMAL(18,2),
  Notes VARCHAR(500),
  CreateBy VARCHAR(50),
  CreateDate VARCHAR(14),
  ChangeBy VARCHAR(50),
  ChangeDate VARCHAR(14),
  PRIMARY KEY (Scenario, StartDate, EndDate, CostObjectType, CostObjectID, WageType)
);

CREATE TABLE PHRBU0002 LIKE PHRBU0001;

CREATE TABLE PHRBU0003 LIKE PHRBU0001;

DELIMITER //

-- GetObjectChildAll(object, class, relationship class, date): every unit below the object that is
-- valid on the date, read through the "belongs to" relations (direction B, from the lower unit up
-- to RelationshipObject), into the temporary table GetObjectChildAll (rel_obj).
CREATE PROCEDURE GetObjectChildAll(IN p_object VARCHAR(20), IN p_class VARCHAR(5), IN p_relclass VARCHAR(5), IN p_date VARCHAR(8))
BEGIN
  DROP TEMPORARY TABLE IF EXISTS GetObjectChildAll;
  CREATE TEMPORARY TABLE GetObjectChildAll (rel_obj VARCHAR(20));
  INSERT INTO GetObjectChildAll (rel_obj)
  WITH RECURSIVE tree (rel_obj) AS (
    SELECT ObjectID FROM PHROM0002
     WHERE RelationshipObject = p_object AND ObjectClass = p_class AND RelationshipClass = p_relclass
       AND RelationshipDirectory = 'B' AND StartDate <= p_date AND EndDate >= p_date
    UNION
    SELECT r.ObjectID FROM PHROM0002 r JOIN tree t ON r.RelationshipObject = t.rel_obj
     WHERE r.ObjectClass = p_class AND r.RelationshipClass = p_relclass
       AND r.RelationshipDirectory = 'B' AND r.StartDate <= p_date AND r.EndDate >= p_date
  )
  SELECT rel_obj FROM tree;
END //

-- Irregular payments (PHRPA0005) of the employee paid in the budget period up to today, summed
-- per wage type; Amount as en-US decimal text.
CREATE PROCEDURE PHRBUDGETIRREGULARPAYROLL(IN p_employee VARCHAR(20), IN p_start VARCHAR(8), IN p_end VARCHAR(8), IN p_today VARCHAR(8))
BEGIN
  SELECT WageType, CAST(SUM(CAST(Amount AS DECIMAL(18,2))) AS CHAR) AS Amount
    FROM PHRPA0005
   WHERE EmployeeID = p_employee AND StartDate >= p_start AND StartDate <= p_end AND StartDate <= p_today
   GROUP BY WageType;
END //

-- Payroll transactions (PHRPA0015) of the employee and wage type paid in the budget period up to
-- today, summed; Amount as en-US decimal text.
CREATE PROCEDURE PHRBUDGETTRANSPAYROLL(IN p_employee VARCHAR(20), IN p_start VARCHAR(8), IN p_end VARCHAR(8), IN p_today VARCHAR(8), IN p_wagetype VARCHAR(10))
BEGIN
  SELECT WageType, CAST(SUM(CAST(Amount AS DECIMAL(18,2))) AS CHAR) AS Amount
    FROM PHRPA0015
   WHERE EmployeeID = p_employee AND WageType = p_wagetype
     AND StartDate >= p_start AND StartDate <= p_end AND StartDate <= p_today
   GROUP BY WageType;
END //

DELIMITER ;
