-- Training, travel, medical benefit and online help. Dates yyyyMMdd, stamps yyyyMMddHHmmss,
-- '*' in PayrollGrade = any grade.

-- Training events; EventStatus 1 planned, 2 booked, 3 held, 4 cancelled. Parent = the course.
CREATE TABLE PHRTRNEVENT (
  ObjectID VARCHAR(20) NOT NULL,
  ObjectType VARCHAR(5) NOT NULL,
  Parent VARCHAR(20),
  StartDate VARCHAR(8),
  EndDate VARCHAR(8),
  EventStatus VARCHAR(2),
  CreateBy VARCHAR(50), CreateDate VARCHAR(14), ChangeBy VARCHAR(50), ChangeDate VARCHAR(14),
  PRIMARY KEY (ObjectID, ObjectType)
);

-- Attendees booked on an event; Attendance 1 = attended.
CREATE TABLE PHRTRNPARTICIPANT (
  ObjectID VARCHAR(20) NOT NULL,
  ObjectType VARCHAR(5) NOT NULL,
  EmployeeID VARCHAR(20) NOT NULL,
  Attendance VARCHAR(1),
  CreateBy VARCHAR(50), CreateDate VARCHAR(14), ChangeBy VARCHAR(50), ChangeDate VARCHAR(14),
  PRIMARY KEY (ObjectID, ObjectType, EmployeeID)
);

-- Training history of the employees, written after an event was held.
CREATE TABLE PHRTRNHISTORY (
  EmployeeID VARCHAR(20) NOT NULL,
  ObjectID VARCHAR(20) NOT NULL,
  ObjectType VARCHAR(5) NOT NULL,
  Course VARCHAR(20),
  CourseType VARCHAR(5),
  StartDate VARCHAR(8),
  EndDate VARCHAR(8),
  Attendance VARCHAR(1),
  CreateBy VARCHAR(50), CreateDate VARCHAR(14), ChangeBy VARCHAR(50), ChangeDate VARCHAR(14),
  PRIMARY KEY (EmployeeID, ObjectID, ObjectType)
);

-- Training evaluations of an event by an employee: header and answers.
CREATE TABLE PHRTRNEVALH (
  ObjectID VARCHAR(20) NOT NULL,
  ObjectType VARCHAR(5) NOT NULL,
  HeaderSequence INT NOT NULL,
  EmployeeID VARCHAR(20) NOT NULL,
  EvaluationDate VARCHAR(8),
  Notes VARCHAR(500),
  CreateBy VARCHAR(50), CreateDate VARCHAR(14), ChangeBy VARCHAR(50), ChangeDate VARCHAR(14),
  PRIMARY KEY (ObjectID, ObjectType, HeaderSequence, EmployeeID)
);

CREATE TABLE PHRTRNEVALD (
  ObjectID VARCHAR(20) NOT NULL,
  ObjectType VARCHAR(5) NOT NULL,
  HeaderSequence INT NOT NULL,
  EmployeeID VARCHAR(20) NOT NULL,
  Sequence INT NOT NULL,
  Question VARCHAR(500),
  Score DECIMAL(18,2),
  CreateBy VARCHAR(50), CreateDate VARCHAR(14), ChangeBy VARCHAR(50), ChangeDate VARCHAR(14),
  PRIMARY KEY (ObjectID, ObjectType, HeaderSequence, EmployeeID, Sequence)
);

-- Courses, their sessions and their materials.
CREATE TABLE PHRTRNCOURSE (
  ObjectID VARCHAR(20) NOT NULL PRIMARY KEY,
  StartDate VARCHAR(8),
  EndDate VARCHAR(8),
  CourseName VARCHAR(200),
  TrainingType VARCHAR(10),
  Duration DECIMAL(18,2),
  Provider VARCHAR(200),
  CreateBy VARCHAR(50), CreateDate VARCHAR(14), ChangeBy VARCHAR(50), ChangeDate VARCHAR(14)
);

CREATE TABLE PHRTRNCOURSEDTL (
  ObjectID VARCHAR(20) NOT NULL,
  Sequence INT NOT NULL,
  Topic VARCHAR(200),
  Duration DECIMAL(18,2),
  CreateBy VARCHAR(50), CreateDate VARCHAR(14), ChangeBy VARCHAR(50), ChangeDate VARCHAR(14),
  PRIMARY KEY (ObjectID, Sequence)
);

CREATE TABLE PHRTRNCOURSEMAT (
  ObjectID VARCHAR(20) NOT NULL,
  Sequence INT NOT NULL,
  MaterialName VARCHAR(200),
  FileName VARCHAR(500),
  CreateBy VARCHAR(50), CreateDate VARCHAR(14), ChangeBy VARCHAR(50), ChangeDate VARCHAR(14),
  PRIMARY KEY (ObjectID, Sequence)
);

