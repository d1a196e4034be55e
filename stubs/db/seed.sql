-- Stand-in for the company databases on SAP HANA: loaded into PostgreSQL (database sapb1) and read
-- through the Sap.Data.Hana stand-in (stubs/SapDataHana), whose current schema is the search_path.
-- Holds the company list (schema SBO_COMMON, table SRGC) and two demo companies: SBODEMOVN (full
-- demo data) and SBODEMOUS (same tables, a few rows). Tables and columns are those the back end's
-- HANA queries read (SapReadQueries, MasterDataSql, SapDocumentSql, the stored procedure call),
-- written as those queries write them: quoted upper/mixed-case names; where a query writes an
-- unquoted name (SYS.TABLE_COLUMNS, DUMMY), PostgreSQL's lower-case form.
-- Idempotent: every schema is dropped and made again. Load with: psql -v ON_ERROR_STOP=1 -d sapb1 -f seed.sql

SET client_min_messages = warning;
BEGIN;

DROP SCHEMA IF EXISTS "SBO_COMMON" CASCADE;
DROP SCHEMA IF EXISTS "SBOCOMMON" CASCADE;
DROP SCHEMA IF EXISTS sbo_common CASCADE;
DROP SCHEMA IF EXISTS sys CASCADE;
DROP SCHEMA IF EXISTS "SBODEMOVN" CASCADE;
DROP SCHEMA IF EXISTS "SBODEMOUS" CASCADE;

-- ============================================================================ company list
CREATE SCHEMA "SBO_COMMON";
CREATE TABLE "SBO_COMMON"."SRGC" (
    "dbName"   varchar(100) PRIMARY KEY,
    "cmpName"  varchar(100) NOT NULL,
    "versStr"  varchar(20),
    "dbUser"   varchar(50),
    "loc"      varchar(10),
    "aliasName" varchar(100)
);
INSERT INTO "SBO_COMMON"."SRGC" VALUES
    ('SBODEMOVN', 'Công ty TNHH Demo Việt Nam', '1000230', 'SYSTEM', 'VN', 'Demo VN'),
    ('SBODEMOUS', 'Demo Trading Inc.', '1000230', 'SYSTEM', 'US', 'Demo US');
-- The same list under the other spellings a query may use: unquoted (folded to lower case) and
-- the schema name without the underscore.
CREATE SCHEMA sbo_common;
CREATE VIEW sbo_common.srgc AS
    SELECT "dbName" AS dbname, "cmpName" AS cmpname, "versStr" AS versstr, "dbUser" AS dbuser, "loc" AS loc, "aliasName" AS aliasname
    FROM "SBO_COMMON"."SRGC";
CREATE SCHEMA "SBOCOMMON";
CREATE VIEW "SBOCOMMON"."SRGC" AS SELECT * FROM "SBO_COMMON"."SRGC";

-- ============================================================================ system views
-- SYS.TABLE_COLUMNS as the HANA forms read it (unquoted, so lower case here).
CREATE SCHEMA sys;
CREATE VIEW sys.table_columns AS
    SELECT c.table_schema::varchar AS schema_name,
           c.table_name::varchar AS table_name,
           c.column_name::varchar AS column_name,
           c.ordinal_position::integer AS position,
           (CASE c.data_type
                WHEN 'character varying' THEN 'NVARCHAR'
                WHEN 'character' THEN 'NCHAR'
                WHEN 'integer' THEN 'INTEGER'
                WHEN 'smallint' THEN 'SMALLINT'
                WHEN 'bigint' THEN 'BIGINT'
                WHEN 'numeric' THEN 'DECIMAL'
                WHEN 'double precision' THEN 'DOUBLE'
                WHEN 'timestamp without time zone' THEN 'TIMESTAMP'
                WHEN 'date' THEN 'DATE'
                WHEN 'text' THEN 'NCLOB'
                ELSE upper(c.data_type)
            END)::varchar AS data_type_name,
           COALESCE(c.character_maximum_length, c.numeric_precision, 0)::integer AS length,
           c.numeric_scale::integer AS scale,
           (c.is_nullable = 'YES')::boolean AS is_nullable,
           c.column_default::varchar AS default_value
    FROM information_schema.columns c
    WHERE c.table_schema NOT IN ('pg_catalog', 'information_schema');

-- ============================================================================ demo company
CREATE SCHEMA "SBODEMOVN";
SET search_path = "SBODEMOVN";

-- HANA's one-row table, written unquoted (DUMMY) in approval queries.
CREATE VIEW dummy AS SELECT 'X'::varchar(1) AS dummy;

-- ---------------------------------------------------------------- company, periods, rates, series
CREATE TABLE "OADM" (
    "CompnyName" varchar(100), "CompnyAddr" varchar(254), "Country" varchar(3), "TaxIdNum" varchar(32),
    "MltpBrnchs" varchar(1) DEFAULT 'N', "MainCurncy" varchar(3), "SysCurrncy" varchar(3),
    "SumDec" smallint DEFAULT 0, "PriceDec" smallint DEFAULT 0, "RateDec" smallint DEFAULT 4, "QtyDec" smallint DEFAULT 2,
    "DirectRate" varchar(1) DEFAULT 'Y', "CfwAsnMust" varchar(1) DEFAULT 'N',
    "CfwInDflt" integer, "CfwOutDflt" integer, "UseMltDims" varchar(1) DEFAULT 'N'
);
CREATE TABLE "OFPR" (
    "AbsEntry" integer PRIMARY KEY, "Code" varchar(20), "Name" varchar(20), "Category" varchar(10),
    "F_RefDate" timestamp, "T_RefDate" timestamp, "F_DueDate" timestamp, "T_DueDate" timestamp,
    "F_TaxDate" timestamp, "T_TaxDate" timestamp, "PeriodStat" varchar(1) DEFAULT 'N'
);
CREATE TABLE "ORTT" ("RateDate" timestamp, "Currency" varchar(3), "Rate" numeric(19,6), PRIMARY KEY ("RateDate", "Currency"));
CREATE TABLE "OCRN" ("CurrCode" varchar(3) PRIMARY KEY, "CurrName" varchar(20), "DocCurrCod" varchar(3), "Locked" varchar(1) DEFAULT 'N');
CREATE TABLE "NNM1" (
    "ObjectCode" varchar(20), "Series" integer PRIMARY KEY, "SeriesName" varchar(8), "DocSubType" varchar(2) DEFAULT '--',
    "InitialNum" integer, "NextNumber" integer, "LastNum" integer, "BeginStr" varchar(20), "EndStr" varchar(20),
    "NumSize" integer, "Locked" varchar(1) DEFAULT 'N', "IsManual" varchar(1) DEFAULT 'N', "Indicator" varchar(10) DEFAULT 'Default',
    "GroupCode" varchar(1) DEFAULT '1', "BPLId" integer
);
CREATE TABLE "ONNM" ("ObjectCode" varchar(20), "DocSubType" varchar(2) DEFAULT '--', "AutoKey" integer, "DfltSeries" integer,
    PRIMARY KEY ("ObjectCode", "DocSubType"));
CREATE TABLE "OBPL" ("BPLId" integer PRIMARY KEY, "BPLName" varchar(100), "BPLFrName" varchar(100), "Disabled" varchar(1) DEFAULT 'N',
    "MainBPL" varchar(1) DEFAULT 'N', "DflWhs" varchar(8), "TaxIdNum" varchar(32));
CREATE TABLE "OUSR" ("USERID" integer PRIMARY KEY, "USER_CODE" varchar(25) UNIQUE, "U_NAME" varchar(155), "SUPERUSER" varchar(1) DEFAULT 'N',
    "Locked" varchar(1) DEFAULT 'N', "E_Mail" varchar(100), "Branch" integer, "Department" integer);
CREATE TABLE "OSLP" ("SlpCode" integer PRIMARY KEY, "SlpName" varchar(155), "Memo" varchar(50), "Active" varchar(1) DEFAULT 'Y', "EmpID" integer);
CREATE TABLE "OHEM" ("empID" integer PRIMARY KEY, "firstName" varchar(50), "lastName" varchar(50), "middleName" varchar(50),
    "jobTitle" varchar(20), "Active" varchar(1) DEFAULT 'Y', "userId" integer, "branch" integer, "dept" integer);

-- ---------------------------------------------------------------- accounting master data
CREATE TABLE "OACT" ("AcctCode" varchar(15) PRIMARY KEY, "AcctName" varchar(100), "FormatCode" varchar(210), "ActType" varchar(1) DEFAULT 'N',
    "Postable" varchar(1) DEFAULT 'Y', "LocManTran" varchar(1) DEFAULT 'N', "FrozenFor" varchar(1) DEFAULT 'N', "ActCurr" varchar(3),
    "Levels" smallint, "FatherNum" varchar(15));
CREATE TABLE "OVTG" ("Code" varchar(8) PRIMARY KEY, "Name" varchar(100), "Category" varchar(1), "Inactive" varchar(1) DEFAULT 'N',
    "Account" varchar(15), "Rate" numeric(19,6), "EffecDate" timestamp);
CREATE TABLE "VTG1" ("Code" varchar(8), "EffecDate" timestamp, "Rate" numeric(19,6), PRIMARY KEY ("Code", "EffecDate"));
CREATE TABLE "OCTG" ("GroupNum" integer PRIMARY KEY, "PymntGroup" varchar(100), "ExtraDays" integer DEFAULT 0, "ExtraMonth" integer DEFAULT 0);
CREATE TABLE "OPLN" ("ListNum" integer PRIMARY KEY, "ListName" varchar(32), "BASE_NUM" integer, "Factor" numeric(19,6) DEFAULT 1,
    "IsGrossPrc" varchar(1) DEFAULT 'N', "ValidFor" varchar(1) DEFAULT 'Y', "PrimCurr" varchar(3), "RoundSys" smallint DEFAULT 0);
CREATE TABLE "OPRJ" ("PrjCode" varchar(20) PRIMARY KEY, "PrjName" varchar(100), "Active" varchar(1) DEFAULT 'Y', "ValidFrom" timestamp, "ValidTo" timestamp);
CREATE TABLE "ODIM" ("DimCode" integer PRIMARY KEY, "DimName" varchar(15), "DimDesc" varchar(30), "DimActive" varchar(1) DEFAULT 'Y');
CREATE TABLE "OCCT" ("CctCode" varchar(8) PRIMARY KEY, "CctName" varchar(30));
CREATE TABLE "OPRC" ("PrcCode" varchar(8) PRIMARY KEY, "PrcName" varchar(30), "DimCode" integer, "GrpCode" varchar(4), "CCTypeCode" varchar(8),
    "ValidFrom" timestamp, "ValidTo" timestamp, "Active" varchar(1) DEFAULT 'Y', "CCOwner" integer, "Locked" varchar(1) DEFAULT 'N',
    "DataSource" varchar(1) DEFAULT 'I', "UserSign" integer, "CreateDate" timestamp DEFAULT '2026-01-05');
CREATE TABLE "OOCR" ("OcrCode" varchar(8) PRIMARY KEY, "OcrName" varchar(30), "DimCode" integer, "Direct" varchar(1) DEFAULT 'N',
    "Active" varchar(1) DEFAULT 'Y', "OcrTotal" numeric(19,6));
CREATE TABLE "OCR1" ("OcrCode" varchar(8), "PrcCode" varchar(8), "PrcAmount" numeric(19,6), "OcrTotal" numeric(19,6),
    "ValidFrom" timestamp, "ValidTo" timestamp, PRIMARY KEY ("OcrCode", "PrcCode", "ValidFrom"));

-- ---------------------------------------------------------------- lists that master data looks up
CREATE TABLE "OCRG" ("GroupCode" integer PRIMARY KEY, "GroupName" varchar(20), "GroupType" varchar(1), "Locked" varchar(1) DEFAULT 'N');
CREATE TABLE "OCQG" ("GroupCode" integer PRIMARY KEY, "GroupName" varchar(20));
CREATE TABLE "OSHP" ("TrnspCode" integer PRIMARY KEY, "TrnspName" varchar(40));
CREATE TABLE "OOND" ("IndCode" integer PRIMARY KEY, "IndName" varchar(30), "IndDesc" varchar(60));
CREATE TABLE "OIDC" ("Code" varchar(2) PRIMARY KEY, "Name" varchar(30));
CREATE TABLE "OEGP" ("EmlGrpCode" varchar(20) PRIMARY KEY, "EmlGrpName" varchar(60));
CREATE TABLE "OTER" ("territryID" integer PRIMARY KEY, "descript" varchar(30), "parent" integer, "inactive" varchar(1) DEFAULT 'N');
CREATE TABLE "OLNG" ("Code" integer PRIMARY KEY, "Name" varchar(100));
CREATE TABLE "OCRY" ("Code" varchar(3) PRIMARY KEY, "Name" varchar(100));
CREATE TABLE "OCST" ("Code" varchar(3), "Country" varchar(3), "Name" varchar(100), PRIMARY KEY ("Code", "Country"));
CREATE TABLE "ODSC" ("AbsEntry" integer PRIMARY KEY, "BankCode" varchar(30), "BankName" varchar(250), "CountryCod" varchar(3), "SwiftNum" varchar(50));
CREATE TABLE "OITB" ("ItmsGrpCod" integer PRIMARY KEY, "ItmsGrpNam" varchar(100), "Locked" varchar(1) DEFAULT 'N');
CREATE TABLE "OITG" ("ItmsTypCod" integer PRIMARY KEY, "ItmsGrpNam" varchar(20));
CREATE TABLE "OMRC" ("FirmCode" integer PRIMARY KEY, "FirmName" varchar(30));
CREATE TABLE "OUOM" ("UomEntry" integer PRIMARY KEY, "UomCode" varchar(20), "UomName" varchar(100));
CREATE TABLE "OUGP" ("UgpEntry" integer PRIMARY KEY, "UgpCode" varchar(20), "UgpName" varchar(100), "BaseUom" integer);
CREATE TABLE "UGP1" ("UgpEntry" integer, "UomEntry" integer, "LineNum" integer, "AltQty" numeric(19,6), "BaseQty" numeric(19,6),
    PRIMARY KEY ("UgpEntry", "UomEntry"));

-- ---------------------------------------------------------------- user-defined fields, tables, objects
CREATE TABLE "CUFD" ("TableID" varchar(20), "FieldID" integer, "AliasID" varchar(50), "Descr" varchar(80), "TypeID" varchar(1),
    "EditType" varchar(1) DEFAULT '', "SizeID" integer, "EditSize" integer, "NotNull" varchar(1) DEFAULT 'N', "Dflt" varchar(254),
    "RTable" varchar(20), "RelUDO" varchar(20), PRIMARY KEY ("TableID", "FieldID"));
CREATE TABLE "UFD1" ("TableID" varchar(20), "FieldID" integer, "IndexID" integer, "FldValue" varchar(254), "Descr" varchar(254),
    PRIMARY KEY ("TableID", "FieldID", "IndexID"));
CREATE TABLE "OUTB" ("TableName" varchar(19) PRIMARY KEY, "Descr" varchar(30), "ObjectType" integer DEFAULT 0, "Archivable" varchar(1) DEFAULT 'N');
CREATE TABLE "OUDO" ("Code" varchar(20) PRIMARY KEY, "Name" varchar(100), "TableName" varchar(20), "TYPE" varchar(1), "LogTable" varchar(20));
CREATE TABLE "@VN_REGION" ("Code" varchar(50) PRIMARY KEY, "Name" varchar(100));
-- The user tables and the UDO that the Service Layer stand-in holds (stubs/ServiceLayer/Data/seed.json).
CREATE TABLE "@SAP_NOTE" ("Code" varchar(50) PRIMARY KEY, "Name" varchar(100), "U_Text" varchar(100));
CREATE TABLE "@SAP_SEQ" ("Code" varchar(50) PRIMARY KEY, "Name" varchar(100));
CREATE TABLE "@SAP_PROJ" ("Code" varchar(50) PRIMARY KEY, "Name" varchar(100), "DocEntry" integer, "U_Owner" varchar(50), "U_Budget" numeric(19,6));
CREATE TABLE "@SAP_PROJL" ("Code" varchar(50), "LineId" integer, "U_Task" varchar(50), "U_Hours" integer, PRIMARY KEY ("Code", "LineId"));

-- ---------------------------------------------------------------- approval
CREATE TABLE "OWTM" ("WtmCode" integer PRIMARY KEY, "Name" varchar(50), "Remarks" varchar(254), "Conds" varchar(1) DEFAULT 'N', "Active" varchar(1) DEFAULT 'Y');
CREATE TABLE "WTM1" ("WtmCode" integer, "UserID" integer, PRIMARY KEY ("WtmCode", "UserID"));
CREATE TABLE "WTM2" ("WtmCode" integer, "WstCode" integer, "SortId" integer, PRIMARY KEY ("WtmCode", "WstCode"));
CREATE TABLE "WTM3" ("WtmCode" integer, "TransType" varchar(20), PRIMARY KEY ("WtmCode", "TransType"));
CREATE TABLE "WTM4" ("WtmCode" integer, "CondId" integer, "opCode" integer, "opValue" varchar(254), "opUdf" varchar(50));
CREATE TABLE "WTM5" ("WtmCode" integer, "QueryId" integer, "CondId" integer);
CREATE TABLE "OUQR" ("IntrnalKey" integer PRIMARY KEY, "QCategory" integer, "QName" varchar(100), "QString" text);

