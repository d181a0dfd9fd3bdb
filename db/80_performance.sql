-- Performance management (PMS): appraisals of employees, their KPI, sub-KPI and qualification
-- rows, the KPIs and qualifications attached to jobs and positions, and the grade bands.
-- An appraisal is keyed by EmployeeID, AppraisalType and HeaderSequence; its rows repeat that key.
-- Scores are percentages (100 = target met).

-- Appraisal header: period, appraiser, weights of the KPI and qualification parts, the scores.
CREATE TABLE PHRPA0048 (
  EmployeeID VARCHAR(20) NOT NULL,
  AppraisalType VARCHAR(10) NOT NULL,
  HeaderSequence INT NOT NULL,
  StartDate VARCHAR(8) NOT NULL,
  EndDate VARCHAR(8) NOT NULL,
  Appraiser VARCHAR(20),
  KPIWeight DECIMAL(9,2),
  QualWeight DECIMAL(9,2),
  KPIScore DECIMAL(9,2),
  QualScore DECIMAL(9,2),
  FinalScore DECIMAL(9,2),
  Grade VARCHAR(10),
  Status VARCHAR(2),
  Notes VARCHAR(500),
  CreateBy VARCHAR(50),
  CreateDate VARCHAR(14),
  ChangeBy VARCHAR(50),
  ChangeDate VARCHAR(14),
  PRIMARY KEY (EmployeeID, AppraisalType, HeaderSequence),
  KEY (EmployeeID, StartDate, EndDate)
);

-- KPI rows. Polarity '+': the higher the achievement the better; '-': the lower the better.
CREATE TABLE PHRPA0049 (
  EmployeeID VARCHAR(20) NOT NULL,
  AppraisalType VARCHAR(10) NOT NULL,
  HeaderSequence INT NOT NULL,
  KPISequence INT NOT NULL,
  StartDate VARCHAR(8),
  EndDate VARCHAR(8),
  KPIID VARCHAR(20),
  KPIDescription VARCHAR(200),
  Polarity VARCHAR(1),
  Unit VARCHAR(20),
  Target DECIMAL(18,4),
  Achievement DECIMAL(18,4),
  Weight DECIMAL(9,2),
  Score DECIMAL(9,2),
  WeightedScore DECIMAL(9,2),
  Notes VARCHAR(500),
  CreateBy VARCHAR(50),
  CreateDate VARCHAR(14),
  ChangeBy VARCHAR(50),
  ChangeDate VARCHAR(14),
  PRIMARY KEY (EmployeeID, AppraisalType, HeaderSequence, KPISequence)
);

-- Sub-KPI rows of a KPI row.
CREATE TABLE PHRPA0049A (
  EmployeeID VARCHAR(20) NOT NULL,
  AppraisalType VARCHAR(10) NOT NULL,
  HeaderSequence INT NOT NULL,
  KPISequence INT NOT NULL,
  SubKPISequence INT NOT NULL,
  StartDate VARCHAR(8),
  EndDate VARCHAR(8),
  KPIID VARCHAR(20),
  SubKPIID VARCHAR(20),
  SubKPIDescription VARCHAR(200),
  Target DECIMAL(18,4),
  Achievement DECIMAL(18,4),
  Weight DECIMAL(9,2),
  Notes VARCHAR(500),
  CreateBy VARCHAR(50),
  CreateDate VARCHAR(14),
  ChangeBy VARCHAR(50),
  ChangeDate VARCHAR(14),
  PRIMARY KEY (EmployeeID, AppraisalType, HeaderSequence, KPISequence, SubKPISequence)
);

-- Qualification (competency) rows: the proficiency reached against the level required.
CREATE TABLE PHRPA0051 (
  EmployeeID VARCHAR(20) NOT NULL,
  AppraisalType VARCHAR(10) NOT NULL,
  HeaderSequence INT NOT NULL,
  QualSequence INT NOT NULL,
  StartDate VARCHAR(8),
  EndDate VARCHAR(8),
  Qualification VARCHAR(20),
  QualificationDescription VARCHAR(200),
  RequiredLevel DECIMAL(9,2),
  Proficiency DECIMAL(9,2),
  Weight DECIMAL(9,2),
  Score DECIMAL(9,2),
  WeightedScore DECIMAL(9,2),
  Notes VARCHAR(500),
  CreateBy VARCHAR(50),
  CreateDate VARCHAR(14),
  ChangeBy VARCHAR(50),
  ChangeDate VARCHAR(14),
  PRIMARY KEY (EmployeeID, AppraisalType, HeaderSequence, QualSequence)
);

-- KPIs attached to a job (ObjectClass J) or position (P).
CREATE TABLE PHROMKPI (
  ObjectClass VARCHAR(5) NOT NULL,
  ObjectID VARCHAR(20) NOT NULL,
  KPIID VARCHAR(20) NOT NULL,
  StartDate VARCHAR(8) NOT NULL,
  EndDate VARCHAR(8) NOT NULL,
  KPIDescription VARCHAR(200),
  Polarity VARCHAR(1),
  Unit VARCHAR(20),
  Target DECIMAL(18,4),
  Weight DECIMAL(9,2),
  PRIMARY KEY (ObjectClass, ObjectID, KPIID, StartDate)
);

-- Qualifications a job (J) or position (P) requires, with the level and its weight.
CREATE TABLE PHROMQUAL (
  ObjectClass VARCHAR(5) NOT NULL,
  ObjectID VARCHAR(20) NOT NULL,
  Qualification VARCHAR(20) NOT NULL,
  StartDate VARCHAR(8) NOT NULL,
  EndDate VARCHAR(8) NOT NULL,
  QualificationDescription VARCHAR(200),
  RequiredLevel DECIMAL(9,2),
  Weight DECIMAL(9,2),
  PRIMARY KEY (ObjectClass, ObjectID, Qualification, StartDate)
);

-- Grade bands of an appraisal type: a final score from ScoreFrom up to the next band's ScoreFrom.
CREATE TABLE PHRPMSGRADE (
  AppraisalType VARCHAR(10) NOT NULL,
  Grade VARCHAR(10) NOT NULL,
  StartDate VARCHAR(8) NOT NULL,
  EndDate VARCHAR(8) NOT NULL,
  ScoreFrom DECIMAL(9,2) NOT NULL,
  GradeDescription VARCHAR(100),
  PRIMARY KEY (AppraisalType, Grade, StartDate)
);
