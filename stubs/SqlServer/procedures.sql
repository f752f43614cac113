-- Stand-ins for the stored procedures that the project calls, as PostgreSQL functions.
-- The SQL Server stand-in calls each by name with the input parameters of the RPC;
-- its OUT parameters go back to the client as the output parameters.

-- Fills the list of a TbStockDownMain record from TbStock (when it has none) and totals the record.
create function SP_Calcu_StockDown(MainID varchar, UpdateStockPrice int, out OutFlag int, out OutMsg varchar)
language plpgsql as $$
#variable_conflict use_column
declare
    iMainID int := SP_Calcu_StockDown.MainID::int;
    iRows int;
begin
    if not exists (select 1 from TbStockDownMain where id = iMainID) then
        OutFlag := 0;
        OutMsg := format('结存记录%s不存在', iMainID);
        return;
    end if;
    if not exists (select 1 from TbStockDownList where MainID = iMainID) then
        insert into TbStockDownList (MainID, StockId, PartNo, StockCode, StockQty, StockWt, StockPrice, StockMoney)
        select iMainID, id, PartNo, StockCode, StockQty, StockWt, StockPrice, StockWt * StockPrice from TbStock order by id;
    end if;
    select count(*) into iRows from TbStockDownList where MainID = iMainID;
    update TbStockDownMain
       set CurMonthRemainTotalQty = (select coalesce(sum(StockQty), 0) from TbStockDownList where MainID = iMainID),
           CurMonthRemainTotalMoney = (select coalesce(sum(StockMoney), 0) from TbStockDownList where MainID = iMainID)
     where id = iMainID;
    OutFlag := 1;
    OutMsg := format('结存记录%s计算完成，共%s行', iMainID, iRows);
end $$;

-- Sets the cost of each order whose number is LIKE the argument from its issue lines.
create function SP_CalcOrderCost(OrderNo varchar) returns void
language sql as $$
    update TbOrder o
       set CostMoney = coalesce((select sum(d.MoneyWithoutTax)
                                   from TbStockOutDetail d inner join TbStockOutMain m on m.StockOpNo = d.StockOpNo
                                  where m.OrderNo = o.OrderNo), 0)
     where o.OrderNo like SP_CalcOrderCost.OrderNo;
$$;

-- Counts up the number of a table and returns it.
create function GetTiMaxNo(TableName varchar, out curNum varchar)
language plpgsql as $$
#variable_conflict use_column
begin
    insert into TbMaxNo (TableName, CurNum) values (GetTiMaxNo.TableName, 1)
        on conflict (TableName) do update set CurNum = TbMaxNo.CurNum + 1
        returning CurNum into GetTiMaxNo.curNum;
end $$;

-- Looks a barcode up: its item, revision, serial number and segments.
create function prc_barcode_GetItemRevForService(p_baroce varchar, out p_flag varchar, out p_item varchar,
    out p_msg varchar, out p_rev varchar, out p_sn varchar, out p_segment1 varchar, out p_segment2 varchar,
    out p_segment3 varchar, out p_segment4 varchar, out p_segment5 varchar)
language plpgsql as $$
begin
    select 'Y', Item, Rev, SN, Segment1, Segment2, Segment3, Segment4, Segment5
      into p_flag, p_item, p_rev, p_sn, p_segment1, p_segment2, p_segment3, p_segment4, p_segment5
      from TbBarcode where Barcode = p_baroce;
    if not found then
        p_flag := 'N';
        p_msg := format('条码%s不存在', p_baroce);
    end if;
end $$;