-- ---------------------------------------------------------------- business partners
CREATE TABLE "OCRD" (
    "CardCode" varchar(15) PRIMARY KEY, "CardName" varchar(100), "CardType" varchar(1) DEFAULT 'C', "CardFName" varchar(100),
    "GroupCode" integer, "Currency" varchar(3), "LicTradNum" varchar(32), "Phone1" varchar(20), "Phone2" varchar(20),
    "Cellular" varchar(50), "Fax" varchar(20), "E_Mail" varchar(100), "IntrntSite" varchar(100), "ShipType" integer,
    "Indicator" varchar(2), "ProjectCod" varchar(20), "IndustryC" integer, "CmpPrivate" varchar(1) DEFAULT 'C',
    "AliasName" varchar(254), "AddID" varchar(64), "VatIdUnCmp" varchar(32), "Notes" varchar(254), "SlpCode" integer DEFAULT -1,
    "ChannlBP" varchar(15), "DfTcnician" integer, "Territory" integer, "LangCode" integer,
    "validFor" varchar(1) DEFAULT 'Y', "validFrom" timestamp, "validTo" timestamp, "ValidComm" varchar(30),
    "frozenFor" varchar(1) DEFAULT 'N', "frozenFrom" timestamp, "frozenTo" timestamp, "FrozenComm" varchar(30),
    "ConnBP" varchar(15), "GlblLocNum" varchar(50), "GroupNum" integer, "IntrstRate" numeric(19,6) DEFAULT 0, "ListNum" integer,
    "Discount" numeric(19,6) DEFAULT 0, "CreditLine" numeric(19,6) DEFAULT 0, "DebtLine" numeric(19,6) DEFAULT 0,
    "DunTerm" varchar(25), "Priority" integer, "FatherCard" varchar(15), "FatherType" varchar(1) DEFAULT 'P',
    "DebPayAcct" varchar(15), "DpmClear" varchar(15), "DpmIntAct" varchar(15), "PlngGroup" varchar(10),
    "Affiliate" varchar(1) DEFAULT 'N', "VatStatus" varchar(1) DEFAULT 'Y', "ECVatGroup" varchar(8), "Free_Text" text,
    "Series" integer, "BillToDef" varchar(50), "ShipToDef" varchar(50), "CntctPrsn" varchar(90), "BankCode" varchar(30),
    "DflAccount" varchar(50), "DflBranch" varchar(50), "BankCountr" varchar(3), "Balance" numeric(19,6) DEFAULT 0,
    "CreateDate" timestamp DEFAULT '2026-01-05', "UpdateDate" timestamp DEFAULT '2026-01-05', "U_Region" varchar(50)
);
CREATE TABLE "CRD1" (
    "CardCode" varchar(15), "Address" varchar(50), "AdresType" varchar(1), "LineNum" integer, "Address2" varchar(50), "Address3" varchar(50),
    "Street" varchar(100), "StreetNo" varchar(100), "Block" varchar(100), "Building" text, "City" varchar(100), "ZipCode" varchar(20),
    "County" varchar(100), "State" varchar(3), "Country" varchar(3), "AddrType" varchar(100), "TaxCode" varchar(8), "GlblLocNum" varchar(50),
    PRIMARY KEY ("CardCode", "Address", "AdresType")
);
CREATE TABLE "OCPR" (
    "CntctCode" integer PRIMARY KEY, "CardCode" varchar(15), "Name" varchar(50), "FirstName" varchar(50), "MiddleName" varchar(50),
    "LastName" varchar(50), "Title" varchar(10), "Position" varchar(90), "Address" varchar(100), "Tel1" varchar(20), "Tel2" varchar(20),
    "Cellolar" varchar(50), "Fax" varchar(20), "E_MailL" varchar(100), "EmlGrpCode" varchar(20), "Pager" varchar(30),
    "Notes1" varchar(100), "Notes2" varchar(100), "BirthDate" timestamp, "Gender" varchar(1) DEFAULT 'E', "Profession" varchar(50),
    "BirthCity" varchar(100), "CnnectAddr" varchar(50), "CnAddrType" varchar(1), "Active" varchar(1) DEFAULT 'Y'
);
CREATE TABLE "OCRB" (
    "AbsEntry" integer PRIMARY KEY, "CardCode" varchar(15), "Country" varchar(3), "BankCode" varchar(30), "Account" varchar(50),
    "AcctName" varchar(250), "Branch" varchar(50), "IBAN" varchar(50), "SwiftNum" varchar(50), "ControlKey" varchar(2),
    "Street" varchar(100), "City" varchar(100), "ZipCode" varchar(20)
);
CREATE TABLE "CRD8" ("CardCode" varchar(15), "BPLId" integer, "DisabledBP" varchar(1) DEFAULT 'N', PRIMARY KEY ("CardCode", "BPLId"));

-- ---------------------------------------------------------------- items and stock
CREATE TABLE "OITM" (
    "ItemCode" varchar(50) PRIMARY KEY, "ItemName" varchar(200), "FrgnName" varchar(200), "ItemType" varchar(1) DEFAULT 'I',
    "ItmsGrpCod" integer, "UgpEntry" integer DEFAULT -1, "InvntItem" varchar(1) DEFAULT 'Y', "SellItem" varchar(1) DEFAULT 'Y',
    "PrchseItem" varchar(1) DEFAULT 'Y', "CodeBars" varchar(254), "PriceUnit" integer, "MngMethod" varchar(1) DEFAULT 'A',
    "FirmCode" integer DEFAULT -1, "SWW" varchar(16), "ShipType" integer,
    "validFor" varchar(1) DEFAULT 'Y', "validFrom" timestamp, "validTo" timestamp, "ValidComm" varchar(30),
    "frozenFor" varchar(1) DEFAULT 'N', "frozenFrom" timestamp, "frozenTo" timestamp, "FrozenComm" varchar(30),
    "CardCode" varchar(15), "SuppCatNum" varchar(17), "BuyUnitMsr" varchar(100), "NumInBuy" numeric(19,6) DEFAULT 1,
    "PurPackMsr" varchar(8), "PurPackUn" numeric(19,6) DEFAULT 1, "PUoMEntry" integer DEFAULT -1, "VatGroupPu" varchar(8),
    "SalUnitMsr" varchar(100), "NumInSale" numeric(19,6) DEFAULT 1, "SalPackMsr" varchar(8), "SalPackUn" numeric(19,6) DEFAULT 1,
    "SUoMEntry" integer DEFAULT -1, "VatGourpSa" varchar(8), "InvntryUom" varchar(100), "IUoMEntry" integer DEFAULT -1,
    "GLMethod" varchar(1) DEFAULT 'W', "EvalSystem" varchar(1) DEFAULT 'A', "ByWh" varchar(1) DEFAULT 'Y', "DfltWH" varchar(8),
    "MinLevel" numeric(19,6) DEFAULT 0, "MaxLevel" numeric(19,6) DEFAULT 0, "PlaningSys" varchar(1) DEFAULT 'N',
    "PrcrmntMtd" varchar(1) DEFAULT 'B', "LeadTime" integer, "MinOrdrQty" numeric(19,6) DEFAULT 0, "OrdrMulti" numeric(19,6) DEFAULT 0,
    "IssueMthd" varchar(1) DEFAULT 'M', "Phantom" varchar(1) DEFAULT 'N', "UserText" text, "Series" integer,
    "ManBtchNum" varchar(1) DEFAULT 'N', "ManSerNum" varchar(1) DEFAULT 'N',
    "OnHand" numeric(19,6) DEFAULT 0, "IsCommited" numeric(19,6) DEFAULT 0, "OnOrder" numeric(19,6) DEFAULT 0,
    "CreateDate" timestamp DEFAULT '2026-01-05', "UpdateDate" timestamp DEFAULT '2026-01-05', "U_Origin" varchar(30)
);
CREATE TABLE "ITM1" ("ItemCode" varchar(50), "PriceList" integer, "Price" numeric(19,6) DEFAULT 0, "Currency" varchar(3),
    "Factor" numeric(19,6) DEFAULT 1, "Ovrwritten" varchar(1) DEFAULT 'N', PRIMARY KEY ("ItemCode", "PriceList"));
CREATE TABLE "OWHS" ("WhsCode" varchar(8) PRIMARY KEY, "WhsName" varchar(100), "BinActivat" varchar(1) DEFAULT 'N', "DftBinAbs" integer,
    "Inactive" varchar(1) DEFAULT 'N', "BPLid" integer, "Locked" varchar(1) DEFAULT 'N', "Street" varchar(100), "City" varchar(100));
CREATE TABLE "OITW" ("ItemCode" varchar(50), "WhsCode" varchar(8), "OnHand" numeric(19,6) DEFAULT 0, "IsCommited" numeric(19,6) DEFAULT 0,
    "OnOrder" numeric(19,6) DEFAULT 0, "MinStock" numeric(19,6) DEFAULT 0, "MaxStock" numeric(19,6) DEFAULT 0, "Locked" varchar(1) DEFAULT 'N',
    PRIMARY KEY ("ItemCode", "WhsCode"));
CREATE TABLE "OBIN" ("AbsEntry" integer PRIMARY KEY, "BinCode" varchar(228) UNIQUE, "WhsCode" varchar(8), "SL1Code" varchar(50), "SL2Code" varchar(50),
    "Disabled" varchar(1) DEFAULT 'N', "SysBin" varchar(1) DEFAULT 'N', "ReceiveBin" varchar(1) DEFAULT 'N', "RtrictType" smallint DEFAULT 0,
    "ItmRtrictT" smallint DEFAULT 0, "SpcItmCode" varchar(50), "SpcItmGrpC" integer, "SngBatch" varchar(1) DEFAULT 'N',
    "MinLevel" numeric(19,6), "MaxLevel" numeric(19,6), "Descr" varchar(254));
CREATE TABLE "OBTN" ("AbsEntry" integer PRIMARY KEY, "ItemCode" varchar(50), "SysNumber" integer, "DistNumber" varchar(36), "MnfSerial" varchar(36),
    "LotNumber" varchar(36), "ExpDate" timestamp, "MnfDate" timestamp, "InDate" timestamp, "Status" varchar(1) DEFAULT '0', "Notes" text,
    "ItemName" varchar(200), UNIQUE ("ItemCode", "SysNumber"));
CREATE TABLE "OBTQ" ("AbsEntry" integer PRIMARY KEY, "ItemCode" varchar(50), "SysNumber" integer, "WhsCode" varchar(8),
    "Quantity" numeric(19,6) DEFAULT 0, "CommitQty" numeric(19,6) DEFAULT 0, "CountQty" numeric(19,6) DEFAULT 0, "MdAbsEntry" integer);
CREATE TABLE "OSRN" ("AbsEntry" integer PRIMARY KEY, "ItemCode" varchar(50), "SysNumber" integer, "DistNumber" varchar(36), "MnfSerial" varchar(36),
    "LotNumber" varchar(36), "ExpDate" timestamp, "MnfDate" timestamp, "InDate" timestamp, "Status" varchar(1) DEFAULT '0', "Notes" text,
    "ItemName" varchar(200), UNIQUE ("ItemCode", "SysNumber"));
CREATE TABLE "OSRQ" ("AbsEntry" integer PRIMARY KEY, "ItemCode" varchar(50), "SysNumber" integer, "WhsCode" varchar(8),
    "Quantity" numeric(19,6) DEFAULT 0, "CommitQty" numeric(19,6) DEFAULT 0, "CountQty" numeric(19,6) DEFAULT 0, "MdAbsEntry" integer);
CREATE TABLE "OIBQ" ("AbsEntry" integer PRIMARY KEY, "ItemCode" varchar(50), "BinAbs" integer, "WhsCode" varchar(8), "OnHandQty" numeric(19,6) DEFAULT 0);
CREATE TABLE "OBBQ" ("AbsEntry" integer PRIMARY KEY, "ItemCode" varchar(50), "BinAbs" integer, "SnBMDAbs" integer, "WhsCode" varchar(8),
    "OnHandQty" numeric(19,6) DEFAULT 0);
CREATE TABLE "OSBQ" ("AbsEntry" integer PRIMARY KEY, "ItemCode" varchar(50), "BinAbs" integer, "SnBMDAbs" integer, "WhsCode" varchar(8),
    "OnHandQty" numeric(19,6) DEFAULT 0);
CREATE TABLE "OITL" ("LogEntry" integer PRIMARY KEY, "ItemCode" varchar(50), "ItemName" varchar(200), "DocEntry" integer, "DocLine" integer,
    "DocType" integer, "DocNum" integer, "DocDate" timestamp, "LocType" integer DEFAULT 64, "LocCode" varchar(8), "DocQty" numeric(19,6),
    "StockEff" smallint DEFAULT 1, "BaseType" integer DEFAULT -1, "BaseEntry" integer, "BaseLine" integer, "CreateDate" timestamp);
CREATE TABLE "ITL1" ("LogEntry" integer, "ItemCode" varchar(50), "SysNumber" integer, "Quantity" numeric(19,6), "AllocQty" numeric(19,6) DEFAULT 0,
    "MdAbsEntry" integer, PRIMARY KEY ("LogEntry", "ItemCode", "SysNumber"));
CREATE TABLE "OINM" ("TransNum" integer PRIMARY KEY, "TransType" integer, "CreatedBy" integer, "BASE_REF" varchar(11), "DocLineNum" integer,
    "DocDate" timestamp, "ItemCode" varchar(50), "Warehouse" varchar(8), "InQty" numeric(19,6) DEFAULT 0, "OutQty" numeric(19,6) DEFAULT 0,
    "Price" numeric(19,6), "Currency" varchar(3), "CardCode" varchar(15));

