-- Dashboard, menus and widgets (web services Dashboard, Development). The menus themselves are
-- SMENU and the roles of users SUSERROLE (20_compensation.sql).

-- Menu texts per language.
CREATE TABLE SMENUTEXT (
  MenuId VARCHAR(50) NOT NULL,
  LangId VARCHAR(5) NOT NULL,
  MenuText VARCHAR(200) NOT NULL,
  PRIMARY KEY (MenuId, LangId)
);

-- The menus a user (SUSER.UserName) or a role (SUSERROLE.RoleID) may open.
CREATE TABLE SMENUROLE (
  UserRole VARCHAR(50) NOT NULL,
  MenuId VARCHAR(50) NOT NULL,
  PRIMARY KEY (UserRole, MenuId)
);

-- Widgets of the desktop (Device D; Home 1 = on the home page) and of the mobile app (Device M).
CREATE TABLE SWIDGET (
  WidgetId VARCHAR(50) NOT NULL PRIMARY KEY,
  Title VARCHAR(200) NOT NULL DEFAULT '',
  Url VARCHAR(500) NOT NULL DEFAULT '',
  Device CHAR(1) NOT NULL DEFAULT 'D',
  Home CHAR(1) NOT NULL DEFAULT '0',
  Sequence INT NOT NULL DEFAULT 0
);

-- The widgets a user or a role may see.
CREATE TABLE SWIDGETROLE (
  UserRole VARCHAR(50) NOT NULL,
  WidgetId VARCHAR(50) NOT NULL,
  PRIMARY KEY (UserRole, WidgetId)
);

-- Saved variants (layouts, selections) of a page.
CREATE TABLE SVARIANT (
  PageName VARCHAR(100) NOT NULL,
  VariantName VARCHAR(100) NOT NULL,
  Version VARCHAR(20) NOT NULL,
  VariantGroup VARCHAR(50) NOT NULL DEFAULT '',
  Data LONGTEXT,
  PRIMARY KEY (PageName, VariantName, Version)
);

-- Named dashboard queries. '{n}' in the text becomes the n-th query parameter as a string, "{n}"
-- as a name; the texts that take further conditions end in a WHERE clause.
CREATE TABLE SDASHBOARDQUERY (
  QueryName VARCHAR(50) NOT NULL PRIMARY KEY,
  QueryText TEXT NOT NULL
);
INSERT INTO SDASHBOARDQUERY (QueryName, QueryText) VALUES
('Query_ListOfDataset', 'SELECT TABLE_NAME AS DatasetName, TABLE_TYPE AS DatasetType FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_SCHEMA = DATABASE() AND TABLE_NAME LIKE CONCAT(''{0}'', ''%'') ORDER BY TABLE_NAME'),
('Query_ListOfColumnsAttributes', 'SELECT COLUMN_NAME AS ColumnName, DATA_TYPE AS DataType, CHARACTER_MAXIMUM_LENGTH AS MaxLength, NUMERIC_PRECISION AS NumericPrecision, NUMERIC_SCALE AS NumericScale, IS_NULLABLE AS Nullable, ORDINAL_POSITION AS Position FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_SCHEMA = DATABASE() AND TABLE_NAME = ''{0}'''),
('Query_ListOfColumnsStatistic', 'SELECT COUNT(*) AS Records, COUNT("{1}") AS ValueCount, COUNT(DISTINCT "{1}") AS DistinctCount, MIN("{1}") AS Minimum, MAX("{1}") AS Maximum FROM "{0}" WHERE 1 = 1');
