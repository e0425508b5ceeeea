-- The gift card database, in PostgreSQL's dialect: tables and stored procedures in schema dbo.
-- Each procedure returns one of GiftCard.EnumResult's values in its last parameter, rs.
create schema if not exists dbo;
set search_path = dbo;

create table GiftCard (
	CardID varchar(50) primary key,
	CardPass varchar(100) not null default '',
	CardSum numeric(18,2) not null default 0,
	UsedSum numeric(18,2) not null default 0,
	CardType int not null default 1,
	Status int not null default 1,
	IsRealThing boolean not null default false,
	UserID int,
	FormCode bigint,
	CreateTime timestamp default localtimestamp,
	BeginTime timestamp,
	EndTime timestamp,
	UsedTime timestamp,
	SendTime timestamp,
	Underwrite varchar(50),
	NeedSum numeric(18,2) not null default 0,
	UserType int not null default -1,
	IsMulti boolean not null default false,
	AllowExp boolean not null default false,
	AllowSpe boolean not null default false,
	AllowTrans boolean not null default false,
	Accounting int not null default 0,
	DeptNO varchar(50),
	NeedCommission boolean not null default false,
	AllowLimit boolean,
	BatchId varchar(50)
);

create table GiftCardBatch (
	CardBatchID varchar(50) primary key,
	CardNumber int not null
);

create table GiftCardForProduct (
	CardBatchID varchar(50) not null,
	ProductOrPCID varchar(50) not null,
	KindFlag smallint not null default 0,
	GiftCardForProductID int generated always as identity primary key
);

create table GiftCardIO (
	AutoID int generated always as identity primary key,
	CardID varchar(50) not null,
	UserID int,
	FormCode bigint,
	MoneySum numeric(18,2) not null,
	Direction boolean not null,
	OperTime timestamp not null default localtimestamp,
	ByPeople varchar(50),
	Remark varchar(200),
	IP varchar(50)
);

create table StatusCodeInfo (
	CodeType varchar(50) not null,
	CodeNo varchar(50) not null,
	CodeDesc varchar(100),
	Enabled int not null default 1,
	OrderBy int not null default 0
);

create table clothes (
	clothesCode varchar(50) primary key,
	productCode varchar(50) not null
);

-- The checks of ProcGiftCardValidate on a card row (all nulls when there is no such card).
create function GiftCardCheck(c GiftCard, pass varchar) returns int language plpgsql as $$
begin
	if c.CardID is null or c.Status = 1 then return -1; end if;
	if c.Status = -1 then return -11; end if;
	if c.CardPass is distinct from pass then return -2; end if;
	if c.Status = 3 then return -3; end if;
	if localtimestamp < c.BeginTime or localtimestamp > c.EndTime then return -4; end if;
	if c.CardSum - c.UsedSum <= 0 then return -5; end if;
	return 1;
end $$;

-- The checks of ProcGiftCardValidateEx: those above, then the shopping sum, the user and the goods.
create function GiftCardCheckEx(c GiftCard, pass varchar, UserID int, HasExp boolean, HasSpe boolean, ShoppingSum numeric) returns int language plpgsql as $$
#variable_conflict use_variable
declare
	r int := GiftCardCheck(c, pass);
	paid boolean := exists (select 1 from GiftCardIO io where io.UserID = UserID and not io.Direction);
begin
	if r <> 1 then return r; end if;
	if ShoppingSum < c.NeedSum then return -6; end if;
	if c.UserType = 0 and paid then return -7; end if;
	if c.UserType = 1 and not paid then return -8; end if;
	if HasExp and not c.AllowExp then return -9; end if;
	if HasSpe and not c.AllowSpe then return -10; end if;
	return 1;
end $$;

create procedure ProcGiftCardValidate(CardID varchar, CardPass varchar, inout rs int) language plpgsql as $$
#variable_conflict use_variable
declare c GiftCard;
begin
	select * into c from GiftCard g where g.CardID = CardID;
	rs := GiftCardCheck(c, CardPass);
end $$;

create procedure ProcGiftCardValidateEx(CardID varchar, CardPass varchar, UserID int, HasExp boolean, HasSpe boolean,
	ShoppingSum numeric, inout rs int) language plpgsql as $$
#variable_conflict use_variable
declare c GiftCard;
begin
	select * into c from GiftCard g where g.CardID = CardID;
	rs := GiftCardCheckEx(c, CardPass, UserID, HasExp, HasSpe, ShoppingSum);
end $$;

create procedure ProcGiftCardUse(CardID varchar, CardPass varchar, PaySum numeric, UserID int, FormCode bigint, ByPeople varchar,
	IP varchar, Remark varchar, ShopSum numeric, HasExp boolean, HasSpe boolean, inout rs int) language plpgsql as $$
#variable_conflict use_variable
declare c GiftCard;
begin
	select * into c from GiftCard g where g.CardID = CardID for update;
	rs := GiftCardCheckEx(c, CardPass, UserID, HasExp, HasSpe, ShopSum);
	if rs <> 1 then return; end if;
	if PaySum > c.CardSum - c.UsedSum then rs := -5; return; end if;
	update GiftCard g set UsedSum = g.UsedSum + PaySum, UsedTime = localtimestamp,
		Status = case when not g.IsMulti or g.CardSum - g.UsedSum - PaySum <= 0 then 3 else 2 end
	where g.CardID = CardID;
	insert into GiftCardIO (CardID, UserID, FormCode, MoneySum, Direction, ByPeople, IP, Remark)
	values (CardID, UserID, FormCode, PaySum, false, ByPeople, IP, Remark);
end $$;

create procedure ProcGiftCardFill(CardID varchar, FillMoney numeric, ByPeople varchar, IP varchar, Remark varchar, inout rs int)
language plpgsql as $$
#variable_conflict use_variable
declare st int;
begin
	select g.Status into st from GiftCard g where g.CardID = CardID for update;
	if not found then rs := -1; return; end if;
	if st = -1 then rs := -11; return; end if;
	update GiftCard g set CardSum = g.CardSum + FillMoney, Status = 2, SendTime = coalesce(g.SendTime, localtimestamp)
	where g.CardID = CardID;
	insert into GiftCardIO (CardID, MoneySum, Direction, ByPeople, IP, Remark) values (CardID, FillMoney, true, ByPeople, IP, Remark);
	rs := 1;
end $$;

create procedure ProcGiftCardFillNew(CardID varchar, fillMoney numeric, DeptNo varchar, Accounting int, EndTime timestamp,
	ByPeople varchar, IP varchar, Remark varchar, inout rs int) language plpgsql as $$
#variable_conflict use_variable
begin
	call ProcGiftCardFill(CardID, fillMoney, ByPeople, IP, Remark, rs);
	if rs = 1 then
		update GiftCard g set DeptNO = DeptNo, Accounting = Accounting, EndTime = EndTime where g.CardID = CardID;
	end if;
end $$;

create function ProcGiftCardIOList(CardID varchar) returns setof GiftCardIO language sql as $$
	select * from GiftCardIO io where io.CardID = $1 order by io.AutoID
$$;

create procedure ProcGiftCardIOInsert(CardID varchar, UserID int, FormCode bigint, MoneySum numeric, Direction boolean,
	ByPeople varchar, IP varchar, Remark varchar) language sql as $$
	insert into GiftCardIO (CardID, UserID, FormCode, MoneySum, Direction, ByPeople, IP, Remark) values ($1, $2, $3, $4, $5, $6, $7, $8)
$$;