-- Travel cost types; CalculationType D per day, Q per quantity, A actual amount.
CREATE TABLE PHRTVCOSTYP (
  CostType VARCHAR(10) NOT NULL,
  StartDate VARCHAR(8) NOT NULL,
  EndDate VARCHAR(8) NOT NULL,
  CostTypeDesc VARCHAR(200),
  CalculationType VARCHAR(1),
  WageType VARCHAR(10),
  PRIMARY KEY (CostType, StartDate)
);

-- Travel allowance (rate) per cost type and payroll grade.
CREATE TABLE PHRTVALLOWANCE (
  CostType VARCHAR(10) NOT NULL,
  PayrollGrade VARCHAR(10) NOT NULL,
  StartDate VARCHAR(8) NOT NULL,
  EndDate VARCHAR(8) NOT NULL,
  Amount DECIMAL(18,2),
  PRIMARY KEY (CostType, PayrollGrade, StartDate)
);

-- Medical cost types: at most Frequency claims within FrequencyPeriod months (Frequency NULL = no limit).
CREATE TABLE PHRBNMEDCOSTYP (
  CostType VARCHAR(10) NOT NULL,
  StartDate VARCHAR(8) NOT NULL,
  EndDate VARCHAR(8) NOT NULL,
  CostTypeDesc VARCHAR(200),
  TreatmentType VARCHAR(10),
  Frequency INT,
  FrequencyPeriod INT NOT NULL DEFAULT 12,
  WageType VARCHAR(10),
  PRIMARY KEY (CostType, StartDate)
);

-- Medical ceiling per treatment type and payroll grade for a period.
CREATE TABLE PHRBNMEDPLAFOND (
  TreatmentType VARCHAR(10) NOT NULL,
  PayrollGrade VARCHAR(10) NOT NULL,
  StartDate VARCHAR(8) NOT NULL,
  EndDate VARCHAR(8) NOT NULL,
  Amount DECIMAL(18,2),
  PRIMARY KEY (TreatmentType, PayrollGrade, StartDate)
);

-- Percentage of a claim reimbursed per family category (employee, spouse, child, ...).
CREATE TABLE PHRBNMEDFAMCAT (
  FamilyCategory VARCHAR(10) NOT NULL,
  StartDate VARCHAR(8) NOT NULL,
  EndDate VARCHAR(8) NOT NULL,
  Percentage DECIMAL(9,2),
  PRIMARY KEY (FamilyCategory, StartDate)
);

-- Medical claims; ClaimStatus 1 submitted, 2 approved, 3 rejected, 4 paid.
CREATE TABLE PHRBNMEDCLAIMH (
  EmployeeID VARCHAR(20) NOT NULL,
  HeaderSequence INT NOT NULL,
  ClaimDate VARCHAR(8),
  TreatmentType VARCHAR(10),
  MedicalFamily VARCHAR(20),
  FamilyCategory VARCHAR(10),
  ClaimStatus VARCHAR(2),
  CreateBy VARCHAR(50), CreateDate VARCHAR(14), ChangeBy VARCHAR(50), ChangeDate VARCHAR(14),
  PRIMARY KEY (EmployeeID, HeaderSequence)
);

CREATE TABLE PHRBNMEDCLAIMD (
  EmployeeID VARCHAR(20) NOT NULL,
  HeaderSequence INT NOT NULL,
  Sequence INT NOT NULL,
  CostType VARCHAR(10),
  ClaimAmount DECIMAL(18,2),
  Percentage DECIMAL(9,2),
  ReimbursedAmount DECIMAL(18,2),
  EmployeeAmount DECIMAL(18,2),
  CreateBy VARCHAR(50), CreateDate VARCHAR(14), ChangeBy VARCHAR(50), ChangeDate VARCHAR(14),
  PRIMARY KEY (EmployeeID, HeaderSequence, Sequence)
);

-- Online help topics of the menus.
CREATE TABLE PCMONLINEHELP (
  HelpID VARCHAR(20) NOT NULL PRIMARY KEY,
  MenuID VARCHAR(50),
  Title VARCHAR(200),
  Content LONGTEXT,
  Sequence INT,
  CreateBy VARCHAR(50), CreateDate VARCHAR(14), ChangeBy VARCHAR(50), ChangeDate VARCHAR(14),
  KEY (MenuID)
);

INSERT INTO PCMBSENTERPRISENUMBERDOC (TableName, FieldName, CurrentID) VALUES ('PCMONLINEHELP', 'HelpID', '0000000000');

INSERT INTO SMESSAGECATALOG (MessageId, LangId, Message) VALUES
  ('TRN001', 'EN', 'The training event cannot take this status: {0}.'),
  ('TRN002', 'EN', 'The training event {0} has not been held.'),
  ('BN0001', 'EN', 'The cost type is claimed more often than allowed in the period: {0}.');