-- ---------------------------------------------------------------- documents
-- One header and one line layout; every document type below is a copy of OINV / INV1.
CREATE TABLE "OINV" (
    "DocEntry" integer PRIMARY KEY, "DocNum" integer, "Series" integer, "ObjType" varchar(20) DEFAULT '13',
    "DocType" varchar(1) DEFAULT 'I', "DocStatus" varchar(1) DEFAULT 'O', "CANCELED" varchar(1) DEFAULT 'N', "Handwrtten" varchar(1) DEFAULT 'N',
    "DocDate" timestamp, "DocDueDate" timestamp, "TaxDate" timestamp, "CardCode" varchar(15), "CardName" varchar(100),
    "NumAtCard" varchar(100), "DocCur" varchar(3), "DocRate" numeric(19,6) DEFAULT 1, "DocTotal" numeric(19,6) DEFAULT 0,
    "DocTotalFC" numeric(19,6) DEFAULT 0, "VatSum" numeric(19,6) DEFAULT 0, "PaidToDate" numeric(19,6) DEFAULT 0, "PaidFC" numeric(19,6) DEFAULT 0,
    "DiscPrcnt" numeric(19,6) DEFAULT 0, "SlpCode" integer DEFAULT -1, "BPLId" integer, "BPLName" varchar(100), "Comments" varchar(254),
    "OwnerCode" integer, "GroupNum" integer, "CntctCode" integer, "Project" varchar(20), "JrnlMemo" varchar(50),
    "CtlAccount" varchar(15), "ShipToCode" varchar(50), "PayToCode" varchar(50), "TrnspCode" integer, "Ref1" varchar(11), "Ref2" varchar(11),
    "Address" varchar(254), "Address2" varchar(254), "DpmPrcnt" numeric(19,6) DEFAULT 0, "Header" text, "Footer" text,
    "CreateDate" timestamp, "UpdateDate" timestamp, "UserSign" integer, "WddStatus" varchar(1) DEFAULT '-', "U_Note" varchar(100)
);
CREATE TABLE "INV1" (
    "DocEntry" integer, "LineNum" integer, "VisOrder" integer, "ObjType" varchar(20) DEFAULT '13', "LineStatus" varchar(1) DEFAULT 'O',
    "ItemCode" varchar(50), "Dscription" varchar(200), "Quantity" numeric(19,6) DEFAULT 0, "OpenQty" numeric(19,6) DEFAULT 0,
    "PriceBefDi" numeric(19,6) DEFAULT 0, "Price" numeric(19,6) DEFAULT 0, "DiscPrcnt" numeric(19,6) DEFAULT 0,
    "WhsCode" varchar(8), "unitMsr" varchar(100), "UomCode" varchar(20), "UomEntry" integer, "NumPerMsr" numeric(19,6) DEFAULT 1,
    "UseBaseUn" varchar(1) DEFAULT 'N', "VatGroup" varchar(8), "TaxCode" varchar(8), "VatPrcnt" numeric(19,6) DEFAULT 0,
    "BaseType" integer DEFAULT -1, "BaseEntry" integer, "BaseLine" integer, "BaseRef" varchar(16),
    "TargetType" integer DEFAULT -1, "TrgetEntry" integer, "ShipDate" timestamp, "Project" varchar(20),
    "OcrCode" varchar(8), "OcrCode2" varchar(8), "OcrCode3" varchar(8), "OcrCode4" varchar(8), "OcrCode5" varchar(8),
    "AcctCode" varchar(15), "FreeTxt" varchar(100), "SlpCode" integer DEFAULT -1, "PriceAfVAT" numeric(19,6) DEFAULT 0,
    "Currency" varchar(3), "Rate" numeric(19,6) DEFAULT 0, "LineTotal" numeric(19,6) DEFAULT 0, "TotalFrgn" numeric(19,6) DEFAULT 0,
    "U_Note" varchar(100),
    PRIMARY KEY ("DocEntry", "LineNum")
);
-- Installments of the documents that leave an amount open.
CREATE TABLE "INV6" (
    "DocEntry" integer, "InstlmntID" integer, "ObjType" varchar(20) DEFAULT '13', "DueDate" timestamp, "InstPrcnt" numeric(19,6) DEFAULT 100,
    "InsTotal" numeric(19,6) DEFAULT 0, "InsTotalFC" numeric(19,6) DEFAULT 0, "PaidToDate" numeric(19,6) DEFAULT 0, "PaidFC" numeric(19,6) DEFAULT 0,
    "Status" varchar(1) DEFAULT 'O', PRIMARY KEY ("DocEntry", "InstlmntID")
);
DO $$
DECLARE d record;
BEGIN
    FOR d IN SELECT * FROM (VALUES
        ('ORIN', '14'), ('ODLN', '15'), ('ORDN', '16'), ('ORDR', '17'), ('OPCH', '18'), ('ORPC', '19'), ('OPDN', '20'),
        ('ORPD', '21'), ('OPOR', '22'), ('OQUT', '23'), ('OPQT', '540000006'), ('ODPI', '203'), ('ODPO', '204'),
        ('OIGN', '59'), ('OIGE', '60'), ('ODRF', '112')) AS t(head, obj)
    LOOP
        EXECUTE format('CREATE TABLE %I (LIKE "OINV" INCLUDING ALL)', d.head);
        EXECUTE format('ALTER TABLE %I ALTER COLUMN "ObjType" SET DEFAULT %L', d.head, d.obj);
        EXECUTE format('CREATE TABLE %I (LIKE "INV1" INCLUDING ALL)', substr(d.head, 2) || '1');
        EXECUTE format('ALTER TABLE %I ALTER COLUMN "ObjType" SET DEFAULT %L', substr(d.head, 2) || '1', d.obj);
        IF d.head IN ('ORIN', 'OPCH', 'ORPC', 'ODPI', 'ODPO') THEN
            EXECUTE format('CREATE TABLE %I (LIKE "INV6" INCLUDING ALL)', substr(d.head, 2) || '6');
            EXECUTE format('ALTER TABLE %I ALTER COLUMN "ObjType" SET DEFAULT %L', substr(d.head, 2) || '6', d.obj);
        END IF;
    END LOOP;
END $$;

-- ---------------------------------------------------------------- journal entries and vouchers
CREATE TABLE "OJDT" ("TransId" integer PRIMARY KEY, "Number" integer, "Series" integer, "TransType" varchar(20) DEFAULT '30',
    "RefDate" timestamp, "DueDate" timestamp, "TaxDate" timestamp, "Ref1" varchar(100), "Ref2" varchar(100), "Memo" varchar(50),
    "LocTotal" numeric(19,6), "BPLId" integer, "CreateDate" timestamp);
CREATE TABLE "JDT1" ("TransId" integer, "Line_ID" integer, "Account" varchar(15), "ShortName" varchar(15), "TransType" varchar(20) DEFAULT '30',
    "RefDate" timestamp, "DueDate" timestamp, "Debit" numeric(19,6) DEFAULT 0, "Credit" numeric(19,6) DEFAULT 0,
    "FCCurrency" varchar(3), "FCDebit" numeric(19,6) DEFAULT 0, "FCCredit" numeric(19,6) DEFAULT 0,
    "BalDueDeb" numeric(19,6) DEFAULT 0, "BalDueCred" numeric(19,6) DEFAULT 0, "BalFcDeb" numeric(19,6) DEFAULT 0, "BalFcCred" numeric(19,6) DEFAULT 0,
    "BPLId" integer, "LineMemo" varchar(50), "ProfitCode" varchar(8), PRIMARY KEY ("TransId", "Line_ID"));
CREATE TABLE "OBTF" ("BatchNum" integer, "TransId" integer, "RefDate" timestamp, "DueDate" timestamp, "Memo" varchar(50), "Ref1" varchar(100),
    "LocTotal" numeric(19,6), "BtfStatus" varchar(1) DEFAULT 'O', "CreateDate" timestamp, PRIMARY KEY ("BatchNum", "TransId"));

-- Property flags 1..64 of partners and items (QryGroupN).
DO $$
BEGIN
    FOR n IN 1..64 LOOP
        EXECUTE format('ALTER TABLE "OCRD" ADD COLUMN %I varchar(1) DEFAULT %L', 'QryGroup' || n, 'N');
        EXECUTE format('ALTER TABLE "OITM" ADD COLUMN %I varchar(1) DEFAULT %L', 'QryGroup' || n, 'N');
    END LOOP;
END $$;

-- ============================================================================ demo data (SBODEMOVN)
INSERT INTO "OADM" ("CompnyName", "CompnyAddr", "Country", "TaxIdNum", "MltpBrnchs", "MainCurncy", "SysCurrncy", "SumDec", "PriceDec",
    "DirectRate", "CfwAsnMust", "CfwInDflt", "CfwOutDflt", "UseMltDims")
VALUES ('Công ty TNHH Demo Việt Nam', '12 Nguyễn Huệ, Quận 1, TP. Hồ Chí Minh', 'VN', '0312345678', 'Y', 'VND', 'USD', 0, 0,
    'Y', 'N', 1, 2, 'Y');

-- Monthly periods 2025-01 .. 2027-12: 2025 locked, 2026-11 closing, the rest open.
INSERT INTO "OFPR" ("AbsEntry", "Code", "Name", "Category", "F_RefDate", "T_RefDate", "F_DueDate", "T_DueDate", "F_TaxDate", "T_TaxDate", "PeriodStat")
SELECT row_number() OVER (ORDER BY m)::integer, to_char(m, 'YYYY-MM'), to_char(m, 'YYYY-MM'), to_char(m, 'YYYY'),
       m, m + interval '1 month' - interval '1 day', m, m + interval '1 month' - interval '1 day', m, m + interval '1 month' - interval '1 day',
       CASE WHEN m < '2026-01-01' THEN 'Y' WHEN m = '2026-11-01' THEN 'C' ELSE 'N' END
FROM generate_series(timestamp '2025-01-01', timestamp '2027-12-01', interval '1 month') AS m;

INSERT INTO "OCRN" ("CurrCode", "CurrName", "DocCurrCod") VALUES
    ('VND', 'Việt Nam Đồng', 'VND'), ('USD', 'US Dollar', 'USD'), ('EUR', 'Euro', 'EUR');
-- Daily rates (VND per unit) 2026-10-01 .. 2027-01-31; no EUR rate on Sundays.
INSERT INTO "ORTT" ("RateDate", "Currency", "Rate")
SELECT d, 'USD', 25300 + (extract(day FROM d)::integer % 7) * 10 FROM generate_series(timestamp '2026-10-01', timestamp '2027-01-31', interval '1 day') d
UNION ALL
SELECT d, 'EUR', 27400 + (extract(day FROM d)::integer % 5) * 20 FROM generate_series(timestamp '2026-10-01', timestamp '2027-01-31', interval '1 day') d
WHERE extract(dow FROM d) <> 0;

INSERT INTO "NNM1" ("ObjectCode", "Series", "SeriesName", "DocSubType", "InitialNum", "NextNumber", "LastNum", "BeginStr", "NumSize", "Locked", "IsManual", "BPLId") VALUES
    ('2', 1, 'KH', 'C', 1, 4, NULL, 'C', 4, 'N', 'N', NULL),
    ('2', 2, 'NCC', 'S', 1, 3, NULL, 'V', 4, 'N', 'N', NULL),
    ('2', 3, 'Lead', 'L', 1, 2, NULL, 'L', 4, 'N', 'N', NULL),
    ('2', 4, 'Manual', 'C', NULL, NULL, NULL, NULL, NULL, 'N', 'Y', NULL),
    ('4', 5, 'Manual', '--', NULL, NULL, NULL, NULL, NULL, 'N', 'Y', NULL),
    ('4', 6, 'Primary', '--', 1, 1, NULL, 'IT', 5, 'N', 'N', NULL),
    ('13', 10, 'Primary', '--', 1, 5, 9999, NULL, NULL, 'N', 'N', 1),
    ('13', 11, 'HD2026', '--', 1, 1, 99999, 'HD', 5, 'N', 'N', 2),
    ('13', 30, 'HD2025', '--', 1, 120, 99999, 'HD25', 5, 'Y', 'N', 1),
    ('14', 12, 'Primary', '--', 1, 2, NULL, NULL, NULL, 'N', 'N', 1),
    ('15', 13, 'Primary', '--', 1, 3, NULL, NULL, NULL, 'N', 'N', 1),
    ('16', 14, 'Primary', '--', 1, 1, NULL, NULL, NULL, 'N', 'N', 1),
    ('17', 15, 'Primary', '--', 1, 5, NULL, NULL, NULL, 'N', 'N', 1),
    ('18', 16, 'Primary', '--', 1, 3, NULL, NULL, NULL, 'N', 'N', 1),
    ('19', 17, 'Primary', '--', 1, 1, NULL, NULL, NULL, 'N', 'N', 1),
    ('20', 18, 'Primary', '--', 1, 2, NULL, NULL, NULL, 'N', 'N', 1),
    ('21', 19, 'Primary', '--', 1, 1, NULL, NULL, NULL, 'N', 'N', 1),
    ('22', 20, 'Primary', '--', 1, 2, NULL, NULL, NULL, 'N', 'N', 1),
    ('23', 21, 'Primary', '--', 1, 2, NULL, NULL, NULL, 'N', 'N', 1),
    ('540000006', 22, 'Primary', '--', 1, 1, NULL, NULL, NULL, 'N', 'N', 1),
    ('203', 23, 'Primary', '--', 1, 2, NULL, NULL, NULL, 'N', 'N', 1),
    ('204', 24, 'Primary', '--', 1, 1, NULL, NULL, NULL, 'N', 'N', 1),
    ('59', 25, 'Primary', '--', 1, 2, NULL, NULL, NULL, 'N', 'N', 1),
    ('60', 26, 'Primary', '--', 1, 1, NULL, NULL, NULL, 'N', 'N', 1),
    ('30', 27, 'Primary', '--', 1, 3, NULL, NULL, NULL, 'N', 'N', NULL),
    ('24', 28, 'Primary', '--', 1, 1, NULL, NULL, NULL, 'N', 'N', 1),
    ('46', 29, 'Primary', '--', 1, 1, NULL, NULL, NULL, 'N', 'N', 1),
    ('28', 31, 'Primary', '--', 1, 3, NULL, NULL, NULL, 'N', 'N', NULL);
INSERT INTO "ONNM" ("ObjectCode", "DocSubType", "AutoKey", "DfltSeries") VALUES
    ('2', 'C', 4, 1), ('2', 'S', 3, 2), ('2', 'L', 2, 3), ('4', '--', 1, 5),
    ('13', '--', 6, 10), ('14', '--', 2, 12), ('15', '--', 3, 13), ('16', '--', 1, 14), ('17', '--', 5, 15), ('18', '--', 3, 16),
    ('19', '--', 1, 17), ('20', '--', 2, 18), ('21', '--', 1, 19), ('22', '--', 2, 20), ('23', '--', 2, 21), ('540000006', '--', 1, 22),
    ('203', '--', 2, 23), ('204', '--', 1, 24), ('59', '--', 2, 25), ('60', '--', 1, 26), ('30', '--', 3, 27), ('24', '--', 1, 28),
    ('46', '--', 1, 29), ('28', '--', 3, 31), ('112', '--', 2, NULL);

INSERT INTO "OBPL" ("BPLId", "BPLName", "Disabled", "MainBPL", "DflWhs", "TaxIdNum") VALUES
    (1, 'Trụ sở Hồ Chí Minh', 'N', 'Y', '01', '0312345678'),
    (2, 'Chi nhánh Hà Nội', 'N', 'N', '02', '0312345678-001'),
    (3, 'Chi nhánh Đà Nẵng', 'Y', 'N', NULL, '0312345678-002');
INSERT INTO "OUSR" ("USERID", "USER_CODE", "U_NAME", "SUPERUSER", "E_Mail", "Branch") VALUES
    (1, 'manager', 'Quản trị hệ thống', 'Y', 'manager@demo.local', 1),
    (2, 'ketoan01', 'Kế toán 01', 'N', 'ketoan01@demo.local', 1),
    (3, 'banhang01', 'Bán hàng 01', 'N', 'banhang01@demo.local', 2);
INSERT INTO "OSLP" ("SlpCode", "SlpName", "Active", "EmpID") VALUES
    (-1, '-No Sales Employee-', 'Y', NULL), (1, 'Nguyễn Văn An', 'Y', 1), (2, 'Trần Thị Bình', 'Y', 2), (3, 'Lê Văn Cường', 'N', NULL);
INSERT INTO "OHEM" ("empID", "firstName", "lastName", "jobTitle", "Active", "userId", "branch") VALUES
    (1, 'An', 'Nguyễn Văn', 'Sales', 'Y', 3, 2), (2, 'Bình', 'Trần Thị', 'Sales', 'Y', NULL, 1), (3, 'Dũng', 'Phạm Văn', 'Kho', 'N', NULL, 1);

INSERT INTO "OACT" ("AcctCode", "AcctName", "FormatCode", "ActType", "Postable", "LocManTran", "FrozenFor", "ActCurr", "Levels", "FatherNum") VALUES
    ('1', 'Tài sản', '1', 'N', 'N', 'N', 'N', '##', 1, NULL),
    ('111100', 'Tiền mặt VND', '111100', 'N', 'Y', 'N', 'N', 'VND', 4, '1'),
    ('112100', 'Tiền gửi ngân hàng VND', '112100', 'N', 'Y', 'N', 'N', 'VND', 4, '1'),
    ('112200', 'Tiền gửi ngân hàng USD', '112200', 'N', 'Y', 'N', 'N', 'USD', 4, '1'),
    ('131100', 'Phải thu khách hàng', '131100', 'N', 'Y', 'Y', 'N', '##', 4, '1'),
    ('131200', 'Khách hàng trả trước', '131200', 'N', 'Y', 'Y', 'N', '##', 4, '1'),
    ('133100', 'Thuế GTGT được khấu trừ', '133100', 'N', 'Y', 'N', 'N', 'VND', 4, '1'),
    ('156100', 'Hàng hóa', '156100', 'N', 'Y', 'N', 'N', 'VND', 4, '1'),
    ('331100', 'Phải trả người bán', '331100', 'N', 'Y', 'Y', 'N', '##', 4, NULL),
    ('333110', 'Thuế GTGT đầu ra', '333110', 'N', 'Y', 'N', 'N', 'VND', 4, NULL),
    ('511100', 'Doanh thu bán hàng', '511100', 'I', 'Y', 'N', 'N', 'VND', 4, NULL),
    ('632100', 'Giá vốn hàng bán', '632100', 'E', 'Y', 'N', 'N', 'VND', 4, NULL),
    ('641000', 'Chi phí bán hàng', '641000', 'E', 'Y', 'N', 'N', 'VND', 4, NULL),
    ('711000', 'Thu nhập khác', '711000', 'I', 'Y', 'N', 'N', 'VND', 4, NULL),
    ('811000', 'Chi phí khác (ngừng dùng)', '811000', 'E', 'Y', 'N', 'Y', 'VND', 4, NULL);
INSERT INTO "OVTG" ("Code", "Name", "Category", "Inactive", "Account", "Rate", "EffecDate") VALUES
    ('S10', 'Thuế GTGT đầu ra 10%', 'O', 'N', '333110', 10, '2020-01-01'),
    ('S8', 'Thuế GTGT đầu ra 8%', 'O', 'N', '333110', 8, '2025-07-01'),
    ('S0', 'Thuế GTGT đầu ra 0%', 'O', 'N', '333110', 0, '2020-01-01'),
    ('P10', 'Thuế GTGT đầu vào 10%', 'I', 'N', '133100', 10, '2020-01-01'),
    ('P8', 'Thuế GTGT đầu vào 8%', 'I', 'N', '133100', 8, '2025-07-01'),
    ('S5', 'Thuế GTGT đầu ra 5% (ngừng)', 'O', 'Y', '333110', 5, '2020-01-01');
