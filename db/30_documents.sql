-- Documents of the Logistic, Cyrorio and Finance services: trans type configuration, numbering,
-- process runs, reference mapping, mass posting logs, accounting period control, the document
-- header and item tables the code names, and material stock.

-- A trans type's header table (PCMBSTRANSHEADER), its item tables per doc type (PCMBSTRANSLIST)
-- and its last document number (PCMBSTRANSTYPE, kept equal to PCMBSENTERPRISENUMBERDOC).
CREATE TABLE PCMBSTRANSHEADER (
  TransType VARCHAR(10) NOT NULL PRIMARY KEY,
  TableName VARCHAR(50) NOT NULL
);

CREATE TABLE PCMBSTRANSLIST (
  TransType VARCHAR(10) NOT NULL,
  DocType VARCHAR(10) NOT NULL,
  TableName VARCHAR(50) NOT NULL,
  Sequence INT NOT NULL DEFAULT 1,
  PRIMARY KEY (TransType, DocType, TableName)
);

CREATE TABLE PCMBSTRANSTYPE (
  TransType VARCHAR(10) NOT NULL PRIMARY KEY,
  Description VARCHAR(100),
  CurrentID VARCHAR(20),
  ChangeBy VARCHAR(50),
  ChangeDate VARCHAR(14)
);

-- Field mapping from a reference document (TableItemRef.ItemFieldRef) to a new one
-- (TableItem.ItemField); header tables map the same way.
CREATE TABLE PCMBSDOCREFITEM (
  TransType VARCHAR(10) NOT NULL,
  DocType VARCHAR(10) NOT NULL,
  TransTypeRef VARCHAR(10) NOT NULL,
  DocTypeRef VARCHAR(10) NOT NULL,
  TableItem VARCHAR(50) NOT NULL,
  TableItemRef VARCHAR(50) NOT NULL,
  ItemField VARCHAR(50) NOT NULL,
  ItemFieldRef VARCHAR(50) NOT NULL,
  PRIMARY KEY (TransType, DocType, TransTypeRef, DocTypeRef, TableItem, TableItemRef, ItemField)
);

-- Fields of a table for generated documents: DataType '0' text, other numeric.
CREATE TABLE SDATATABLEFIELD (
  TableName VARCHAR(50) NOT NULL,
  FieldName VARCHAR(50) NOT NULL,
  DataType VARCHAR(2) NOT NULL DEFAULT '0',
  PRIMARY KEY (TableName, FieldName)
);

-- Steps of a process run; the ProcessID counter is PCMBSENTERPRISENUMBERDOC
-- ('PCMBSPROCRUNDETAIL', 'ProcessID').
CREATE TABLE PCMBSPROCRUNDETAIL (
  ProcessID VARCHAR(8) NOT NULL,
  Sequence INT NOT NULL,
  TrasanctionType VARCHAR(10),
  DocumentType VARCHAR(10),
  DocumentID VARCHAR(20),
  ProcessStatus VARCHAR(2),
  CreateBY VARCHAR(50),
  CreateDate VARCHAR(14),
  ChangeBy VARCHAR(50),
  ChangeDate VARCHAR(14),
  PRIMARY KEY (ProcessID, Sequence)
);

-- Hooks run before (PRE_CYRORIO_VALID) and after (POST_CYRORIO_VALID) a document save.
CREATE TABLE PCMEPSYSACTMETH (
  ID INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  RegionExec VARCHAR(30) NOT NULL,
  DllName VARCHAR(200),
  Namespace VARCHAR(200),
  ClassName VARCHAR(100),
  MethodName VARCHAR(100),
  MethodDesc VARCHAR(200)
);

-- External and internal document IDs per doc type and date, issued by CKJLLOGEXTID / CKJLLOGINTID.
CREATE TABLE PCMBSDOCIDNUMBER (
  IDType VARCHAR(3) NOT NULL,
  DocType VARCHAR(10) NOT NULL,
  DocDate VARCHAR(8) NOT NULL,
  LastNo INT NOT NULL,
  PRIMARY KEY (IDType, DocType, DocDate)
);

DELIMITER //
CREATE PROCEDURE CKJLNEXTDOCID(IN pType VARCHAR(3), IN pDocType VARCHAR(10), IN pDocDate VARCHAR(8), OUT pNo INT)
BEGIN
  INSERT INTO PCMBSDOCIDNUMBER (IDType, DocType, DocDate, LastNo) VALUES (pType, pDocType, pDocDate, 1)
    ON DUPLICATE KEY UPDATE LastNo = LastNo + 1;
  SELECT LastNo INTO pNo FROM PCMBSDOCIDNUMBER WHERE IDType = pType AND DocType = pDocType AND DocDate = pDocDate;
