create table FileUplad (
    iRecNo int identity(1,1) primary key,
    iFormID int,
    sTableName nvarchar(100),
    iTableRecNo int,
    sYearMonth nvarchar(20),
    sFileName nvarchar(255),
    sFileShowName nvarchar(255),
    sUserID nvarchar(50),
    dInputDate datetime,
    sImageID nvarchar(200),
    iType int
)
GO
create procedure SpGetFilePathWithoutData @iFormID int, @sTableName nvarchar(100), @iTableRecNo int
as
begin
    select CONCAT(sYearMonth, '/', iFormID, '_', sTableName, '_', iTableRecNo, '_', sImageID, '_', sFileName) as sPath from FileUplad
        where iFormID = @iFormID and sTableName = @sTableName and iTableRecNo = @iTableRecNo and isnull(iType,0) = 0 and isnull(sImageID,'') = ''
    delete from FileUplad
        where iFormID = @iFormID and sTableName = @sTableName and iTableRecNo = @iTableRecNo and isnull(iType,0) = 0 and isnull(sImageID,'') = ''
end
GO