INSERT INTO "VTG1" ("Code", "EffecDate", "Rate") VALUES
    ('S10', '2020-01-01', 10), ('S8', '2025-07-01', 8), ('S8', '2027-01-01', 10), ('S0', '2020-01-01', 0),
    ('P10', '2020-01-01', 10), ('P8', '2025-07-01', 8), ('P8', '2027-01-01', 10), ('S5', '2020-01-01', 5);
INSERT INTO "OCTG" ("GroupNum", "PymntGroup", "ExtraDays") VALUES
    (-1, 'Tiền mặt', 0), (1, 'Thanh toán ngay', 0), (2, 'Net 30', 30), (3, 'Net 60', 60);
INSERT INTO "OPLN" ("ListNum", "ListName", "BASE_NUM", "Factor", "IsGrossPrc", "ValidFor", "PrimCurr") VALUES
    (1, 'Giá bán lẻ', 1, 1, 'N', 'Y', 'VND'),
    (2, 'Giá bán sỉ', 1, 0.9, 'N', 'Y', 'VND'),
    (3, 'Giá mua', 3, 1, 'N', 'Y', 'VND'),
    (4, 'Giá xuất khẩu USD', 4, 1, 'N', 'Y', 'USD'),
    (5, 'Giá bán lẻ có VAT', 1, 1.1, 'Y', 'N', 'VND');
INSERT INTO "OPRJ" ("PrjCode", "PrjName", "Active", "ValidFrom") VALUES
    ('PRJ00', 'Dự án cũ (đã đóng)', 'N', '2024-01-01'), ('PRJ01', 'Kho Bình Dương', 'Y', '2026-01-01'), ('PRJ02', 'Showroom Hà Nội', 'Y', '2026-03-01');
INSERT INTO "ODIM" ("DimCode", "DimName", "DimDesc", "DimActive") VALUES
    (1, 'Dimension 1', 'Phòng ban', 'Y'), (2, 'Dimension 2', 'Khu vực', 'Y'), (3, 'Dimension 3', 'Dimension 3', 'N'),
    (4, 'Dimension 4', 'Dimension 4', 'N'), (5, 'Dimension 5', 'Dimension 5', 'N');
INSERT INTO "OCCT" ("CctCode", "CctName") VALUES ('ADMIN', 'Quản lý'), ('SALES', 'Kinh doanh'), ('PROD', 'Sản xuất');
INSERT INTO "OPRC" ("PrcCode", "PrcName", "DimCode", "GrpCode", "CCTypeCode", "ValidFrom", "ValidTo", "Active", "CCOwner", "DataSource") VALUES
    ('Centr_z', 'Centr_z', 1, NULL, NULL, '2020-01-01', NULL, 'Y', NULL, 'N'),
    ('Centr_z2', 'Centr_z2', 2, NULL, NULL, '2020-01-01', NULL, 'Y', NULL, 'N'),
    ('BGD', 'Ban giám đốc', 1, 'A', 'ADMIN', '2026-01-01', NULL, 'Y', 1, 'I'),
    ('KD', 'Phòng kinh doanh', 1, 'B', 'SALES', '2026-01-01', NULL, 'Y', 2, 'I'),
    ('KT', 'Phòng kế toán', 1, 'A', 'ADMIN', '2026-01-01', NULL, 'Y', NULL, 'I'),
    ('KHO', 'Kho vận (ngừng)', 1, 'C', 'PROD', '2025-01-01', '2025-12-31', 'N', 3, 'I'),
    ('MB', 'Miền Bắc', 2, NULL, 'SALES', '2026-01-01', NULL, 'Y', NULL, 'I'),
    ('MN', 'Miền Nam', 2, NULL, 'SALES', '2026-01-01', NULL, 'Y', NULL, 'I');
INSERT INTO "OOCR" ("OcrCode", "OcrName", "DimCode", "Direct", "Active", "OcrTotal") VALUES
    ('BGD', 'Ban giám đốc', 1, 'Y', 'Y', 100), ('KD', 'Phòng kinh doanh', 1, 'Y', 'Y', 100), ('KT', 'Phòng kế toán', 1, 'Y', 'Y', 100),
    ('MB', 'Miền Bắc', 2, 'Y', 'Y', 100), ('MN', 'Miền Nam', 2, 'Y', 'Y', 100),
    ('CHUNG', 'Chi phí chung', 1, 'N', 'Y', 100), ('TRONG', 'Quy tắc chưa có dòng', 1, 'N', 'N', 0);
INSERT INTO "OCR1" ("OcrCode", "PrcCode", "PrcAmount", "OcrTotal", "ValidFrom", "ValidTo") VALUES
    ('BGD', 'BGD', 100, 100, '2026-01-01', NULL), ('KD', 'KD', 100, 100, '2026-01-01', NULL), ('KT', 'KT', 100, 100, '2026-01-01', NULL),
    ('MB', 'MB', 100, 100, '2026-01-01', NULL), ('MN', 'MN', 100, 100, '2026-01-01', NULL),
    ('CHUNG', 'BGD', 40, 100, '2026-01-01', NULL), ('CHUNG', 'KD', 60, 100, '2026-01-01', NULL);

INSERT INTO "OCRG" ("GroupCode", "GroupName", "GroupType", "Locked") VALUES
    (100, 'Khách lẻ', 'C', 'N'), (101, 'Khách doanh nghiệp', 'C', 'N'), (102, 'NCC trong nước', 'S', 'N'),
    (103, 'NCC nước ngoài', 'S', 'N'), (104, 'Khách cũ', 'C', 'Y');
INSERT INTO "OCQG" ("GroupCode", "GroupName")
SELECT n, CASE n WHEN 1 THEN 'Khách VIP' WHEN 2 THEN 'Xuất khẩu' WHEN 3 THEN 'Đại lý' ELSE 'Thuộc tính ' || n END FROM generate_series(1, 64) n;
INSERT INTO "OSHP" ("TrnspCode", "TrnspName") VALUES (1, 'Giao hàng nhanh'), (2, 'Xe công ty'), (3, 'Khách tự lấy');
INSERT INTO "OOND" ("IndCode", "IndName", "IndDesc") VALUES (1, 'Bán lẻ', 'Bán lẻ'), (2, 'Sản xuất', 'Sản xuất'), (3, 'Xây dựng', 'Xây dựng');
INSERT INTO "OIDC" ("Code", "Name") VALUES ('F1', 'Factoring nội địa'), ('F2', 'Factoring xuất khẩu');
INSERT INTO "OEGP" ("EmlGrpCode", "EmlGrpName") VALUES ('KT', 'Nhóm kế toán'), ('BH', 'Nhóm bán hàng');
INSERT INTO "OTER" ("territryID", "descript", "parent", "inactive") VALUES
    (1, 'Miền Bắc', -2, 'N'), (2, 'Miền Trung', -2, 'N'), (3, 'Miền Nam', -2, 'N'), (4, 'Tây Nguyên (cũ)', -2, 'Y');
INSERT INTO "OLNG" ("Code", "Name") VALUES (3, 'English (United States)'), (35, 'Vietnamese');
INSERT INTO "OCRY" ("Code", "Name") VALUES ('VN', 'Việt Nam'), ('US', 'United States'), ('SG', 'Singapore'), ('JP', 'Japan');
INSERT INTO "OCST" ("Code", "Country", "Name") VALUES
    ('HN', 'VN', 'Hà Nội'), ('HCM', 'VN', 'Hồ Chí Minh'), ('DN', 'VN', 'Đà Nẵng'), ('CA', 'US', 'California'), ('NY', 'US', 'New York');
INSERT INTO "ODSC" ("AbsEntry", "BankCode", "BankName", "CountryCod", "SwiftNum") VALUES
    (1, 'NHA', 'Ngân hàng Thương mại A', 'VN', 'NHAVVNVX'), (2, 'NHB', 'Ngân hàng Thương mại B', 'VN', 'NHBBVNVX'),
    (3, 'FDB', 'First Demo Bank', 'US', 'FDBKUS33');
INSERT INTO "OITB" ("ItmsGrpCod", "ItmsGrpNam") VALUES (100, 'Hàng hóa'), (101, 'Văn phòng phẩm'), (102, 'Thực phẩm'), (103, 'Dịch vụ'), (104, 'Thiết bị');
INSERT INTO "OITG" ("ItmsTypCod", "ItmsGrpNam")
SELECT n, CASE n WHEN 1 THEN 'Hàng nhập khẩu' WHEN 2 THEN 'Hàng khuyến mãi' ELSE 'Thuộc tính ' || n END FROM generate_series(1, 64) n;
INSERT INTO "OMRC" ("FirmCode", "FirmName") VALUES (-1, '- Không có nhà sản xuất -'), (1, 'Nhà máy Sữa Demo'), (2, 'Công cụ Demo');
INSERT INTO "OUOM" ("UomEntry", "UomCode", "UomName") VALUES
    (-1, 'Manual', 'Manual'), (1, 'CAI', 'Cái'), (2, 'HOP', 'Hộp'), (3, 'RAM', 'Ram'), (4, 'THUNG', 'Thùng'), (5, 'KG', 'Kilogram');
INSERT INTO "OUGP" ("UgpEntry", "UgpCode", "UgpName", "BaseUom") VALUES
    (-1, 'Manual', 'Manual', -1), (1, 'CAI', 'Đếm theo cái', 1), (2, 'GIAY', 'Giấy: ram / thùng 5 ram', 3), (3, 'SUA', 'Sữa: hộp / thùng 12 hộp', 2);
INSERT INTO "UGP1" ("UgpEntry", "UomEntry", "LineNum", "AltQty", "BaseQty") VALUES
    (1, 1, 1, 1, 1), (2, 3, 1, 1, 1), (2, 4, 2, 1, 5), (3, 2, 1, 1, 1), (3, 4, 2, 1, 12);

INSERT INTO "OUTB" ("TableName", "Descr", "ObjectType") VALUES ('VN_REGION', 'Vùng kinh doanh', 1);
INSERT INTO "OUDO" ("Code", "Name", "TableName", "TYPE", "LogTable") VALUES ('VN_REGION', 'Vùng kinh doanh', 'VN_REGION', '1', 'AVN_REGION');
INSERT INTO "@VN_REGION" ("Code", "Name") VALUES ('MB', 'Miền Bắc'), ('MT', 'Miền Trung'), ('MN', 'Miền Nam');
INSERT INTO "CUFD" ("TableID", "FieldID", "AliasID", "Descr", "TypeID", "EditType", "SizeID", "EditSize", "NotNull", "Dflt", "RTable", "RelUDO") VALUES
    ('OCRD', 0, 'Region', 'Vùng kinh doanh', 'A', '', 50, 50, 'N', NULL, 'VN_REGION', NULL),
    ('OITM', 0, 'Origin', 'Xuất xứ', 'A', '', 30, 30, 'N', 'VN', NULL, NULL),
    ('OINV', 0, 'Note', 'Ghi chú nội bộ', 'A', '', 100, 100, 'N', NULL, NULL, NULL),
    ('INV1', 0, 'Note', 'Ghi chú dòng', 'A', '', 100, 100, 'N', NULL, NULL, NULL);
INSERT INTO "UFD1" ("TableID", "FieldID", "IndexID", "FldValue", "Descr") VALUES
    ('OITM', 0, 0, 'VN', 'Việt Nam'), ('OITM', 0, 1, 'CN', 'Trung Quốc'), ('OITM', 0, 2, 'JP', 'Nhật Bản');
INSERT INTO "OUTB" ("TableName", "Descr", "ObjectType") VALUES
    ('SAP_NOTE', 'Ghi chú giao hàng', 0), ('SAP_SEQ', 'Số thứ tự tự tăng', 5), ('SAP_PROJ', 'Dự án nội bộ', 1), ('SAP_PROJL', 'Công việc của dự án', 2);
INSERT INTO "OUDO" ("Code", "Name", "TableName", "TYPE", "LogTable") VALUES ('SAP_PROJ', 'Dự án nội bộ', 'SAP_PROJ', '1', 'ASAP_PROJ');
INSERT INTO "CUFD" ("TableID", "FieldID", "AliasID", "Descr", "TypeID", "EditType", "SizeID", "EditSize", "NotNull", "Dflt", "RTable", "RelUDO") VALUES
    ('@SAP_NOTE', 0, 'Text', 'Nội dung', 'A', '', 100, 100, 'N', NULL, NULL, NULL),
    ('@SAP_PROJ', 0, 'Owner', 'Người phụ trách', 'A', '', 50, 50, 'N', NULL, NULL, NULL),
    ('@SAP_PROJ', 1, 'Budget', 'Ngân sách', 'B', 'S', 0, 0, 'N', NULL, NULL, NULL),
    ('@SAP_PROJL', 0, 'Task', 'Công việc', 'A', '', 50, 50, 'Y', 'Chưa đặt tên', NULL, NULL),
    ('@SAP_PROJL', 1, 'Hours', 'Số giờ', 'N', '', 11, 11, 'N', NULL, NULL, NULL);
INSERT INTO "@SAP_NOTE" ("Code", "Name", "U_Text") VALUES ('N001', 'Giao buổi sáng', 'Giao hàng trước 10 giờ');
INSERT INTO "@SAP_SEQ" ("Code", "Name") VALUES ('1', 'Dòng đầu tiên');

INSERT INTO "OUQR" ("IntrnalKey", "QCategory", "QName", "QString") VALUES
    (1, -1, 'Đơn hàng trên 50 triệu', 'SELECT DISTINCT ''TRUE'' FROM DUMMY WHERE $[ORDR.DocTotal] > 50000000');
INSERT INTO "OWTM" ("WtmCode", "Name", "Remarks", "Conds", "Active") VALUES
    (1, 'Duyệt đơn bán hàng lớn', 'Đơn bán hàng trên 50 triệu', 'Y', 'Y'),
    (2, 'Duyệt mọi đơn mua hàng', NULL, 'N', 'Y'),
    (3, 'Duyệt hóa đơn (ngừng)', NULL, 'N', 'N');
INSERT INTO "WTM1" ("WtmCode", "UserID") VALUES (1, 3), (2, 2), (3, 2);
INSERT INTO "WTM2" ("WtmCode", "WstCode", "SortId") VALUES (1, 1, 1), (2, 1, 1), (2, 2, 2), (3, 1, 1);
INSERT INTO "WTM3" ("WtmCode", "TransType") VALUES (1, '17'), (2, '22'), (3, '13');
INSERT INTO "WTM4" ("WtmCode", "CondId", "opCode", "opValue") VALUES (1, 5, 3, '50000000');
INSERT INTO "WTM5" ("WtmCode", "QueryId", "CondId") VALUES (1, 1, 1);

-- Customers C0001-C0003, vendors V0001-V0002, one lead, one frozen customer.
INSERT INTO "OCRD" ("CardCode", "CardName", "CardType", "CardFName", "GroupCode", "Currency", "LicTradNum", "Phone1", "Cellular", "E_Mail",
    "ShipType", "IndustryC", "SlpCode", "Territory", "GroupNum", "ListNum", "CreditLine", "DebPayAcct", "DpmClear", "Series",
    "BillToDef", "ShipToDef", "CntctPrsn", "BankCode", "DflAccount", "BankCountr", "validFor", "frozenFor", "frozenFrom", "FrozenComm",
    "CreateDate", "U_Region", "QryGroup1", "QryGroup2", "Balance") VALUES
    ('C0001', 'Công ty TNHH Minh An', 'C', 'Minh An Co., Ltd', 101, 'VND', '0301111111', '028 3822 0001', '0901 000 001', 'muahang@minhan.local',
        1, 1, 1, 3, 2, 1, 200000000, '131100', '131200', 1, 'Trụ sở', 'Kho Thủ Đức', 'Nguyễn Thị Hoa', 'NHA', '0071000123456', 'VN', 'Y', 'N', NULL, NULL,
        '2026-02-10', 'MN', 'Y', 'N', 3790000),
    ('C0002', 'Công ty CP Sao Mai', 'C', 'Sao Mai JSC', 101, 'VND', '0102222222', '024 3936 0002', '0912 000 002', 'ketoan@saomai.local',
        2, 2, 2, 1, 3, 2, 500000000, '131100', '131200', 1, 'Trụ sở', 'Trụ sở', 'Trần Văn Minh', NULL, NULL, NULL, 'Y', 'N', NULL, NULL,
        '2026-03-15', 'MB', 'N', 'N', 5600000),
    ('C0003', 'Global Trading Pte. Ltd.', 'C', 'Global Trading Pte. Ltd.', 101, 'USD', 'SG201912345K', '+65 6123 0003', NULL, 'ap@globaltrading.local',
        1, 1, -1, NULL, 2, 4, 0, '131100', '131200', 1, 'Head office', NULL, NULL, 'FDB', '4400123456', 'US', 'Y', 'N', NULL, NULL,
        '2026-04-01', NULL, 'N', 'Y', 11154000),
    ('C0004', 'Cửa hàng Bình Minh (ngừng giao dịch)', 'C', NULL, 104, 'VND', '0303333333', NULL, NULL, NULL,
        NULL, NULL, -1, NULL, -1, 1, 0, '131100', NULL, 1, NULL, NULL, NULL, NULL, NULL, NULL, 'N', 'Y', '2026-06-01', 'Ngừng hợp tác',
        '2025-05-20', 'MN', 'N', 'N', 0),
    ('V0001', 'Công ty TNHH Vật tư Phương Nam', 'S', 'Phuong Nam Supplies', 102, 'VND', '0304444444', '028 3756 0004', '0933 000 004', 'banhang@phuongnam.local',
        2, 2, -1, NULL, 2, 3, 0, '331100', NULL, 2, 'Trụ sở', 'Trụ sở', 'Lê Quốc Huy', 'NHB', '1903000111222', 'VN', 'Y', 'N', NULL, NULL,
        '2026-01-20', 'MN', 'N', 'N', -33000000),
    ('V0002', 'Pacific Supplies Inc.', 'S', 'Pacific Supplies Inc.', 103, 'USD', '94-1234567', '+1 415 555 0102', NULL, 'sales@pacificsupplies.local',
        1, 2, -1, NULL, 3, 4, 0, '331100', NULL, 2, 'HQ', NULL, NULL, NULL, NULL, NULL, 'Y', 'N', NULL, NULL,
        '2026-05-05', NULL, 'N', 'N', -25350000),
    ('L0001', 'Anh Phạm Quang (khách tiềm năng)', 'L', NULL, 100, 'VND', NULL, NULL, '0977 000 005', NULL,
        NULL, NULL, 1, 3, -1, 1, 0, '131100', NULL, 3, NULL, NULL, NULL, NULL, NULL, NULL, 'Y', 'N', NULL, NULL,
        '2026-11-02', NULL, 'N', 'N', 0);