END //

-- Next external ID of a doc type on a date: SO/20240105/0001, SO/20240105/0002, ...
CREATE PROCEDURE CKJLLOGEXTID(IN pDocType VARCHAR(10), IN pDocDate VARCHAR(8))
BEGIN
  CALL CKJLNEXTDOCID('EXT', pDocType, pDocDate, @no);
  SELECT CONCAT(pDocType, '/', pDocDate, '/', LPAD(@no, 4, '0')) AS ExtID;
END //

-- Next internal ID of a doc type on a date: SO202401050001, ...
CREATE PROCEDURE CKJLLOGINTID(IN pDocType VARCHAR(10), IN pDocDate VARCHAR(8))
BEGIN
  CALL CKJLNEXTDOCID('INT', pDocType, pDocDate, @no);
  SELECT CONCAT(pDocType, pDocDate, LPAD(@no, 4, '0')) AS IntID;
END //
DELIMITER ;

-- Open accounting period of a company; Status R, C1 or F refuses posting.
CREATE TABLE PTRACCCONTROL (
  CompanyID VARCHAR(20) NOT NULL PRIMARY KEY,
  FiscalYear VARCHAR(4) NOT NULL,
  FiscalPeriod VARCHAR(2) NOT NULL,
  Status VARCHAR(2),
  CreateBy VARCHAR(50),
  CreateDate VARCHAR(14),
  ChangeBy VARCHAR(50),
  ChangeDate VARCHAR(14)
);

-- Mass posting runs (ID = count + 1) and one entry per document: Status 1 saved, 0 save error,
-- 2 refused by the period rules.
CREATE TABLE CFILOMASSPOSTLOGHEADER (
  ID INT NOT NULL PRIMARY KEY,
  TableName VARCHAR(50),
  RunDate VARCHAR(14),
  Status VARCHAR(10),
  UserName VARCHAR(50)
);

CREATE TABLE CFILOMASSPOSTLOGDETAIL (
  ID INT NOT NULL,
  DocNo VARCHAR(20) NOT NULL,
  DocType VARCHAR(10),
  Status VARCHAR(1),
  Notes VARCHAR(500),
  PRIMARY KEY (ID, DocNo)
);

INSERT INTO SMESSAGECATALOG (MessageId, LangId, Message) VALUES
  ('CYRORIO09', 'EN', 'The posting date is outside the open accounting period'),
  ('CYRORIO13', 'EN', 'The accounting period is closed for posting');

-- Document headers: sales, purchase, finance, material movements.
CREATE TABLE PTRSALESHEADER (
  DocNo VARCHAR(20) NOT NULL PRIMARY KEY, DocType VARCHAR(10), DocDate VARCHAR(8), DocStatus VARCHAR(2),
  ProcessStatus VARCHAR(2), ExternalID VARCHAR(30), InternalID VARCHAR(30), ProcessID VARCHAR(8),
  CompanyID VARCHAR(20), PostingDate VARCHAR(8), IntDocRef VARCHAR(20), DocTypeRef VARCHAR(10),
  CustomerID VARCHAR(20), Notes VARCHAR(200),
  CreateBy VARCHAR(50), CreateDate VARCHAR(14), ChangeBy VARCHAR(50), ChangeDate VARCHAR(14)
);

CREATE TABLE PTRPURCHHEADER (
  DocNo VARCHAR(20) NOT NULL PRIMARY KEY, DocType VARCHAR(10), DocDate VARCHAR(8), DocStatus VARCHAR(2),
  ProcessStatus VARCHAR(2), ExternalID VARCHAR(30), InternalID VARCHAR(30), ProcessID VARCHAR(8),
  CompanyID VARCHAR(20), PostingDate VARCHAR(8), IntDocRef VARCHAR(20), DocTypeRef VARCHAR(10),
  VendorID VARCHAR(20), Notes VARCHAR(200),
  CreateBy VARCHAR(50), CreateDate VARCHAR(14), ChangeBy VARCHAR(50), ChangeDate VARCHAR(14)
);

