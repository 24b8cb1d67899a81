if object_id('SYS_PARAMS') is null
create table SYS_PARAMS (PARAMNAME nvarchar(100) not null primary key, PARAMVALUE nvarchar(max), BINCONTENT varbinary(max))