INSERT INTO "CRD1" ("CardCode", "Address", "AdresType", "LineNum", "Street", "StreetNo", "Block", "City", "County", "State", "Country", "ZipCode") VALUES
    ('C0001', 'Trụ sở', 'B', 0, 'Lê Lợi', '45', 'Phường Bến Nghé', 'Hồ Chí Minh', 'Quận 1', 'HCM', 'VN', '700000'),
    ('C0001', 'Trụ sở', 'S', 1, 'Lê Lợi', '45', 'Phường Bến Nghé', 'Hồ Chí Minh', 'Quận 1', 'HCM', 'VN', '700000'),
    ('C0001', 'Kho Thủ Đức', 'S', 2, 'Xa lộ Hà Nội', '120', 'Phường Hiệp Phú', 'Hồ Chí Minh', 'TP. Thủ Đức', 'HCM', 'VN', '700000'),
    ('C0002', 'Trụ sở', 'B', 0, 'Trần Hưng Đạo', '8', 'Phường Phan Chu Trinh', 'Hà Nội', 'Hoàn Kiếm', 'HN', 'VN', '100000'),
    ('C0002', 'Trụ sở', 'S', 1, 'Trần Hưng Đạo', '8', 'Phường Phan Chu Trinh', 'Hà Nội', 'Hoàn Kiếm', 'HN', 'VN', '100000'),
    ('C0003', 'Head office', 'B', 0, 'Robinson Road', '1', NULL, 'Singapore', NULL, NULL, 'SG', '068877'),
    ('V0001', 'Trụ sở', 'B', 0, 'Nguyễn Văn Linh', '300', 'Phường Tân Phong', 'Hồ Chí Minh', 'Quận 7', 'HCM', 'VN', '700000'),
    ('V0001', 'Trụ sở', 'S', 1, 'Nguyễn Văn Linh', '300', 'Phường Tân Phong', 'Hồ Chí Minh', 'Quận 7', 'HCM', 'VN', '700000'),
    ('V0002', 'HQ', 'B', 0, 'Market Street', '500', NULL, 'San Francisco', NULL, 'CA', 'US', '94105');
INSERT INTO "OCPR" ("CntctCode", "CardCode", "Name", "FirstName", "LastName", "Position", "Tel1", "Cellolar", "E_MailL", "Gender", "EmlGrpCode", "Active") VALUES
    (1, 'C0001', 'Nguyễn Thị Hoa', 'Hoa', 'Nguyễn Thị', 'Trưởng phòng mua hàng', '028 3822 0011', '0901 000 011', 'hoa@minhan.local', 'F', 'BH', 'Y'),
    (2, 'C0001', 'Phạm Văn Tài', 'Tài', 'Phạm Văn', 'Kế toán', '028 3822 0012', NULL, 'tai@minhan.local', 'M', 'KT', 'Y'),
    (3, 'C0002', 'Trần Văn Minh', 'Minh', 'Trần Văn', 'Giám đốc', '024 3936 0021', '0912 000 021', 'minh@saomai.local', 'M', NULL, 'Y'),
    (4, 'V0001', 'Lê Quốc Huy', 'Huy', 'Lê Quốc', 'Nhân viên kinh doanh', NULL, '0933 000 041', 'huy@phuongnam.local', 'M', NULL, 'Y'),
    (5, 'V0001', 'Đỗ Thu Hà', 'Hà', 'Đỗ Thu', 'Kế toán (đã nghỉ)', NULL, NULL, NULL, 'F', NULL, 'N');
INSERT INTO "OCRB" ("AbsEntry", "CardCode", "Country", "BankCode", "Account", "AcctName", "Branch", "SwiftNum", "City") VALUES
    (1, 'C0001', 'VN', 'NHA', '0071000123456', 'CONG TY TNHH MINH AN', 'Chi nhánh Sài Gòn', 'NHAVVNVX', 'Hồ Chí Minh'),
    (2, 'C0001', 'VN', 'NHB', '1903000999888', 'CONG TY TNHH MINH AN', 'Chi nhánh Quận 1', NULL, 'Hồ Chí Minh'),
    (3, 'C0003', 'US', 'FDB', '4400123456', 'GLOBAL TRADING PTE LTD', 'New York', 'FDBKUS33', 'New York'),
    (4, 'V0001', 'VN', 'NHB', '1903000111222', 'CONG TY TNHH VAT TU PHUONG NAM', 'Chi nhánh Quận 7', 'NHBBVNVX', 'Hồ Chí Minh');
INSERT INTO "CRD8" ("CardCode", "BPLId", "DisabledBP") VALUES
    ('C0001', 1, 'N'), ('C0001', 2, 'N'), ('C0002', 1, 'N'), ('C0002', 2, 'N'), ('C0003', 1, 'N'), ('C0004', 1, 'Y'),
    ('V0001', 1, 'N'), ('V0001', 2, 'N'), ('V0002', 1, 'N'), ('L0001', 1, 'N');

-- Items: A0001 plain, A0002 UoM group, B0001 batches, S0001 serials, SV001 service, X0001 inactive.
INSERT INTO "OITM" ("ItemCode", "ItemName", "FrgnName", "ItmsGrpCod", "UgpEntry", "InvntItem", "SellItem", "PrchseItem", "CodeBars",
    "FirmCode", "CardCode", "BuyUnitMsr", "NumInBuy", "PUoMEntry", "VatGroupPu", "SalUnitMsr", "NumInSale", "SUoMEntry", "VatGourpSa",
    "InvntryUom", "IUoMEntry", "EvalSystem", "DfltWH", "MinLevel", "ManBtchNum", "ManSerNum", "MngMethod", "OnHand", "IsCommited", "OnOrder",
    "validFor", "frozenFor", "Series", "CreateDate", "U_Origin", "QryGroup1", "UserText") VALUES
    ('A0001', 'Bút bi xanh', 'Blue ballpoint pen', 101, 1, 'Y', 'Y', 'Y', '8930000000011', -1, 'V0001', 'Cái', 1, 1, 'P10', 'Cái', 1, 1, 'S10',
        'Cái', 1, 'A', '01', 100, 'N', 'N', 'A', 300, 40, 0, 'Y', 'N', 5, '2026-01-10', 'VN', 'N', NULL),
    ('A0002', 'Giấy A4 70gsm', 'A4 paper 70gsm', 101, 2, 'Y', 'Y', 'Y', '8930000000028', -1, 'V0001', 'Thùng', 5, 4, 'P10', 'Ram', 1, 3, 'S10',
        'Ram', 3, 'A', '01', 20, 'N', 'N', 'A', 40, 10, 0, 'Y', 'N', 5, '2026-01-10', 'VN', 'N', NULL),
    ('B0001', 'Sữa tươi hộp 1L', 'Fresh milk 1L', 102, 3, 'Y', 'Y', 'Y', '8930000000035', 1, 'V0001', 'Thùng', 12, 4, 'P8', 'Hộp', 1, 2, 'S8',
        'Hộp', 2, 'F', '01', 50, 'Y', 'N', 'A', 310, 70, 200, 'Y', 'N', 5, '2026-01-12', 'VN', 'Y', 'Quản lý theo lô, xuất FEFO'),
    ('S0001', 'Máy khoan cầm tay 500W', 'Hand drill 500W', 104, 1, 'Y', 'Y', 'Y', '8930000000042', 2, 'V0002', 'Cái', 1, 1, 'P10', 'Cái', 1, 1, 'S10',
        'Cái', 1, 'A', '01', 0, 'N', 'Y', 'R', 3, 2, 0, 'Y', 'N', 5, '2026-02-01', 'JP', 'N', NULL),
    ('SV001', 'Phí vận chuyển', 'Delivery fee', 103, -1, 'N', 'Y', 'N', NULL, -1, NULL, NULL, 1, -1, 'P10', NULL, 1, -1, 'S10',
        NULL, -1, 'A', NULL, 0, 'N', 'N', 'A', 0, 0, 0, 'Y', 'N', 5, '2026-01-10', NULL, 'N', NULL),
    ('X0001', 'Bút chì (ngừng bán)', 'Pencil (discontinued)', 101, 1, 'Y', 'Y', 'Y', NULL, -1, NULL, 'Cái', 1, 1, 'P10', 'Cái', 1, 1, 'S10',
        'Cái', 1, 'A', '01', 0, 'N', 'N', 'A', 0, 0, 0, 'N', 'Y', 5, '2025-03-01', 'CN', 'N', NULL);
INSERT INTO "ITM1" ("ItemCode", "PriceList", "Price", "Currency")
SELECT i.code, l.list, CASE l.list WHEN 1 THEN i.price WHEN 2 THEN round(i.price * 0.9) WHEN 3 THEN round(i.price * 0.7) WHEN 4 THEN round(i.price::numeric / 25300, 2) ELSE 0 END,
       CASE l.list WHEN 4 THEN 'USD' ELSE 'VND' END
FROM (VALUES ('A0001', 5000), ('A0002', 60000), ('B0001', 30000), ('S0001', 1500000), ('SV001', 200000), ('X0001', 0)) AS i(code, price)
CROSS JOIN (VALUES (1), (2), (3), (4), (5)) AS l(list);

INSERT INTO "OWHS" ("WhsCode", "WhsName", "BinActivat", "DftBinAbs", "Inactive", "BPLid", "City") VALUES
    ('01', 'Kho tổng Hồ Chí Minh', 'Y', 2, 'N', 1, 'Hồ Chí Minh'),
    ('02', 'Kho Hà Nội', 'N', NULL, 'N', 2, 'Hà Nội'),
    ('99', 'Kho cũ (ngừng)', 'N', NULL, 'Y', 1, 'Hồ Chí Minh');
INSERT INTO "OBIN" ("AbsEntry", "BinCode", "WhsCode", "SL1Code", "SL2Code", "Disabled", "SysBin", "ReceiveBin", "RtrictType", "ItmRtrictT",
    "SpcItmCode", "SpcItmGrpC", "SngBatch", "MaxLevel", "Descr") VALUES
    (1, '01-SYSTEM-BIN-LOCATION', '01', NULL, NULL, 'N', 'Y', 'N', 0, 0, NULL, NULL, 'N', NULL, 'Vị trí hệ thống'),
    (2, '01-A-01', '01', 'A', '01', 'N', 'N', 'N', 0, 0, NULL, NULL, 'N', 1000, 'Kệ A tầng 1'),
    (3, '01-A-02', '01', 'A', '02', 'N', 'N', 'N', 0, 1, 'S0001', NULL, 'N', 20, 'Kệ A tầng 2: chỉ máy khoan'),
    (4, '01-B-01', '01', 'B', '01', 'N', 'N', 'Y', 0, 3, NULL, 102, 'Y', 500, 'Kệ B: thực phẩm, mỗi vị trí một lô'),
    (5, '01-C-01', '01', 'C', '01', 'Y', 'N', 'N', 1, 0, NULL, NULL, 'N', NULL, 'Kệ C (khóa)');
INSERT INTO "OITW" ("ItemCode", "WhsCode", "OnHand", "IsCommited", "OnOrder") VALUES
    ('A0001', '01', 300, 40, 0), ('A0001', '02', 0, 0, 0), ('A0002', '01', 40, 10, 0), ('A0002', '02', 0, 0, 0),
    ('B0001', '01', 260, 70, 200), ('B0001', '02', 50, 0, 0), ('S0001', '01', 2, 2, 0), ('S0001', '02', 1, 0, 0),
    ('X0001', '01', 0, 0, 0);

INSERT INTO "OBTN" ("AbsEntry", "ItemCode", "SysNumber", "DistNumber", "MnfSerial", "LotNumber", "ExpDate", "MnfDate", "InDate", "Status", "ItemName") VALUES
    (1, 'B0001', 1, 'LOT2026-001', 'MF-0901', NULL, '2027-03-31', '2026-09-01', '2026-10-15', '0', 'Sữa tươi hộp 1L'),
    (2, 'B0001', 2, 'LOT2026-002', 'MF-1001', NULL, '2027-06-30', '2026-10-01', '2026-10-20', '0', 'Sữa tươi hộp 1L'),
    (3, 'B0001', 3, 'LOT2025-009', 'MF-0612', NULL, '2026-12-31', '2025-06-12', '2025-07-01', '0', 'Sữa tươi hộp 1L'),
    (4, 'B0001', 4, 'LOT2025-003', 'MF-0301', NULL, '2026-09-30', '2025-03-01', '2025-04-01', '2', 'Sữa tươi hộp 1L');
INSERT INTO "OBTQ" ("AbsEntry", "ItemCode", "SysNumber", "WhsCode", "Quantity", "CommitQty", "MdAbsEntry") VALUES
    (1, 'B0001', 1, '01', 80, 20, 1), (2, 'B0001', 2, '01', 150, 50, 2), (3, 'B0001', 3, '01', 30, 0, 3), (4, 'B0001', 2, '02', 50, 0, 2),
    (5, 'B0001', 4, '01', 0, 0, 4);
INSERT INTO "OSRN" ("AbsEntry", "ItemCode", "SysNumber", "DistNumber", "MnfSerial", "ExpDate", "MnfDate", "InDate", "Status", "ItemName") VALUES
    (1, 'S0001', 1, 'SN-0001', 'MK26-1001', NULL, '2026-08-01', '2026-10-05', '0', 'Máy khoan cầm tay 500W'),
    (2, 'S0001', 2, 'SN-0002', 'MK26-1002', NULL, '2026-08-01', '2026-10-05', '0', 'Máy khoan cầm tay 500W'),
    (3, 'S0001', 3, 'SN-0003', 'MK26-1003', NULL, '2026-08-01', '2026-10-05', '0', 'Máy khoan cầm tay 500W'),
    (4, 'S0001', 4, 'SN-0004', 'MK26-1004', NULL, '2026-08-01', '2026-10-05', '0', 'Máy khoan cầm tay 500W'),
    (5, 'S0001', 5, 'SN-0005', 'MK26-1005', NULL, '2026-08-01', '2026-10-05', '0', 'Máy khoan cầm tay 500W');
INSERT INTO "OSRQ" ("AbsEntry", "ItemCode", "SysNumber", "WhsCode", "Quantity", "CommitQty", "MdAbsEntry") VALUES
    (1, 'S0001', 1, '01', 0, 0, 1), (2, 'S0001', 2, '01', 0, 0, 2), (3, 'S0001', 3, '01', 1, 1, 3), (4, 'S0001', 4, '01', 1, 1, 4),
    (5, 'S0001', 5, '02', 1, 0, 5);
INSERT INTO "OIBQ" ("AbsEntry", "ItemCode", "BinAbs", "WhsCode", "OnHandQty") VALUES
    (1, 'A0001', 2, '01', 300), (2, 'A0002', 2, '01', 40), (3, 'B0001', 2, '01', 100), (4, 'B0001', 4, '01', 160), (5, 'S0001', 3, '01', 2),
    (6, 'A0001', 1, '01', 0);
INSERT INTO "OBBQ" ("AbsEntry", "ItemCode", "BinAbs", "SnBMDAbs", "WhsCode", "OnHandQty") VALUES
    (1, 'B0001', 2, 1, '01', 80), (2, 'B0001', 2, 3, '01', 20), (3, 'B0001', 4, 2, '01', 150), (4, 'B0001', 4, 3, '01', 10);