CREATE TABLE PTRFINANCEHEAD (
  DocNo VARCHAR(20) NOT NULL PRIMARY KEY, DocType VARCHAR(10), DocDate VARCHAR(8), DocStatus VARCHAR(2),
  ProcessStatus VARCHAR(2), ExternalID VARCHAR(30), InternalID VARCHAR(30), ProcessID VARCHAR(8),
  CompanyID VARCHAR(20), PostingDate VARCHAR(8), IntDocRef VARCHAR(20), DocTypeRef VARCHAR(10),
  DocTypeTo VARCHAR(10), FiscalYear VARCHAR(4), StartDate VARCHAR(8), EndDate VARCHAR(8),
  Regular VARCHAR(1), RegularDate VARCHAR(2), Notes VARCHAR(200),
  CreateBy VARCHAR(50), CreateDate VARCHAR(14), ChangeBy VARCHAR(50), ChangeDate VARCHAR(14)
);

CREATE TABLE PTRMATMOVHEAD (
  DocNo VARCHAR(20) NOT NULL PRIMARY KEY, DocType VARCHAR(10), DocDate VARCHAR(8), DocStatus VARCHAR(2),
  ProcessStatus VARCHAR(2), ExternalID VARCHAR(30), InternalID VARCHAR(30), ProcessID VARCHAR(8),
  CompanyID VARCHAR(20), PostingDate VARCHAR(8), IntDocRef VARCHAR(20), DocTypeRef VARCHAR(10),
  LogisticAreaID VARCHAR(20), Warehouse VARCHAR(20), Storage VARCHAR(20), Bin VARCHAR(20),
  SendWarehouse VARCHAR(20), ReceiverWarehouse VARCHAR(20), Notes VARCHAR(200),
  CreateBy VARCHAR(50), CreateDate VARCHAR(14), ChangeBy VARCHAR(50), ChangeDate VARCHAR(14)
);

-- Document items (DocItemID = highest of the document + 1).
CREATE TABLE PTRSALESITEMS (
  DocNo VARCHAR(20) NOT NULL, DocItemID INT NOT NULL, Material VARCHAR(20), ItemType VARCHAR(10),
  MaterialType VARCHAR(10), UnitTransaction VARCHAR(10), Quantity DECIMAL(18,3), NetAmount DECIMAL(18,2),
  Amount DECIMAL(18,2), TaxType VARCHAR(2), Status VARCHAR(2), ItemStatus VARCHAR(2),
  RefDocID VARCHAR(20), DocItemRef VARCHAR(10),
  CreateBy VARCHAR(50), CreateDate VARCHAR(14), ChangeBy VARCHAR(50), ChangeDate VARCHAR(14),
  PRIMARY KEY (DocNo, DocItemID)
);

CREATE TABLE PTRALLOCATION (
  DocNo VARCHAR(20) NOT NULL, DocItemID INT NOT NULL, CompanyID VARCHAR(20), MaterialID VARCHAR(20),
  LogisticAreaID VARCHAR(20), WareHouse VARCHAR(20), Storage VARCHAR(20), Bin VARCHAR(20),
  StockAllocation DECIMAL(18,3), MAP DECIMAL(18,2), ItemStatus VARCHAR(2), IsAllocated VARCHAR(1),
  IsProductionPurchase VARCHAR(4), PRODID VARCHAR(20),
  CreateBy VARCHAR(50), CreateDate VARCHAR(14), ChangeBy VARCHAR(50), ChangeDate VARCHAR(14),
  PRIMARY KEY (DocNo, DocItemID)
);

CREATE TABLE PTRPURCHITEM (
  DocNo VARCHAR(20) NOT NULL, DocItemID INT NOT NULL, MaterialID VARCHAR(20), Quantity DECIMAL(18,3),
  NetAmount DECIMAL(18,2), Amount DECIMAL(18,2), TaxType VARCHAR(2), Status VARCHAR(2), ItemStatus VARCHAR(2),
  CreateBy VARCHAR(50), CreateDate VARCHAR(14), ChangeBy VARCHAR(50), ChangeDate VARCHAR(14),
  PRIMARY KEY (DocNo, DocItemID)
);

-- Per PO line what is ordered and received; ItemStatus 1 = still open.
CREATE TABLE PTRPURCHREALIZATION (
  DocNo VARCHAR(20) NOT NULL, DocItemID INT NOT NULL, MaterialID VARCHAR(20), Quantity DECIMAL(18,3),
  QtyReceive DECIMAL(18,3), ItemStatus VARCHAR(2),
  CreateBy VARCHAR(50), CreateDate VARCHAR(14), ChangeBy VARCHAR(50), ChangeDate VARCHAR(14),
  PRIMARY KEY (DocNo, DocItemID)
);

