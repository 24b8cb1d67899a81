if object_id('SYSPARAMS') is null
create table SYSPARAMS (PARAMNAME nvarchar(100) not null primary key, PARAMVALUE nvarchar(max), BINCONTENT varbinary(max))