INSERT INTO "OSBQ" ("AbsEntry", "ItemCode", "BinAbs", "SnBMDAbs", "WhsCode", "OnHandQty") VALUES
    (1, 'S0001', 3, 3, '01', 1), (2, 'S0001', 3, 4, '01', 1), (3, 'S0001', 3, 1, '01', 0);

-- Sales orders: 1, 2 and 4 open (1 partly delivered), 3 closed.
INSERT INTO "ORDR" ("DocEntry", "DocNum", "Series", "DocStatus", "DocDate", "DocDueDate", "TaxDate", "CardCode", "CardName", "NumAtCard",
    "DocCur", "DocRate", "DocTotal", "DocTotalFC", "VatSum", "SlpCode", "BPLId", "BPLName", "OwnerCode", "GroupNum", "CntctCode", "Comments",
    "ShipToCode", "PayToCode", "Address", "Address2", "JrnlMemo", "Project", "CreateDate", "UpdateDate", "UserSign") VALUES
    (1, 1, 15, 'O', '2026-12-01', '2026-12-15', '2026-12-01', 'C0001', 'Công ty TNHH Minh An', 'PO-MA-2601', 'VND', 1, 1210000, 0, 110000, 1, 1,
        'Trụ sở Hồ Chí Minh', 1, 2, 1, 'Giao trước 15/12', 'Kho Thủ Đức', 'Trụ sở', '45 Lê Lợi, Quận 1', '120 Xa lộ Hà Nội, TP. Thủ Đức',
        'Đơn bán hàng - C0001', 'PRJ01', '2026-12-01', '2026-12-08', 3),
    (2, 2, 15, 'O', '2026-12-05', '2026-12-20', '2026-12-05', 'C0002', 'Công ty CP Sao Mai', 'SM-778', 'VND', 1, 3960000, 0, 360000, 2, 2,
        'Chi nhánh Hà Nội', 2, 3, 3, NULL, 'Trụ sở', 'Trụ sở', '8 Trần Hưng Đạo, Hoàn Kiếm', '8 Trần Hưng Đạo, Hoàn Kiếm',
        'Đơn bán hàng - C0002', NULL, '2026-12-05', '2026-12-09', 3),
    (3, 3, 15, 'C', '2026-11-20', '2026-11-30', '2026-11-20', 'C0003', 'Global Trading Pte. Ltd.', 'GT-PO-5521', 'USD', 25330, 5572600, 220, 0, -1, 1,
        'Trụ sở Hồ Chí Minh', 1, 2, NULL, 'Xuất khẩu', NULL, 'Head office', NULL, '1 Robinson Road, Singapore',
        'Đơn bán hàng - C0003', NULL, '2026-11-20', '2026-11-28', 1),
    (4, 4, 15, 'O', '2026-12-10', '2026-12-24', '2026-12-10', 'C0001', 'Công ty TNHH Minh An', 'PO-MA-2604', 'VND', 1, 1620000, 0, 120000, 1, 1,
        'Trụ sở Hồ Chí Minh', 1, 2, 1, NULL, 'Trụ sở', 'Trụ sở', '45 Lê Lợi, Quận 1', '45 Lê Lợi, Quận 1',
        'Đơn bán hàng - C0001', NULL, '2026-12-10', '2026-12-10', 3);
INSERT INTO "RDR1" ("DocEntry", "LineNum", "VisOrder", "LineStatus", "ItemCode", "Dscription", "Quantity", "OpenQty", "PriceBefDi", "Price",
    "WhsCode", "unitMsr", "UomCode", "UomEntry", "NumPerMsr", "VatGroup", "VatPrcnt", "ShipDate", "OcrCode", "OcrCode2", "AcctCode", "SlpCode",
    "PriceAfVAT", "Currency", "Rate", "LineTotal", "TotalFrgn", "Project", "FreeTxt") VALUES
    (1, 0, 0, 'O', 'A0001', 'Bút bi xanh', 100, 40, 5000, 5000, '01', 'Cái', 'CAI', 1, 1, 'S10', 10, '2026-12-15', 'KD', 'MN', '511100', 1,
        5500, 'VND', 0, 500000, 0, 'PRJ01', NULL),
    (1, 1, 1, 'C', 'B0001', 'Sữa tươi hộp 1L', 20, 0, 30000, 30000, '01', 'Hộp', 'HOP', 2, 1, 'S8', 8, '2026-12-15', 'KD', 'MN', '511100', 1,
        32400, 'VND', 0, 600000, 0, 'PRJ01', 'Hạn dùng còn trên 3 tháng'),
    (2, 0, 0, 'C', 'S0001', 'Máy khoan cầm tay 500W', 2, 0, 1500000, 1500000, '01', 'Cái', 'CAI', 1, 1, 'S10', 10, '2026-12-20', 'KD', 'MB', '511100', 2,
        1650000, 'VND', 0, 3000000, 0, NULL, NULL),
    (2, 1, 1, 'O', 'A0002', 'Giấy A4 70gsm', 10, 10, 60000, 60000, '02', 'Ram', 'RAM', 3, 1, 'S10', 10, '2026-12-20', 'KD', 'MB', '511100', 2,
        66000, 'VND', 0, 600000, 0, NULL, NULL),
    (3, 0, 0, 'C', 'A0001', 'Bút bi xanh', 1000, 0, 0.2, 0.2, '01', 'Cái', 'CAI', 1, 1, 'S0', 0, '2026-11-30', 'KD', NULL, '511100', -1,
        0.2, 'USD', 25330, 5066000, 200, NULL, NULL),
    (3, 1, 1, 'C', 'SV001', 'Phí vận chuyển', 1, 0, 20, 20, NULL, NULL, 'Manual', -1, 1, 'S0', 0, '2026-11-30', 'KD', NULL, '511100', -1,
        20, 'USD', 25330, 506600, 20, NULL, NULL),
    (4, 0, 0, 'O', 'B0001', 'Sữa tươi hộp 1L', 50, 50, 30000, 30000, '01', 'Hộp', 'HOP', 2, 1, 'S8', 8, '2026-12-24', 'KD', 'MN', '511100', 1,
        32400, 'VND', 0, 1500000, 0, NULL, NULL);

-- Deliveries: 1 from order 1 (A0001 60, B0001 20 of LOT2026-001), 2 from order 2 (S0001 SN-0001, SN-0002).
INSERT INTO "ODLN" ("DocEntry", "DocNum", "Series", "DocStatus", "DocDate", "DocDueDate", "TaxDate", "CardCode", "CardName", "NumAtCard",
    "DocCur", "DocRate", "DocTotal", "VatSum", "SlpCode", "BPLId", "OwnerCode", "GroupNum", "CntctCode", "ShipToCode", "PayToCode", "Address", "Address2",
    "JrnlMemo", "CreateDate", "UpdateDate", "UserSign") VALUES
    (1, 1, 13, 'O', '2026-12-08', '2026-12-08', '2026-12-08', 'C0001', 'Công ty TNHH Minh An', 'PO-MA-2601', 'VND', 1, 978000, 78000, 1, 1, 1, 2, 1,
        'Kho Thủ Đức', 'Trụ sở', '45 Lê Lợi, Quận 1', '120 Xa lộ Hà Nội, TP. Thủ Đức', 'Giao hàng - C0001', '2026-12-08', '2026-12-08', 3),
    (2, 2, 13, 'O', '2026-12-09', '2026-12-09', '2026-12-09', 'C0002', 'Công ty CP Sao Mai', 'SM-778', 'VND', 1, 3300000, 300000, 2, 1, 2, 3, 3,
        'Trụ sở', 'Trụ sở', '8 Trần Hưng Đạo, Hoàn Kiếm', '8 Trần Hưng Đạo, Hoàn Kiếm', 'Giao hàng - C0002', '2026-12-09', '2026-12-09', 3);
INSERT INTO "DLN1" ("DocEntry", "LineNum", "VisOrder", "LineStatus", "ItemCode", "Dscription", "Quantity", "OpenQty", "PriceBefDi", "Price",
    "WhsCode", "unitMsr", "UomCode", "UomEntry", "NumPerMsr", "VatGroup", "VatPrcnt", "BaseType", "BaseEntry", "BaseLine", "BaseRef", "OcrCode",
    "AcctCode", "SlpCode", "PriceAfVAT", "Currency", "LineTotal", "Project") VALUES
    (1, 0, 0, 'O', 'A0001', 'Bút bi xanh', 60, 60, 5000, 5000, '01', 'Cái', 'CAI', 1, 1, 'S10', 10, 17, 1, 0, '1', 'KD', '511100', 1, 5500, 'VND', 300000, 'PRJ01'),
    (1, 1, 1, 'O', 'B0001', 'Sữa tươi hộp 1L', 20, 20, 30000, 30000, '01', 'Hộp', 'HOP', 2, 1, 'S8', 8, 17, 1, 1, '1', 'KD', '511100', 1, 32400, 'VND', 600000, 'PRJ01'),
    (2, 0, 0, 'O', 'S0001', 'Máy khoan cầm tay 500W', 2, 2, 1500000, 1500000, '01', 'Cái', 'CAI', 1, 1, 'S10', 10, 17, 2, 0, '2', 'KD', '511100', 2, 1650000, 'VND', 3000000, NULL);

-- A/R invoices: 1-3 open (2 in two installments, 3 in USD), 4 paid.
INSERT INTO "OINV" ("DocEntry", "DocNum", "Series", "DocStatus", "DocDate", "DocDueDate", "TaxDate", "CardCode", "CardName", "NumAtCard",
    "DocCur", "DocRate", "DocTotal", "DocTotalFC", "VatSum", "PaidToDate", "PaidFC", "SlpCode", "BPLId", "GroupNum", "CntctCode", "Comments",
    "JrnlMemo", "CtlAccount", "Ref2", "CreateDate", "UpdateDate", "UserSign", "U_Note") VALUES
    (1, 1, 10, 'O', '2026-11-10', '2026-12-10', '2026-11-10', 'C0001', 'Công ty TNHH Minh An', 'PO-MA-2590', 'VND', 1, 2200000, 0, 200000, 0, 0,
        1, 1, 2, 1, NULL, 'Hóa đơn bán hàng - C0001', '131100', 'HD0000101', '2026-11-10', '2026-11-10', 2, NULL),
    (2, 2, 10, 'O', '2026-11-25', '2027-01-24', '2026-11-25', 'C0002', 'Công ty CP Sao Mai', 'SM-760', 'VND', 1, 6600000, 0, 600000, 1000000, 0,
        2, 2, 3, 3, 'Thanh toán 2 đợt', 'Hóa đơn bán hàng - C0002', '131100', 'HD0000102', '2026-11-25', '2026-12-01', 2, 'Khách xin trả 2 lần'),
    (3, 3, 10, 'O', '2026-12-02', '2027-01-01', '2026-12-02', 'C0003', 'Global Trading Pte. Ltd.', 'GT-INV-88', 'USD', 25350, 11154000, 440, 0, 0, 0,
        -1, 1, 2, NULL, 'Xuất khẩu', 'Hóa đơn bán hàng - C0003', '131100', 'HD0000103', '2026-12-02', '2026-12-02', 2, NULL),
    (4, 4, 10, 'C', '2026-10-05', '2026-11-04', '2026-10-05', 'C0001', 'Công ty TNHH Minh An', 'PO-MA-2570', 'VND', 1, 1100000, 0, 100000, 1100000, 0,
        1, 1, 2, 1, NULL, 'Hóa đơn bán hàng - C0001', '131100', 'HD0000098', '2026-10-05', '2026-10-20', 2, NULL);
INSERT INTO "INV1" ("DocEntry", "LineNum", "VisOrder", "LineStatus", "ItemCode", "Dscription", "Quantity", "OpenQty", "PriceBefDi", "Price",
    "WhsCode", "unitMsr", "UomCode", "UomEntry", "VatGroup", "VatPrcnt", "OcrCode", "AcctCode", "SlpCode", "PriceAfVAT", "Currency", "Rate",
    "LineTotal", "TotalFrgn", "U_Note") VALUES
    (1, 0, 0, 'O', 'A0001', 'Bút bi xanh', 400, 400, 5000, 5000, '01', 'Cái', 'CAI', 1, 'S10', 10, 'KD', '511100', 1, 5500, 'VND', 0, 2000000, 0, NULL),
    (2, 0, 0, 'O', 'S0001', 'Máy khoan cầm tay 500W', 4, 4, 1500000, 1500000, '01', 'Cái', 'CAI', 1, 'S10', 10, 'KD', '511100', 2, 1650000, 'VND', 0, 6000000, 0, 'Bảo hành 12 tháng'),
    (3, 0, 0, 'O', 'A0002', 'Giấy A4 70gsm', 200, 200, 2.2, 2.2, '01', 'Ram', 'RAM', 3, 'S0', 0, 'KD', '511100', -1, 2.2, 'USD', 25350, 11154000, 440, NULL),
    (4, 0, 0, 'C', 'A0001', 'Bút bi xanh', 200, 0, 5000, 5000, '01', 'Cái', 'CAI', 1, 'S10', 10, 'KD', '511100', 1, 5500, 'VND', 0, 1000000, 0, NULL);
INSERT INTO "INV6" ("DocEntry", "InstlmntID", "DueDate", "InstPrcnt", "InsTotal", "InsTotalFC", "PaidToDate", "PaidFC", "Status") VALUES
    (1, 1, '2026-12-10', 100, 2200000, 0, 0, 0, 'O'),
    (2, 1, '2026-12-25', 50, 3300000, 0, 1000000, 0, 'O'),
    (2, 2, '2027-01-24', 50, 3300000, 0, 0, 0, 'O'),
    (3, 1, '2027-01-01', 100, 11154000, 440, 0, 0, 'O'),
    (4, 1, '2026-11-04', 100, 1100000, 0, 1100000, 0, 'C');

-- A/R credit note, A/R down payment, A/P invoices (one in USD), purchase order, quotation, draft.
INSERT INTO "ORIN" ("DocEntry", "DocNum", "Series", "DocDate", "DocDueDate", "TaxDate", "CardCode", "CardName", "NumAtCard", "DocCur", "DocTotal",
    "VatSum", "SlpCode", "BPLId", "JrnlMemo", "CreateDate") VALUES
    (1, 1, 12, '2026-12-03', '2026-12-03', '2026-12-03', 'C0001', 'Công ty TNHH Minh An', 'TL-MA-01', 'VND', 220000, 20000, 1, 1, 'Hàng trả lại - C0001', '2026-12-03');
INSERT INTO "RIN1" ("DocEntry", "LineNum", "VisOrder", "ItemCode", "Dscription", "Quantity", "OpenQty", "PriceBefDi", "Price", "WhsCode", "VatGroup",
    "VatPrcnt", "AcctCode", "Currency", "LineTotal") VALUES
    (1, 0, 0, 'A0001', 'Bút bi xanh', 40, 40, 5000, 5000, '01', 'S10', 10, '511100', 'VND', 200000);
INSERT INTO "RIN6" ("DocEntry", "InstlmntID", "DueDate", "InsTotal", "Status") VALUES (1, 1, '2026-12-03', 220000, 'O');

INSERT INTO "ODPI" ("DocEntry", "DocNum", "Series", "DocDate", "DocDueDate", "TaxDate", "CardCode", "CardName", "NumAtCard", "DocCur", "DocTotal",
    "VatSum", "DpmPrcnt", "SlpCode", "BPLId", "JrnlMemo", "CreateDate") VALUES
    (1, 1, 23, '2026-12-06', '2026-12-13', '2026-12-06', 'C0002', 'Công ty CP Sao Mai', 'SM-790', 'VND', 1100000, 100000, 25, 2, 2, 'Hóa đơn đặt cọc - C0002', '2026-12-06');
INSERT INTO "DPI1" ("DocEntry", "LineNum", "VisOrder", "ItemCode", "Dscription", "Quantity", "OpenQty", "PriceBefDi", "Price", "WhsCode", "VatGroup",
    "VatPrcnt", "AcctCode", "Currency", "LineTotal") VALUES
    (1, 0, 0, 'S0001', 'Máy khoan cầm tay 500W (đặt cọc)', 1, 1, 1000000, 1000000, '02', 'S10', 10, '131200', 'VND', 1000000);
INSERT INTO "DPI6" ("DocEntry", "InstlmntID", "DueDate", "InsTotal", "Status") VALUES (1, 1, '2026-12-13', 1100000, 'O');