CREATE TABLE PTRPRODUCTIONITEM (
  DocNo VARCHAR(20) NOT NULL, DocItemID INT NOT NULL, MaterialID VARCHAR(20), Quantity INT,
  ProductionQuantity INT, FlowType VARCHAR(4), Status VARCHAR(2), CompanyID VARCHAR(20),
  LogisticAreaID VARCHAR(20), Warehouse VARCHAR(20), Storage VARCHAR(20), Bin VARCHAR(20),
  CreateBy VARCHAR(50), CreateDate VARCHAR(14), ChangeBy VARCHAR(50), ChangeDate VARCHAR(14),
  PRIMARY KEY (DocNo, DocItemID)
);

CREATE TABLE PTRFINANCEITEM (
  DocNo VARCHAR(20) NOT NULL, DocItemID INT NOT NULL, GLAccountID VARCHAR(20), AccountGroup VARCHAR(10),
  AmountDebet DECIMAL(18,2), AmountCredit DECIMAL(18,2), AmountDebetCompCurr DECIMAL(18,2),
  AmountCreditCompCurr DECIMAL(18,2), ItemStatus VARCHAR(2), RefType VARCHAR(2), RefDocID VARCHAR(20),
  DocItemRef VARCHAR(10), RefDocTr VARCHAR(10), RefDocTy VARCHAR(10), Notes VARCHAR(200),
  CreateBy VARCHAR(50), CreateDate VARCHAR(14), ChangeBy VARCHAR(50), ChangeDate VARCHAR(14),
  PRIMARY KEY (DocNo, DocItemID)
);

CREATE TABLE PTRMATMOVITEM (
  DocNo VARCHAR(20) NOT NULL, DocItemID INT NOT NULL, MaterialID VARCHAR(20), Quantity DECIMAL(18,3),
  FlowType VARCHAR(4), ItemStatus VARCHAR(2), CompanyID VARCHAR(20), LogisticAreaID VARCHAR(20),
  Warehouse VARCHAR(20), Storage VARCHAR(20), Bin VARCHAR(20),
  CreateBy VARCHAR(50), CreateDate VARCHAR(14), ChangeBy VARCHAR(50), ChangeDate VARCHAR(14),
  PRIMARY KEY (DocNo, DocItemID)
);

-- Service request lines (GINT from SORD: Quantity - QtyReceive still to receive).
CREATE TABLE CMDSRV0004 (
  DocNo VARCHAR(20) NOT NULL, DocItemID INT NOT NULL, Warehouse VARCHAR(20), MaterialRequired VARCHAR(20),
  QtyPurchase VARCHAR(20), Quantity INT, QtyReceive INT,
  PRIMARY KEY (DocNo, DocItemID)
);

-- Default accounts of finance documents built from sales/purchase invoices (Flag TAX and other).
CREATE TABLE PCMFILODEFAULTACCREF (
  Flag VARCHAR(10) NOT NULL, AccountID VARCHAR(20) NOT NULL, AccountClass VARCHAR(10),
  DebitKredit VARCHAR(1),
  PRIMARY KEY (Flag, AccountID)
);

-- Material master (moving average price) and stock per location: StockStatus 0001 free,
-- 0004 reserved for a sales (SORDID) or production (PRODID) order.
CREATE TABLE PMDMAT0001 (
  MaterialID VARCHAR(20) NOT NULL PRIMARY KEY,
  MaterialDescription VARCHAR(200),
  MAP DECIMAL(18,2)
);

CREATE TABLE PMDMAT0004 (
  MaterialID VARCHAR(20) NOT NULL, SeqID INT NOT NULL, CompanyID VARCHAR(20), LogisticAreaID VARCHAR(20),
  Warehouse VARCHAR(20), Storage VARCHAR(20), Bin VARCHAR(20), StockStatus VARCHAR(4), StockType VARCHAR(4),
  GLValuationID VARCHAR(20), Qty DECIMAL(18,3), TotalValuation DECIMAL(18,2), Currency VARCHAR(5),
  Sequence INT, SerialNumber VARCHAR(20), TransTypeRef VARCHAR(10), DocTypeRef VARCHAR(10),
  DocIDRef VARCHAR(20), SORDID VARCHAR(20), PRODID VARCHAR(20), INTRID VARCHAR(20), POID VARCHAR(20),
  CreateBy VARCHAR(50), CreateDate VARCHAR(14), ChangeBy VARCHAR(50), ChangeDate VARCHAR(14),
  PRIMARY KEY (MaterialID, SeqID)
);
