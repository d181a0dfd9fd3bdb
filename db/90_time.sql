-- Time management (wsTM) and statistics (wsStatistic): work schedules, public holidays, personal
-- work schedules, attendance, absence quotas, time data that goes to payroll (PHRPA0015) and the
-- statistic results.

-- Planned working time: the work schedule rule of an employee. WorkScheduleType groups employees
-- for the TM-to-payroll filters (e.g. office, shift).
CREATE TABLE PHRPA0007 (
  EmployeeID VARCHAR(20) NOT NULL,
  StartDate VARCHAR(8) NOT NULL,
  EndDate VARCHAR(8) NOT NULL,
  WorkScheduleRule VARCHAR(10) NOT NULL,
  WorkScheduleType VARCHAR(10),
  CreateBy VARCHAR(50), CreateDate VARCHAR(14), ChangeBy VARCHAR(50), ChangeDate VARCHAR(14),
  PRIMARY KEY (EmployeeID, StartDate)
);

-- Work schedule rules: the public holiday calendar and CycleStart, the date that is day 1 of the
-- rule's cycle of days (PTMWSRULEDAY).
CREATE TABLE PTMWSRULE (
  WorkScheduleRule VARCHAR(10) NOT NULL,
  StartDate VARCHAR(8) NOT NULL,
  EndDate VARCHAR(8) NOT NULL,
  Description VARCHAR(200),
  HolidayCalendar VARCHAR(10),
  CycleStart VARCHAR(8) NOT NULL,
  PRIMARY KEY (WorkScheduleRule, StartDate)
);

