-- Workflow: business processes, their flows of tasks (each with its PIC, person in charge) and the
-- actions allowed at each task, requests moving through a flow, delegation of approvals, stored
-- queries, and the e-learning courses, materials and exam questions of training events.
-- Dates are yyyyMMdd text (open end 99991231), stamps yyyyMMddHHmmss text.

-- A business process: the flow its requests follow, the table a finished request's Data rows are
-- saved to, and the stored query (PWFQUERYPARAM) that adds to its form data (@EmployeeID, @KeyDate).
CREATE TABLE PWFBIZPROCESS (
  BizProcID VARCHAR(20) NOT NULL PRIMARY KEY,
  BizProcName VARCHAR(200),
  BizFlowID VARCHAR(20) NOT NULL,
  TargetTable VARCHAR(50),
  BizDataParamId VARCHAR(20)
);

-- The tasks of a flow in Seq order; the lowest Seq is the requester's own (submit) task.
-- PICType: E employee (PIC = EmployeeID), G group (PIC = GroupID of PWFGROUP), R the requester.
CREATE TABLE PWFBIZFLOW (
  BizFlowID VARCHAR(20) NOT NULL,
  Seq INT NOT NULL,
  StartDate VARCHAR(8) NOT NULL,
  EndDate VARCHAR(8) NOT NULL,
  TaskID VARCHAR(20),
  TaskName VARCHAR(100),
  PICType VARCHAR(1) NOT NULL,
  PIC VARCHAR(20),
  PRIMARY KEY (BizFlowID, Seq, StartDate)
);

-- Actions allowed at a task. Direction: 1 moves the request on (the last task finishes it),
-- -1 sends it back to the task before, 0 only saves it.
CREATE TABLE PWFACTION (
  BizFlowID VARCHAR(20) NOT NULL,
  Seq INT NOT NULL,
  ActionID VARCHAR(20) NOT NULL,
  ActionName VARCHAR(100),
  Direction INT NOT NULL DEFAULT 1,
  SortNo INT NOT NULL DEFAULT 0,
  PRIMARY KEY (BizFlowID, Seq, ActionID)
);

-- Members of PIC groups.
CREATE TABLE PWFGROUP (
  GroupID VARCHAR(20) NOT NULL,
  EmployeeID VARCHAR(20) NOT NULL,
  StartDate VARCHAR(8) NOT NULL,
  EndDate VARCHAR(8) NOT NULL,
  PRIMARY KEY (GroupID, EmployeeID, StartDate)
);

-- Requests. Status: D draft, P in process, R returned to the requester, F finished.
CREATE TABLE PWFREQUEST (
  RegID VARCHAR(20) NOT NULL PRIMARY KEY,
  BizProcID VARCHAR(20) NOT NULL,
  BizFlowID VARCHAR(20) NOT NULL,
  RequestName VARCHAR(200),
  EmployeeID VARCHAR(20),
  OnBehalf VARCHAR(20),
  RequestDate VARCHAR(8),
  CurrentSeq INT NOT NULL,
  Status VARCHAR(1) NOT NULL,
  Header TEXT,
  Data TEXT,
  Footer TEXT,
  GuidFiles VARCHAR(1000),
  CreateBy VARCHAR(50),
  CreateDate VARCHAR(14),
  ChangeBy VARCHAR(50),
  ChangeDate VARCHAR(14)
);

-- The tasks of a request, copied from its flow. Status: W waiting (the current task), D done,
-- blank not reached. ActionID/ActionBy/ActionDate/Notes: the last action taken at the task.
CREATE TABLE PWFREQUESTTASK (
  RegID VARCHAR(20) NOT NULL,
  Seq INT NOT NULL,
  TaskID VARCHAR(20),
  TaskName VARCHAR(100),
  PICType VARCHAR(1) NOT NULL,
  PIC VARCHAR(20),
  Status VARCHAR(1) NOT NULL DEFAULT '',
  ActionID VARCHAR(20),
  ActionBy VARCHAR(20),
  ActionDate VARCHAR(14),
  Notes VARCHAR(500),
  PRIMARY KEY (RegID, Seq),
  KEY (PICType, PIC, Status)
);

-- Delegation: the tasks of approver EmployeeID (those of BizProcID; blank: all processes) may be
-- acted on by ShareTo from StartDate to EndDate.
CREATE TABLE PWFSHARING (
  SharingID VARCHAR(20) NOT NULL PRIMARY KEY,
  EmployeeID VARCHAR(20) NOT NULL,
  ShareTo VARCHAR(20) NOT NULL,
  BizProcID VARCHAR(20) NOT NULL DEFAULT '',
  StartDate VARCHAR(8) NOT NULL,
  EndDate VARCHAR(8) NOT NULL,
  Notes VARCHAR(500),
  CreateBy VARCHAR(50),
  CreateDate VARCHAR(14),
  ChangeBy VARCHAR(50),
  ChangeDate VARCHAR(14),
  KEY (ShareTo)
);

-- Stored queries; values come in as parameters (@Name in QueryText).
CREATE TABLE PWFQUERYPARAM (
  ParamId VARCHAR(20) NOT NULL PRIMARY KEY,
  Description VARCHAR(200),
  QueryText TEXT NOT NULL
);

-- E-learning: the courses of a training event (ObjectID: the training object it belongs to).
CREATE TABLE PWFELCOURSE (
  ObjectID VARCHAR(20) NOT NULL,
  TrainingEvent VARCHAR(20) NOT NULL,
  Course VARCHAR(20) NOT NULL,
  CourseName VARCHAR(200),
  TrainingType VARCHAR(10),
  Duration INT,
  PassScore DECIMAL(5,2),
  PRIMARY KEY (ObjectID, TrainingEvent, Course)
);

-- The materials of a course per training type, in Seq order.
CREATE TABLE PWFELMATERIAL (
  Course VARCHAR(20) NOT NULL,
  TrainingType VARCHAR(10) NOT NULL,
  Seq INT NOT NULL,
  Title VARCHAR(200),
  MaterialType VARCHAR(20),
  Content TEXT,
  PRIMARY KEY (Course, TrainingType, Seq)
);

-- Exam questions of a course, numbered from 1; Answer is the correct option.
CREATE TABLE PWFELQUESTION (
  Course VARCHAR(20) NOT NULL,
  Number INT NOT NULL,
  Question TEXT NOT NULL,
  OptionA VARCHAR(500),
  OptionB VARCHAR(500),
  OptionC VARCHAR(500),
  OptionD VARCHAR(500),
  Answer VARCHAR(1),
  PRIMARY KEY (Course, Number)
);

-- Running numbers of requests and sharing approvals.
INSERT INTO PCMBSENTERPRISENUMBERDOC (TableName, FieldName, CurrentID) VALUES
  ('PWFREQUEST', 'RegID', '0000000000'),
  ('PWFSHARING', 'SharingID', '0000000000');
