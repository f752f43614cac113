-- The GalveZo database: the tables and the view that the service and TigerDbFuncs read and write.
create table TbStock (id int identity(1,1) primary key, PartNo varchar(50), StockCode varchar(50),
    StockQty float, StockWt float, StockPrice float);

create table TbStockDownMain (id int identity(1,1) primary key, BackupMonth varchar(20), CreateMan varchar(50),
    CreateDate datetime, DownType varchar(20), LastBackupMonth varchar(20), DownStartDate datetime,
    LastMonthTotalMoney float, CurMonthTotalMoney float, CurMonthOutTotalQty float, CurMonthOutTotalMoney float,
    CurMonthRemainTotalQty float, CurMonthRemainTotalMoney float);

create table TbStockDownList (id int identity(1,1) primary key, MainID int, StockId int, PartNo varchar(50),
    StockCode varchar(50), StockQty float, StockWt float, StockPrice float, StockMoney float,
    StockInQty float, StockInWt float, StockInMoney float, StockOutQty float, StockOutWt float, StockOutMoney float,
    LastMonthQty float, LastMonthWt float, LastMonthPrice float, LastMonthMoney float);

create table TbStockCheckMain (CheckStockNo varchar(30) primary key, CheckDate datetime, CheckState varchar(20),
    UpdateStockState varchar(1));

create table TbStockCheckDetail (id int identity(1,1) primary key, CheckStockNo varchar(30), OriStockID int,
    StockPrice float, StockWt float, DiffStockQty float, DiffStockWt float);

create table TbStockInMain (StockOpNo varchar(30) primary key, OpDate datetime, OpState varchar(20), OpKind varchar(20));

create table TbStockInDetail (id int identity(1,1) primary key, StockOpNo varchar(30), StockID int, PartNo varchar(50),
    OpQty float, OpWt float, PriceWithoutTax float);

create table TbStockOutMain (StockOpNo varchar(30) primary key, OpDate datetime, OpState varchar(20), OrderNo varchar(30));

create table TbStockOutDetail (id int identity(1,1) primary key, StockOpNo varchar(30), StockID int,
    OpQty float, OpWt float, PriceWithoutTax float, Price float, MoneyWithoutTax float);

create table TbStockReturnDetail (id int identity(1,1) primary key, StockOutDetailID int, OpQty float, OpWt float);

create table TbFPdAllocationMain (FPdAllocationNo varchar(30) primary key, FReceiveDate datetime, FReceiveState varchar(20));

create table TbFPdAllocationList (id int identity(1,1) primary key, FPdAllocationNo varchar(30), FrStockID int,
    ToStockID int, StockWt float, PriceWithoutTax float);

create table TbPartLibrary (PartNo varchar(50) primary key, ValuationUnit varchar(20), UnitChangeRate float);

create view VwPartLibrary as select PartNo, ValuationUnit, UnitChangeRate from TbPartLibrary;

create table TbOrder (OrderNo varchar(30) primary key, CostMoney float);

create table TbMaxNo (TableName varchar(30) primary key, CurNum int);

create table TbBarcode (Barcode varchar(100) primary key, Item varchar(100), Rev varchar(100), SN varchar(100),
    Segment1 varchar(100), Segment2 varchar(100), Segment3 varchar(100), Segment4 varchar(100), Segment5 varchar(100));