-- The cycle of a rule: DayNo 1..n (n days, e.g. 7 for a week that starts on CycleStart's weekday);
-- DayType W work day, O day off.
CREATE TABLE PTMWSRULEDAY (
  WorkScheduleRule VARCHAR(10) NOT NULL,
  DayNo INT NOT NULL,
  DayType VARCHAR(1) NOT NULL,
  TimeIn VARCHAR(4),
  TimeOut VARCHAR(4),
  Hours DECIMAL(5,2),
  PRIMARY KEY (WorkScheduleRule, DayNo)
);

-- Public holidays of a holiday calendar.
CREATE TABLE PTMHOLIDAY (
  HolidayCalendar VARCHAR(10) NOT NULL,
  HolidayDate VARCHAR(8) NOT NULL,
  Description VARCHAR(200),
  PRIMARY KEY (HolidayCalendar, HolidayDate)
);

-- Personal work schedule: one row per employee and day; DayType W work, O off, H public holiday.
CREATE TABLE PTMPERSONALWS (
  EmployeeID VARCHAR(20) NOT NULL,
  WorkDate VARCHAR(8) NOT NULL,
  WorkScheduleRule VARCHAR(10),
  DayType VARCHAR(1) NOT NULL,
  TimeIn VARCHAR(4),
  TimeOut VARCHAR(4),
  Hours DECIMAL(5,2),
  CreateBy VARCHAR(50), CreateDate VARCHAR(14), ChangeBy VARCHAR(50), ChangeDate VARCHAR(14),
  PRIMARY KEY (EmployeeID, WorkDate)
);

-- Attendance: one row per employee and day; ClockIn / ClockOut are stamps, the types as given.
CREATE TABLE PTMATTENDANCE (
  EmployeeID VARCHAR(20) NOT NULL,
  AttDate VARCHAR(8) NOT NULL,
  ClockIn VARCHAR(14),
  ClockInType VARCHAR(10),
  ClockOut VARCHAR(14),
  ClockOutType VARCHAR(10),
  CreateBy VARCHAR(50), CreateDate VARCHAR(14), ChangeBy VARCHAR(50), ChangeDate VARCHAR(14),
  PRIMARY KEY (EmployeeID, AttDate)
);

-- Absence quotas (days) valid from StartDate to EndDate, to be deducted from StartDeduction to
-- EndDeduction.
CREATE TABLE PHRPA2006 (
  EmployeeID VARCHAR(20) NOT NULL,
  QuotaType VARCHAR(10) NOT NULL,
  StartDate VARCHAR(8) NOT NULL,
  EndDate VARCHAR(8) NOT NULL,
  StartDeduction VARCHAR(8),
  EndDeduction VARCHAR(8),
  Quota DECIMAL(9,2),
  Deducted DECIMAL(9,2) NOT NULL DEFAULT 0,
  CreateBy VARCHAR(50), CreateDate VARCHAR(14), ChangeBy VARCHAR(50), ChangeDate VARCHAR(14),
  PRIMARY KEY (EmployeeID, QuotaType, StartDate)
);

-- Time data that goes to payroll: absences (Number = days), overtime (hours) and allowances
-- (units). TransactionID: the transfer that wrote it into PHRPA0015; Transferred 1: marked as
-- transferred (on TransferDate).
CREATE TABLE PHRPA2001 (
  EmployeeID VARCHAR(20) NOT NULL,
  AbsenceType VARCHAR(10) NOT NULL,
  StartDate VARCHAR(8) NOT NULL,
  EndDate VARCHAR(8) NOT NULL,
  Number DECIMAL(9,2),
  TransactionID BIGINT,
  Transferred VARCHAR(1),
  TransferDate VARCHAR(8),
  CreateBy VARCHAR(50), CreateDate VARCHAR(14), ChangeBy VARCHAR(50), ChangeDate VARCHAR(14),
  PRIMARY KEY (EmployeeID, AbsenceType, StartDate)
);

CREATE TABLE PHRPA2005 (
  EmployeeID VARCHAR(20) NOT NULL,
  OvertimeType VARCHAR(10) NOT NULL,
  StartDate VARCHAR(8) NOT NULL,
  EndDate VARCHAR(8) NOT NULL,
  Number DECIMAL(9,2),
  TransactionID BIGINT,
  Transferred VARCHAR(1),
  TransferDate VARCHAR(8),
  CreateBy VARCHAR(50), CreateDate VARCHAR(14), ChangeBy VARCHAR(50), ChangeDate VARCHAR(14),
  PRIMARY KEY (EmployeeID, OvertimeType, StartDate)
);

CREATE TABLE PHRPA2010 (
  EmployeeID VARCHAR(20) NOT NULL,
  AllowanceType VARCHAR(10) NOT NULL,
  StartDate VARCHAR(8) NOT NULL,
  EndDate VARCHAR(8) NOT NULL,
  Number DECIMAL(9,2),
  TransactionID BIGINT,
  Transferred VARCHAR(1),
  TransferDate VARCHAR(8),
  CreateBy VARCHAR(50), CreateDate VARCHAR(14), ChangeBy VARCHAR(50), ChangeDate VARCHAR(14),
  PRIMARY KEY (EmployeeID, AllowanceType, StartDate)
);

-- The wage type (and the amount per unit) a time type of a time data table goes to payroll as.
CREATE TABLE PTMTOPYWAGETYPE (
  SourceTable VARCHAR(20) NOT NULL,
  TimeType VARCHAR(10) NOT NULL,
  WageType VARCHAR(10) NOT NULL,
  Rate DECIMAL(18,2) NOT NULL DEFAULT 0,
  PRIMARY KEY (SourceTable, TimeType)
);

-- Statistic results per run type, organisation unit and month (Value = Numerator / Denominator,
-- in percent for rates).
CREATE TABLE PHRSTATISTIC (
  RunType VARCHAR(10) NOT NULL,
  ObjectID VARCHAR(20) NOT NULL,
  PeriodYear VARCHAR(4) NOT NULL,
  PeriodMonth VARCHAR(2) NOT NULL,
  Value DECIMAL(18,4),
  Numerator DECIMAL(18,4),
  Denominator DECIMAL(18,4),
  CreateBy VARCHAR(50), CreateDate VARCHAR(14),
  PRIMARY KEY (RunType, ObjectID, PeriodYear, PeriodMonth)
);

-- Transfer numbers of the time data written into PHRPA0015.
INSERT INTO PCMBSENTERPRISENUMBERDOC (TableName, FieldName, CurrentID) VALUES ('PTMTOPY', 'TransactionID', '0000000000');

INSERT INTO SMESSAGECATALOG (MessageId, LangId, Message) VALUES
  ('TM0001', 'EN', 'No employee in the range has a work schedule rule in the period: {0}.'),
  ('TM0002', 'EN', 'You have already clocked in today at {0}.'),
  ('TM0003', 'EN', 'You have not clocked in today.'),
  ('TM0004', 'EN', 'No wage type is assigned to the time types {0}.'),
  ('TM0005', 'EN', 'There is no time data to transfer in the period {0}.'),
  ('TM0006', 'EN', 'Unknown statistic run type {0} (HC, TO, AR).'),
  ('TM0007', 'EN', 'The user {0} is not linked to an employee.');