INSERT INTO "OPCH" ("DocEntry", "DocNum", "Series", "DocDate", "DocDueDate", "TaxDate", "CardCode", "CardName", "NumAtCard", "DocCur", "DocRate",
    "DocTotal", "DocTotalFC", "VatSum", "BPLId", "JrnlMemo", "CtlAccount", "CreateDate") VALUES
    (1, 1, 16, '2026-11-28', '2026-12-28', '2026-11-28', 'V0001', 'Công ty TNHH Vật tư Phương Nam', 'PN-0012345', 'VND', 1, 33000000, 0, 3000000, 1,
        'Hóa đơn mua hàng - V0001', '331100', '2026-11-28'),
    (2, 2, 16, '2026-12-04', '2027-01-03', '2026-12-04', 'V0002', 'Pacific Supplies Inc.', 'PS-INV-3301', 'USD', 25350, 25350000, 1000, 0, 1,
        'Hóa đơn mua hàng - V0002', '331100', '2026-12-04');
INSERT INTO "PCH1" ("DocEntry", "LineNum", "VisOrder", "ItemCode", "Dscription", "Quantity", "OpenQty", "PriceBefDi", "Price", "WhsCode", "VatGroup",
    "VatPrcnt", "AcctCode", "Currency", "Rate", "LineTotal", "TotalFrgn") VALUES
    (1, 0, 0, 'B0001', 'Sữa tươi hộp 1L', 1000, 1000, 25000, 25000, '01', 'P10', 10, '156100', 'VND', 0, 25000000, 0),
    (1, 1, 1, 'A0001', 'Bút bi xanh', 1600, 1600, 3125, 3125, '01', 'P10', 10, '156100', 'VND', 0, 5000000, 0),
    (2, 0, 0, 'S0001', 'Máy khoan cầm tay 500W', 25, 25, 40, 40, '01', 'P10', 0, '156100', 'USD', 25350, 25350000, 1000);
INSERT INTO "PCH6" ("DocEntry", "InstlmntID", "DueDate", "InsTotal", "InsTotalFC", "PaidToDate", "PaidFC", "Status") VALUES
    (1, 1, '2026-12-28', 33000000, 0, 0, 0, 'O'),
    (2, 1, '2027-01-03', 25350000, 1000, 0, 0, 'O');

INSERT INTO "OPOR" ("DocEntry", "DocNum", "Series", "DocDate", "DocDueDate", "TaxDate", "CardCode", "CardName", "NumAtCard", "DocCur", "DocTotal",
    "VatSum", "BPLId", "JrnlMemo", "CreateDate") VALUES
    (1, 1, 20, '2026-12-07', '2026-12-21', '2026-12-07', 'V0001', 'Công ty TNHH Vật tư Phương Nam', NULL, 'VND', 5500000, 500000, 1, 'Đơn mua hàng - V0001', '2026-12-07');
INSERT INTO "POR1" ("DocEntry", "LineNum", "VisOrder", "ItemCode", "Dscription", "Quantity", "OpenQty", "PriceBefDi", "Price", "WhsCode", "unitMsr",
    "UomCode", "UomEntry", "NumPerMsr", "VatGroup", "VatPrcnt", "AcctCode", "Currency", "LineTotal") VALUES
    (1, 0, 0, 'B0001', 'Sữa tươi hộp 1L', 200, 200, 25000, 25000, '01', 'Hộp', 'HOP', 2, 1, 'P10', 10, '156100', 'VND', 5000000);

INSERT INTO "OQUT" ("DocEntry", "DocNum", "Series", "DocDate", "DocDueDate", "TaxDate", "CardCode", "CardName", "DocCur", "DocTotal", "VatSum",
    "SlpCode", "BPLId", "CreateDate") VALUES
    (1, 1, 21, '2026-12-11', '2026-12-31', '2026-12-11', 'L0001', 'Anh Phạm Quang (khách tiềm năng)', 'VND', 1650000, 150000, 1, 1, '2026-12-11');
INSERT INTO "QUT1" ("DocEntry", "LineNum", "VisOrder", "ItemCode", "Dscription", "Quantity", "OpenQty", "PriceBefDi", "Price", "WhsCode", "VatGroup",
    "VatPrcnt", "Currency", "LineTotal") VALUES
    (1, 0, 0, 'S0001', 'Máy khoan cầm tay 500W', 1, 1, 1500000, 1500000, '01', 'S10', 10, 'VND', 1500000);

INSERT INTO "ODRF" ("DocEntry", "DocNum", "Series", "ObjType", "DocDate", "DocDueDate", "TaxDate", "CardCode", "CardName", "NumAtCard", "DocCur",
    "DocTotal", "VatSum", "SlpCode", "BPLId", "WddStatus", "CreateDate") VALUES
    (1, 1, 10, '13', '2026-12-12', '2027-01-11', '2026-12-12', 'C0002', 'Công ty CP Sao Mai', 'SM-801', 'VND', 660000, 60000, 2, 2, 'W', '2026-12-12');
INSERT INTO "DRF1" ("DocEntry", "LineNum", "VisOrder", "ObjType", "ItemCode", "Dscription", "Quantity", "OpenQty", "PriceBefDi", "Price", "WhsCode",
    "VatGroup", "VatPrcnt", "Currency", "LineTotal") VALUES
    (1, 0, 0, '13', 'A0002', 'Giấy A4 70gsm', 10, 10, 60000, 60000, '02', 'S10', 10, 'VND', 600000);

-- Goods receipt PO that brought the batches in, goods receipt that brought the serials in.
INSERT INTO "OPDN" ("DocEntry", "DocNum", "Series", "DocStatus", "DocDate", "DocDueDate", "TaxDate", "CardCode", "CardName", "DocCur", "DocTotal",
    "BPLId", "CreateDate") VALUES
    (1, 1, 18, 'C', '2026-10-15', '2026-10-15', '2026-10-15', 'V0001', 'Công ty TNHH Vật tư Phương Nam', 'VND', 6600000, 1, '2026-10-15');
INSERT INTO "PDN1" ("DocEntry", "LineNum", "VisOrder", "LineStatus", "ItemCode", "Dscription", "Quantity", "OpenQty", "PriceBefDi", "Price", "WhsCode",
    "VatGroup", "Currency", "LineTotal") VALUES
    (1, 0, 0, 'C', 'B0001', 'Sữa tươi hộp 1L', 100, 0, 25000, 25000, '01', 'P10', 'VND', 2500000),
    (1, 1, 1, 'C', 'B0001', 'Sữa tươi hộp 1L', 140, 0, 25000, 25000, '01', 'P10', 'VND', 3500000);
INSERT INTO "OIGN" ("DocEntry", "DocNum", "Series", "DocStatus", "DocDate", "DocDueDate", "TaxDate", "DocCur", "DocTotal", "BPLId", "Comments", "CreateDate") VALUES
    (1, 1, 25, 'C', '2026-10-05', '2026-10-05', '2026-10-05', 'VND', 5000000, 1, 'Nhập máy khoan tồn đầu', '2026-10-05');
INSERT INTO "IGN1" ("DocEntry", "LineNum", "VisOrder", "LineStatus", "ItemCode", "Dscription", "Quantity", "OpenQty", "Price", "WhsCode", "AcctCode",
    "Currency", "LineTotal") VALUES
    (1, 0, 0, 'C', 'S0001', 'Máy khoan cầm tay 500W', 5, 0, 1000000, '01', '156100', 'VND', 5000000);

-- Batch / serial log of those documents (out is negative).
INSERT INTO "OITL" ("LogEntry", "ItemCode", "ItemName", "DocEntry", "DocLine", "DocType", "DocNum", "DocDate", "LocCode", "DocQty", "StockEff", "BaseType",
    "BaseEntry", "BaseLine", "CreateDate") VALUES
    (1, 'S0001', 'Máy khoan cầm tay 500W', 1, 0, 59, 1, '2026-10-05', '01', 5, 1, -1, NULL, NULL, '2026-10-05'),
    (2, 'B0001', 'Sữa tươi hộp 1L', 1, 0, 20, 1, '2026-10-15', '01', 100, 1, -1, NULL, NULL, '2026-10-15'),
    (3, 'B0001', 'Sữa tươi hộp 1L', 1, 1, 20, 1, '2026-10-15', '01', 140, 1, -1, NULL, NULL, '2026-10-15'),
    (4, 'B0001', 'Sữa tươi hộp 1L', 1, 1, 15, 1, '2026-12-08', '01', -20, 1, 17, 1, 1, '2026-12-08'),
    (5, 'S0001', 'Máy khoan cầm tay 500W', 2, 0, 15, 2, '2026-12-09', '01', -2, 1, 17, 2, 0, '2026-12-09');
INSERT INTO "ITL1" ("LogEntry", "ItemCode", "SysNumber", "Quantity", "MdAbsEntry") VALUES
    (1, 'S0001', 1, 1, 1), (1, 'S0001', 2, 1, 2), (1, 'S0001', 3, 1, 3), (1, 'S0001', 4, 1, 4), (1, 'S0001', 5, 1, 5),
    (2, 'B0001', 1, 100, 1),
    (3, 'B0001', 2, 140, 2),
    (4, 'B0001', 1, -20, 1),
    (5, 'S0001', 1, -1, 1), (5, 'S0001', 2, -1, 2);
INSERT INTO "OINM" ("TransNum", "TransType", "CreatedBy", "BASE_REF", "DocLineNum", "DocDate", "ItemCode", "Warehouse", "InQty", "OutQty", "Price", "Currency", "CardCode") VALUES
    (1, 59, 1, '1', 0, '2026-10-05', 'S0001', '01', 5, 0, 1000000, 'VND', NULL),
    (2, 20, 1, '1', 0, '2026-10-15', 'B0001', '01', 100, 0, 25000, 'VND', 'V0001'),
    (3, 20, 1, '1', 1, '2026-10-15', 'B0001', '01', 140, 0, 25000, 'VND', 'V0001'),
    (4, 15, 1, '1', 0, '2026-12-08', 'A0001', '01', 0, 60, 5000, 'VND', 'C0001'),
    (5, 15, 1, '1', 1, '2026-12-08', 'B0001', '01', 0, 20, 30000, 'VND', 'C0001'),
    (6, 15, 2, '2', 0, '2026-12-09', 'S0001', '01', 0, 2, 1500000, 'VND', 'C0002');

-- Manual journal entries with partner lines still open (TransType 30), and journal vouchers.
INSERT INTO "OJDT" ("TransId", "Number", "Series", "TransType", "RefDate", "DueDate", "TaxDate", "Ref1", "Ref2", "Memo", "LocTotal", "BPLId", "CreateDate") VALUES
    (1, 1, 27, '30', '2026-12-09', '2026-12-31', '2026-12-09', 'PT-MA-01', NULL, 'Phí phạt chậm giao - C0001', 500000, 1, '2026-12-09'),
    (2, 2, 27, '30', '2026-12-11', '2027-01-10', '2026-12-11', 'DC-PN-01', NULL, 'Điều chỉnh công nợ - V0001', 1200000, 1, '2026-12-11');
INSERT INTO "JDT1" ("TransId", "Line_ID", "Account", "ShortName", "TransType", "RefDate", "DueDate", "Debit", "Credit", "FCCurrency", "FCDebit", "FCCredit",
    "BalDueDeb", "BalDueCred", "BalFcDeb", "BalFcCred", "BPLId", "LineMemo") VALUES
    (1, 0, '131100', 'C0001', '30', '2026-12-09', '2026-12-31', 500000, 0, NULL, 0, 0, 500000, 0, 0, 0, 1, 'Phí phạt chậm giao'),
    (1, 1, '711000', '711000', '30', '2026-12-09', '2026-12-31', 0, 500000, NULL, 0, 0, 0, 0, 0, 0, 1, 'Phí phạt chậm giao'),
    (2, 0, '641000', '641000', '30', '2026-12-11', '2027-01-10', 1200000, 0, NULL, 0, 0, 0, 0, 0, 0, 1, 'Điều chỉnh công nợ'),
    (2, 1, '331100', 'V0001', '30', '2026-12-11', '2027-01-10', 0, 1200000, NULL, 0, 0, 0, 1200000, 0, 0, 1, 'Điều chỉnh công nợ');
INSERT INTO "OBTF" ("BatchNum", "TransId", "RefDate", "DueDate", "Memo", "Ref1", "LocTotal", "BtfStatus", "CreateDate") VALUES
    (1, 1, '2026-12-01', '2026-12-01', 'Phân bổ chi phí tháng 11', 'JV-2611', 15000000, 'O', '2026-12-01'),
    (1, 2, '2026-12-01', '2026-12-01', 'Phân bổ chi phí tháng 11', 'JV-2611', 8000000, 'O', '2026-12-01'),
    (2, 3, '2026-12-10', '2026-12-10', 'Trích trước lương tháng 12', 'JV-2612', 120000000, 'O', '2026-12-10');

-- Rows the Service Layer stand-in holds under the same keys (stubs/ServiceLayer/Data/seed.json, SBODEMOVN):
-- sales orders 5-7 and A/R invoices 5-6 (the orders before them there mirror 3-4 here; its A/R invoices 1-4,
-- credit note, down payment, A/P invoices and journal entries 1-2 mirror those above), a batch with the
-- nearest expiry in bin 01-B-01 and two free serials in bin 01-A-02.
INSERT INTO "ORDR" ("DocEntry", "DocNum", "Series", "DocStatus", "DocDate", "DocDueDate", "TaxDate", "CardCode", "CardName", "NumAtCard",
    "DocCur", "DocRate", "DocTotal", "DocTotalFC", "VatSum", "SlpCode", "BPLId", "BPLName", "OwnerCode", "GroupNum", "CntctCode", "Comments",
    "ShipToCode", "PayToCode", "Address", "Address2", "JrnlMemo", "Project", "CreateDate", "UpdateDate", "UserSign") VALUES
    (5, 5, 15, 'O', '2026-12-11', '2026-12-21', '2026-12-11', 'C0001', 'Công ty TNHH Minh An', 'PO-MA-2605', 'VND', 1, 495000, 0, 45000, 1, 2,
        'Chi nhánh Hà Nội', 1, 2, 1, NULL, 'Trụ sở', 'Trụ sở', '45 Lê Lợi, Quận 1', '45 Lê Lợi, Quận 1',
        'Đơn bán hàng - C0001', NULL, '2026-12-11', '2026-12-11', 3),
    (6, 6, 15, 'O', '2026-12-11', '2026-12-21', '2026-12-11', 'C0002', 'Công ty CP Sao Mai', 'SM-812', 'VND', 1, 528000, 0, 48000, 2, 2,
        'Chi nhánh Hà Nội', 2, 3, 3, NULL, 'Trụ sở', 'Trụ sở', '8 Trần Hưng Đạo, Hoàn Kiếm', '8 Trần Hưng Đạo, Hoàn Kiếm',
        'Đơn bán hàng - C0002', NULL, '2026-12-11', '2026-12-11', 3),
    (7, 7, 15, 'O', '2026-12-12', '2026-12-22', '2026-12-12', 'C0001', 'Công ty TNHH Minh An', 'PO-MA-2607', 'VND', 1, 4596000, 0, 396000, 1, 1,
        'Trụ sở Hồ Chí Minh', 1, 2, 1, 'Giao kèm máy khoan', 'Kho Thủ Đức', 'Trụ sở', '45 Lê Lợi, Quận 1', '120 Xa lộ Hà Nội, TP. Thủ Đức',
        'Đơn bán hàng - C0001', NULL, '2026-12-12', '2026-12-12', 3);
INSERT INTO "RDR1" ("DocEntry", "LineNum", "VisOrder", "LineStatus", "ItemCode", "Dscription", "Quantity", "OpenQty", "PriceBefDi", "Price",
    "WhsCode", "unitMsr", "UomCode", "UomEntry", "NumPerMsr", "VatGroup", "VatPrcnt", "ShipDate", "OcrCode", "OcrCode2", "AcctCode", "SlpCode",
    "PriceAfVAT", "Currency", "Rate", "LineTotal", "TotalFrgn", "Project", "FreeTxt") VALUES
    (5, 0, 0, 'O', 'A0001', 'Bút bi xanh', 30, 30, 5000, 5000, '02', 'Cái', 'CAI', 1, 1, 'S10', 10, '2026-12-21', 'KD', 'MB', '511100', 1,
        5500, 'VND', 0, 150000, 0, NULL, NULL),
    (5, 1, 1, 'O', 'A0002', 'Giấy A4 70gsm', 5, 5, 60000, 60000, '02', 'Ram', 'RAM', 3, 1, 'S10', 10, '2026-12-21', 'KD', 'MB', '511100', 1,
        66000, 'VND', 0, 300000, 0, NULL, NULL),
    (6, 0, 0, 'O', 'A0002', 'Giấy A4 70gsm', 8, 8, 60000, 60000, '02', 'Ram', 'RAM', 3, 1, 'S10', 10, '2026-12-21', 'KD', 'MB', '511100', 2,
        66000, 'VND', 0, 480000, 0, NULL, NULL),
    (7, 0, 0, 'O', 'B0001', 'Sữa tươi hộp 1L', 40, 40, 30000, 30000, '01', 'Hộp', 'HOP', 2, 1, 'S8', 8, '2026-12-22', 'KD', 'MN', '511100', 1,
        32400, 'VND', 0, 1200000, 0, NULL, NULL),
    (7, 1, 1, 'O', 'S0001', 'Máy khoan cầm tay 500W', 2, 2, 1500000, 1500000, '01', 'Cái', 'CAI', 1, 1, 'S10', 10, '2026-12-22', 'KD', 'MN', '511100', 1,
        1650000, 'VND', 0, 3000000, 0, NULL, NULL);
