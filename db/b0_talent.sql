-- Talent management. The fit of an employee to a job compares the qualifications the job
-- requires (PHROMQUAL, ObjectClass J) with the proficiency of the employee's latest appraisal
-- row of each qualification (PHRPA0051); appraisal results are PHRPA0029, KPI results
-- PHRPA0048/0049, salaries PHRPA0004, compensation results PHRCMTRFIXEDCAL/PHRCMTRVARIABLECAL.

-- Job attributes for succession and career planning: level, family, function and pay grade.
CREATE TABLE PHROMJOB (
  ObjectID VARCHAR(20) NOT NULL,
  StartDate VARCHAR(8) NOT NULL,
  EndDate VARCHAR(8) NOT NULL,
  JobLevel VARCHAR(10),
  JobFamily VARCHAR(20),
  JobFunction VARCHAR(20),
  PayrollType VARCHAR(10),
  PayrollArea VARCHAR(10),
  PayrollClass VARCHAR(10),
  PayrollGrade VARCHAR(10),
  PRIMARY KEY (ObjectID, StartDate)
);

-- Employee reviews: the reviewer's rating of the employee's potential (a score, e.g. for the
-- nine-box matrix) and recommendation.
CREATE TABLE PHRTLREVIEW (
  EmployeeID VARCHAR(20) NOT NULL,
  ReviewDate VARCHAR(8) NOT NULL,
  Reviewer VARCHAR(50),
  Potential DECIMAL(9,2),
  Recommendation VARCHAR(200),
  Notes VARCHAR(500),
  CreateBy VARCHAR(50),
  CreateDate VARCHAR(14),
  ChangeBy VARCHAR(50),
  ChangeDate VARCHAR(14),
  PRIMARY KEY (EmployeeID, ReviewDate)
);