INSERT INTO "OINV" ("DocEntry", "DocNum", "Series", "DocStatus", "DocDate", "DocDueDate", "TaxDate", "CardCode", "CardName", "NumAtCard",
    "DocCur", "DocRate", "DocTotal", "DocTotalFC", "VatSum", "PaidToDate", "PaidFC", "SlpCode", "BPLId", "GroupNum", "CntctCode", "Comments",
    "JrnlMemo", "CtlAccount", "Ref2", "CreateDate", "UpdateDate", "UserSign", "U_Note") VALUES
    (5, 5, 10, 'O', '2026-12-05', '2027-01-04', '2026-12-05', 'C0001', 'Công ty TNHH Minh An', 'PO-MA-2598', 'VND', 1, 1650000, 0, 150000, 0, 0,
        1, 1, 2, 1, NULL, 'Hóa đơn bán hàng - C0001', '131100', 'HD0000105', '2026-12-05', '2026-12-05', 2, NULL),
    (6, 6, 10, 'O', '2026-12-07', '2027-01-06', '2026-12-07', 'C0002', 'Công ty CP Sao Mai', 'SM-805', 'VND', 1, 3300000, 0, 300000, 0, 0,
        2, 2, 3, 3, 'Thanh toán 2 đợt', 'Hóa đơn bán hàng - C0002', '131100', 'HD0000106', '2026-12-07', '2026-12-07', 2, NULL);
INSERT INTO "INV1" ("DocEntry", "LineNum", "VisOrder", "LineStatus", "ItemCode", "Dscription", "Quantity", "OpenQty", "PriceBefDi", "Price",
    "WhsCode", "unitMsr", "UomCode", "UomEntry", "VatGroup", "VatPrcnt", "OcrCode", "AcctCode", "SlpCode", "PriceAfVAT", "Currency", "Rate",
    "LineTotal", "TotalFrgn", "U_Note") VALUES
    (5, 0, 0, 'O', 'A0001', 'Bút bi xanh', 300, 300, 5000, 5000, '01', 'Cái', 'CAI', 1, 'S10', 10, 'KD', '511100', 1, 5500, 'VND', 0, 1500000, 0, NULL),
    (6, 0, 0, 'O', 'A0002', 'Giấy A4 70gsm', 50, 50, 60000, 60000, '02', 'Ram', 'RAM', 3, 'S10', 10, 'KD', '511100', 2, 66000, 'VND', 0, 3000000, 0, NULL);
INSERT INTO "INV6" ("DocEntry", "InstlmntID", "DueDate", "InstPrcnt", "InsTotal", "InsTotalFC", "PaidToDate", "PaidFC", "Status") VALUES
    (5, 1, '2027-01-04', 100, 1650000, 0, 0, 0, 'O'),
    (6, 1, '2026-12-21', 50, 1650000, 0, 0, 0, 'O'),
    (6, 2, '2027-01-06', 50, 1650000, 0, 0, 0, 'O');
INSERT INTO "OBTN" ("AbsEntry", "ItemCode", "SysNumber", "DistNumber", "MnfSerial", "LotNumber", "ExpDate", "MnfDate", "InDate", "Status", "ItemName") VALUES
    (5, 'B0001', 5, 'LOT2026-012', 'MF-0630', NULL, '2026-12-30', '2026-06-30', '2026-12-01', '0', 'Sữa tươi hộp 1L');
INSERT INTO "OBTQ" ("AbsEntry", "ItemCode", "SysNumber", "WhsCode", "Quantity", "CommitQty", "MdAbsEntry") VALUES (6, 'B0001', 5, '01', 60, 0, 5);
INSERT INTO "OBBQ" ("AbsEntry", "ItemCode", "BinAbs", "SnBMDAbs", "WhsCode", "OnHandQty") VALUES (5, 'B0001', 4, 5, '01', 60);
INSERT INTO "OSRN" ("AbsEntry", "ItemCode", "SysNumber", "DistNumber", "MnfSerial", "ExpDate", "MnfDate", "InDate", "Status", "ItemName") VALUES
    (6, 'S0001', 6, 'SN-0006', 'MK26-1006', NULL, '2026-11-01', '2026-12-01', '0', 'Máy khoan cầm tay 500W'),
    (7, 'S0001', 7, 'SN-0007', 'MK26-1007', NULL, '2026-11-01', '2026-12-01', '0', 'Máy khoan cầm tay 500W');
INSERT INTO "OSRQ" ("AbsEntry", "ItemCode", "SysNumber", "WhsCode", "Quantity", "CommitQty", "MdAbsEntry") VALUES
    (6, 'S0001', 6, '01', 1, 0, 6), (7, 'S0001', 7, '01', 1, 0, 7);
INSERT INTO "OSBQ" ("AbsEntry", "ItemCode", "BinAbs", "SnBMDAbs", "WhsCode", "OnHandQty") VALUES
    (4, 'S0001', 3, 6, '01', 1), (5, 'S0001', 3, 7, '01', 1);

-- ---------------------------------------------------------------- stored procedure for the SP import
-- HANA: CALL "SBODEMOVN"."SP_IMPORT_DOCUMENT"('C0001', 0). One row per open sales order of the
-- partner (blank: every partner) as an A/R invoice in the grid form: header columns, then
-- "DocumentLines[n].Field" columns for up to three lines. p_limit > 0 keeps that many documents.
CREATE FUNCTION "SP_IMPORT_DOCUMENT"(p_card_code text, p_limit integer)
RETURNS TABLE (
    "ImportId" varchar, "CardCode" varchar, "DocDate" timestamp, "DocDueDate" timestamp, "NumAtCard" varchar, "Comments" varchar,
    "BPL_IDAssignedToInvoice" integer,
    "DocumentLines[0].ItemCode" varchar, "DocumentLines[0].Quantity" numeric, "DocumentLines[0].UnitPrice" numeric,
    "DocumentLines[0].WarehouseCode" varchar, "DocumentLines[0].VatGroup" varchar,
    "DocumentLines[1].ItemCode" varchar, "DocumentLines[1].Quantity" numeric, "DocumentLines[1].UnitPrice" numeric,
    "DocumentLines[1].WarehouseCode" varchar, "DocumentLines[1].VatGroup" varchar,
    "DocumentLines[2].ItemCode" varchar, "DocumentLines[2].Quantity" numeric, "DocumentLines[2].UnitPrice" numeric,
    "DocumentLines[2].WarehouseCode" varchar, "DocumentLines[2].VatGroup" varchar)
LANGUAGE plpgsql STABLE SET search_path FROM CURRENT AS $$
BEGIN
    RETURN QUERY
    WITH lines AS (
        SELECT l.*, (row_number() OVER (PARTITION BY l."DocEntry" ORDER BY l."LineNum") - 1)::integer AS n
        FROM "RDR1" l WHERE l."LineStatus" = 'O' AND l."OpenQty" > 0
    )
    SELECT ('SO-' || h."DocNum")::varchar, h."CardCode", h."DocDate", h."DocDueDate", h."NumAtCard", ('Từ đơn bán hàng ' || h."DocNum")::varchar,
           h."BPLId",
           l0."ItemCode", l0."OpenQty", l0."PriceBefDi", l0."WhsCode", l0."VatGroup",
           l1."ItemCode", l1."OpenQty", l1."PriceBefDi", l1."WhsCode", l1."VatGroup",
           l2."ItemCode", l2."OpenQty", l2."PriceBefDi", l2."WhsCode", l2."VatGroup"
    FROM "ORDR" h
    JOIN lines l0 ON l0."DocEntry" = h."DocEntry" AND l0.n = 0
    LEFT JOIN lines l1 ON l1."DocEntry" = h."DocEntry" AND l1.n = 1
    LEFT JOIN lines l2 ON l2."DocEntry" = h."DocEntry" AND l2.n = 2
    WHERE h."DocStatus" = 'O' AND h."CANCELED" = 'N'
      AND (COALESCE(p_card_code, '') = '' OR h."CardCode" = p_card_code)
    ORDER BY h."DocNum"
    LIMIT CASE WHEN COALESCE(p_limit, 0) > 0 THEN p_limit END;
END $$;

-- The JSON form of the same call: ImportId and Payload (the document as a JSON object).
CREATE FUNCTION "SP_IMPORT_DOCUMENT_JSON"(p_card_code text, p_limit integer)
RETURNS TABLE ("ImportId" varchar, "Payload" text)
LANGUAGE sql STABLE SET search_path FROM CURRENT AS $$
    SELECT ('SO-' || h."DocNum")::varchar,
           json_build_object('CardCode', h."CardCode", 'DocDate', to_char(h."DocDate", 'YYYY-MM-DD'),
               'DocDueDate', to_char(h."DocDueDate", 'YYYY-MM-DD'), 'NumAtCard', h."NumAtCard",
               'DocumentLines', (SELECT json_agg(json_build_object('ItemCode', l."ItemCode", 'Quantity', l."OpenQty",
                                     'UnitPrice', l."PriceBefDi", 'WarehouseCode', l."WhsCode", 'VatGroup', l."VatGroup") ORDER BY l."LineNum")
                                 FROM "RDR1" l WHERE l."DocEntry" = h."DocEntry" AND l."LineStatus" = 'O' AND l."OpenQty" > 0))::text
    FROM "ORDR" h
    WHERE h."DocStatus" = 'O' AND h."CANCELED" = 'N'
      AND (COALESCE(p_card_code, '') = '' OR h."CardCode" = p_card_code)
    ORDER BY h."DocNum"
    LIMIT CASE WHEN COALESCE(p_limit, 0) > 0 THEN p_limit END;
$$;

-- ============================================================================ second company (SBODEMOUS)
-- The same tables, empty, then a few rows.
CREATE SCHEMA "SBODEMOUS";
DO $$
DECLARE t record;
BEGIN
    FOR t IN SELECT tablename FROM pg_tables WHERE schemaname = 'SBODEMOVN' ORDER BY tablename LOOP
        EXECUTE format('CREATE TABLE "SBODEMOUS".%I (LIKE "SBODEMOVN".%I INCLUDING ALL)', t.tablename, t.tablename);
    END LOOP;
END $$;
SET search_path = "SBODEMOUS";
CREATE VIEW dummy AS SELECT 'X'::varchar(1) AS dummy;

INSERT INTO "OADM" ("CompnyName", "CompnyAddr", "Country", "MltpBrnchs", "MainCurncy", "SysCurrncy", "SumDec", "PriceDec", "DirectRate", "UseMltDims")
VALUES ('Demo Trading Inc.', '500 Market Street, San Francisco, CA', 'US', 'N', 'USD', 'USD', 2, 2, 'N', 'N');
INSERT INTO "OFPR" ("AbsEntry", "Code", "Name", "Category", "F_RefDate", "T_RefDate", "PeriodStat")
SELECT row_number() OVER (ORDER BY m)::integer, to_char(m, 'YYYY-MM'), to_char(m, 'YYYY-MM'), to_char(m, 'YYYY'), m, m + interval '1 month' - interval '1 day', 'N'
FROM generate_series(timestamp '2026-01-01', timestamp '2027-12-01', interval '1 month') AS m;
INSERT INTO "OCRN" ("CurrCode", "CurrName", "DocCurrCod") VALUES ('USD', 'US Dollar', 'USD'), ('EUR', 'Euro', 'EUR');
INSERT INTO "ORTT" ("RateDate", "Currency", "Rate")
SELECT d, 'EUR', 0.92 FROM generate_series(timestamp '2026-12-01', timestamp '2026-12-31', interval '1 day') d;
INSERT INTO "NNM1" ("ObjectCode", "Series", "SeriesName", "DocSubType", "InitialNum", "NextNumber") VALUES
    ('2', 1, 'Primary', 'C', 1, 2), ('4', 2, 'Manual', '--', NULL, NULL), ('13', 3, 'Primary', '--', 1, 2), ('17', 4, 'Primary', '--', 1, 2);
INSERT INTO "ONNM" ("ObjectCode", "DocSubType", "AutoKey", "DfltSeries") VALUES ('2', 'C', 2, 1), ('4', '--', 1, 2), ('13', '--', 2, 3), ('17', '--', 2, 4);
INSERT INTO "OUSR" ("USERID", "USER_CODE", "U_NAME", "SUPERUSER") VALUES (1, 'manager', 'Manager', 'Y');
INSERT INTO "OSLP" ("SlpCode", "SlpName") VALUES (-1, '-No Sales Employee-');
INSERT INTO "OACT" ("AcctCode", "AcctName", "Postable", "LocManTran") VALUES ('_SYS00000000001', 'Accounts Receivable', 'Y', 'Y'), ('_SYS00000000002', 'Sales Revenue', 'Y', 'N');
INSERT INTO "OVTG" ("Code", "Name", "Category", "Rate") VALUES ('EX', 'Exempt', 'O', 0);
INSERT INTO "OCTG" ("GroupNum", "PymntGroup", "ExtraDays") VALUES (-1, 'Cash Basic', 0), (1, 'Net 30', 30);
INSERT INTO "OPLN" ("ListNum", "ListName", "BASE_NUM", "PrimCurr") VALUES (1, 'Retail', 1, 'USD');
INSERT INTO "OCRG" ("GroupCode", "GroupName", "GroupType") VALUES (100, 'Customers', 'C'), (101, 'Vendors', 'S');
INSERT INTO "OITB" ("ItmsGrpCod", "ItmsGrpNam") VALUES (100, 'Items');
INSERT INTO "OUOM" ("UomEntry", "UomCode", "UomName") VALUES (-1, 'Manual', 'Manual');
INSERT INTO "OUGP" ("UgpEntry", "UgpCode", "UgpName", "BaseUom") VALUES (-1, 'Manual', 'Manual', -1);
INSERT INTO "OCRY" ("Code", "Name") VALUES ('US', 'United States');
INSERT INTO "ODIM" ("DimCode", "DimName", "DimDesc", "DimActive") VALUES (1, 'Dimension 1', 'Dimension 1', 'Y');
INSERT INTO "OPRC" ("PrcCode", "PrcName", "DimCode", "ValidFrom", "Active", "DataSource") VALUES ('Centr_z', 'Centr_z', 1, '2020-01-01', 'Y', 'N'), ('SALES', 'Sales', 1, '2026-01-01', 'Y', 'I');
INSERT INTO "OWHS" ("WhsCode", "WhsName") VALUES ('01', 'General Warehouse');
INSERT INTO "OCRD" ("CardCode", "CardName", "CardType", "GroupCode", "Currency", "GroupNum", "ListNum", "Series") VALUES
    ('CUS001', 'Acme Retail LLC', 'C', 100, 'USD', 1, 1, 1), ('VEN001', 'Northwind Parts Co.', 'S', 101, 'USD', 1, 1, NULL);
INSERT INTO "CRD1" ("CardCode", "Address", "AdresType", "LineNum", "Street", "City", "State", "Country", "ZipCode") VALUES
    ('CUS001', 'Main', 'B', 0, '1 Main Street', 'New York', 'NY', 'US', '10001');
INSERT INTO "OITM" ("ItemCode", "ItemName", "ItmsGrpCod", "OnHand", "DfltWH", "VatGourpSa", "Series") VALUES
    ('ITEM001', 'Widget', 100, 25, '01', 'EX', 2), ('ITEM002', 'Gadget', 100, 0, '01', 'EX', 2);
INSERT INTO "ITM1" ("ItemCode", "PriceList", "Price", "Currency") VALUES ('ITEM001', 1, 12.5, 'USD'), ('ITEM002', 1, 40, 'USD');
INSERT INTO "OITW" ("ItemCode", "WhsCode", "OnHand") VALUES ('ITEM001', '01', 25), ('ITEM002', '01', 0);
INSERT INTO "OINV" ("DocEntry", "DocNum", "Series", "DocDate", "DocDueDate", "TaxDate", "CardCode", "CardName", "DocCur", "DocTotal", "CtlAccount", "CreateDate") VALUES
    (1, 1, 3, '2026-12-01', '2026-12-31', '2026-12-01', 'CUS001', 'Acme Retail LLC', 'USD', 125, '_SYS00000000001', '2026-12-01');
INSERT INTO "INV1" ("DocEntry", "LineNum", "VisOrder", "ItemCode", "Dscription", "Quantity", "OpenQty", "Price", "PriceBefDi", "WhsCode", "VatGroup", "Currency", "LineTotal") VALUES
    (1, 0, 0, 'ITEM001', 'Widget', 10, 10, 12.5, 12.5, '01', 'EX', 'USD', 125);
INSERT INTO "INV6" ("DocEntry", "InstlmntID", "DueDate", "InsTotal", "Status") VALUES (1, 1, '2026-12-31', 125, 'O');

RESET search_path;
COMMIT;
