-- AdministrationLib: SQL Server schema (tables, stored procedures, f_splitstr).
-- Batches are separated by GO lines, as sqlcmd takes them.

-- ============================================================ System (COSystemLib)
CREATE TABLE System_Department (
    DepartmentID bigint IDENTITY(1,1) PRIMARY KEY,
    DepartmentName nvarchar(100),
    FatherID bigint,
    AncestorID varchar(500),
    AncestorName nvarchar(500),
    OrderStr varchar(100),
    Status int DEFAULT 1
)
CREATE TABLE System_Users (
    UserID bigint IDENTITY(1,1) PRIMARY KEY,
    UserName nvarchar(50),
    Account varchar(50),
    DepartmentID bigint,
    post varchar(20),
    Business varchar(20),
    SalaryLevel varchar(20),
    GradeLevel varchar(20),
    Sex int,
    IsDifficulty int DEFAULT 1,
    ShowState int DEFAULT 0,
    UserStatus int DEFAULT 1,
    OrderID int,
    workDate datetime,
    MobilePhone varchar(50),
    OfficePhone varchar(50),
    HomePhone varchar(50),
    OtherPhone varchar(50),
    MobileCutty varchar(50),
    CompanyPhone varchar(50),
    CompanyCutty varchar(50),
    Email varchar(100),
    NowPlaceAddress nvarchar(200),
    NowPlaceAddressCode varchar(20),
    CertificateName nvarchar(100),
    PhotoID bigint,
    EmployeePicPath varchar(200),
    Depict nvarchar(500)
)
CREATE TABLE System_UserDepartment (
    ID bigint IDENTITY(1,1) PRIMARY KEY,
    UserID bigint,
    DepartmentID bigint,
    BusinessID varchar(20)
)
CREATE TABLE System_UserDepartmentRight (
    ID bigint IDENTITY(1,1) PRIMARY KEY,
    UserID bigint,
    DepartmentID bigint
)
CREATE TABLE System_Roles (
    RoleID bigint IDENTITY(1,1) PRIMARY KEY,
    RoleName nvarchar(50)
)
CREATE TABLE System_RoleUser (
    ID bigint IDENTITY(1,1) PRIMARY KEY,
    RoleID bigint,
    UserID bigint
)
CREATE TABLE System_ParamValue (
    ID bigint IDENTITY(1,1) PRIMARY KEY,
    ParamTypeID varchar(20),
    ParamValueID varchar(20),
    ParamValue varchar(200),
    ParamValueName nvarchar(200),
    OrderID int
)
CREATE TABLE System_File (
    ID bigint IDENTITY(1,1) PRIMARY KEY,
    FileID bigint,
    FileName nvarchar(200),
    URL varchar(500),
    OrderNo int,
    CreateUserID bigint,
    CreateDate datetime DEFAULT getdate()
)
CREATE TABLE System_FileID (
    ID bigint PRIMARY KEY,
    UserID bigint,
    CreateDate datetime
)
CREATE TABLE System_TimeMessage (
    ID bigint IDENTITY(1,1) PRIMARY KEY,
    ToUserID bigint,
    SendUserID bigint,
    [Content] nvarchar(1000),
    Location varchar(1000),
    TypeID varchar(20),
    WorkID bigint,
    IsWake int DEFAULT 0,
    IsRead int DEFAULT 0,
    Remark nvarchar(500),
    ReadDateTime datetime,
    BusinessDateTime datetime,
    CreateDate datetime DEFAULT getdate()
)
CREATE TABLE System_MobileMsgPush (
    ID bigint IDENTITY(1,1) PRIMARY KEY,
    Kind int,
    WorkID bigint,
    UserID bigint,
    Title nvarchar(200),
    IsRead int DEFAULT 0,
    ReadTime datetime,
    CreateDate datetime DEFAULT getdate()
)
CREATE TABLE System_OperationLog (
    ID bigint IDENTITY(1,1) PRIMARY KEY,
    UserID bigint,
    [Content] nvarchar(2000),
    CreateDate datetime
)
CREATE TABLE System_Group (
    ID bigint IDENTITY(1,1) PRIMARY KEY,
    [Name] nvarchar(100),
    TableName varchar(50),
    IsPublic int,
    CreateUserID bigint,
    CreateDate datetime DEFAULT getdate()
)
CREATE TABLE System_GroupList (
    ID bigint IDENTITY(1,1) PRIMARY KEY,
    GroupID bigint,
    ContactID bigint
)
CREATE TABLE HR_ChangeDetail (
    ID bigint IDENTITY(1,1) PRIMARY KEY,
    UserID bigint,
    OldDepartmentID bigint,
    NewDepartmentID bigint,
    ChangeDate datetime
)
CREATE TABLE Register_TrainingClass (
    ID bigint IDENTITY(1,1) PRIMARY KEY,
    TrainingClassName nvarchar(200)
)
GO

-- ============================================================ Stamps
CREATE TABLE Administration_StampType (
    StampTypeID bigint IDENTITY(1,1) PRIMARY KEY,
    StampTypeName nvarchar(250),
    Remark nvarchar(500),
    FatherID varchar(50),
    LayerID int,
    OrderID int,
    Flag varchar(20),
    AncestorID varchar(500),
    AncestorName nvarchar(1000),
    StyleID varchar(50),
    ReportID varchar(50)
)
CREATE TABLE WF_StampManage (
    ID bigint IDENTITY(1,1) PRIMARY KEY,
    StampTypeID bigint,
    StampName nvarchar(200),
    Remark nvarchar(500),
    CreateUserId bigint,
    CreateTime datetime DEFAULT getdate(),
    State int DEFAULT 0,
    UpdateUserId bigint,
    UpdateTime datetime
)
GO

-- 印章登记查询：表0 总数，表1 当前页（@Page 从 0 开始）；State=1 为已删除
CREATE PROCEDURE Proc_StampManage_Query
    @StampTypeID bigint = 0,
    @StampName nvarchar(200) = '',
    @PageSize int = 20,
    @Page int = 0
AS
Select Count(*) As Total From WF_StampManage A
 Where IsNull(A.State,0)<>1 And (@StampTypeID=0 Or A.StampTypeID=@StampTypeID) And A.StampName Like '%'+@StampName+'%'
Select * From (
    Select ROW_NUMBER() over(Order By A.ID Desc) RowIndex, A.*, T.StampTypeName, U.UserName As CreateUserName
    From WF_StampManage A
    Left Join Administration_StampType T On A.StampTypeID=T.StampTypeID
    Left Join System_Users U On A.CreateUserId=U.UserID
    Where IsNull(A.State,0)<>1 And (@StampTypeID=0 Or A.StampTypeID=@StampTypeID) And A.StampName Like '%'+@StampName+'%'
) A Where RowIndex Between @PageSize*@Page+1 And @PageSize*(@Page+1)
Order By RowIndex
GO

-- ============================================================ Archives
CREATE TABLE Administration_Archives (
    ID bigint IDENTITY(1,1) PRIMARY KEY,
    ArchivesID bigint,
    ArchivesName nvarchar(200),
    FatherArchivesID bigint,
    Layer int,
    IsLeaf int,
    Summary nvarchar(1000),
    AncestorID varchar(500),
    AncestorName nvarchar(1000)
)
CREATE TABLE Administration_Archives_Roll (
    ID bigint IDENTITY(1,1) PRIMARY KEY,
    RollID bigint,
    RollType varchar(20),
    RollNum varchar(50),
    ArchivesNum varchar(50),
    RollTitle nvarchar(200),
    RollKeywords nvarchar(200),
    DepartmentID bigint,
    RollForm varchar(50),
    RollSecret varchar(50),
    RollDate datetime,
    RollPerson varchar(50),
    RollYear varchar(10),
    RollStoreTerm varchar(50),
    RollPisition nvarchar(200),
    RollContent nvarchar(2000),
    RollRemark nvarchar(1000),
    RegisterPerson varchar(50),
    RegisterDateTime datetime,
    TaskID varchar(50),
    Number varchar(50)
)
CREATE TABLE Administration_Archives_File (
    ID bigint IDENTITY(1,1) PRIMARY KEY,
    FileID bigint,
    RollID bigint,
    FileSequence varchar(50),
    FileNum varchar(50),
    FileTitle nvarchar(200),
    FileDuty nvarchar(100),
    FileDate datetime,
    FilePageAmount int,
    PageIndex varchar(50),
    FileCounts int,
    FileKeyWords nvarchar(200),
    RegisterPerson varchar(50),
    RegisterDateTime datetime,
    ValidBegin datetime,
    ValidEnd datetime,
    OrderID int,
    Remark nvarchar(1000),
    FileAccessory bigint
)
GO

-- ============================================================ Documents
CREATE TABLE Office_Document (
    ID bigint IDENTITY(1,1) PRIMARY KEY,
    DocCode varchar(50),
    Title nvarchar(200),
    [Content] ntext,
    ClassID varchar(20),
    KindID varchar(20),
    FileID bigint,
    FileNum int DEFAULT 0,
    ChiefRelateUser bigint,
    ChiefRelateUserName nvarchar(2000),
    MinorRelateUser bigint,
    MinorRelateUserName nvarchar(2000),
    SendOrg nvarchar(200),
    SendDate datetime,
    ValidData datetime,
    Status int,
    TimeMsg int,
    Hits int DEFAULT 0,
    CreateUserID bigint,
    CreateDate datetime
)
CREATE TABLE Office_RelateUser (
    ID bigint IDENTITY(1,1) PRIMARY KEY,
    RID bigint,
    TableName varchar(50),
    RelateID bigint,
    TypeID int,
    CID bigint,
    CreateUserID bigint
)
CREATE TABLE Office_ReadLog (
    ID bigint IDENTITY(1,1) PRIMARY KEY,
    DataTable varchar(50),
    CID bigint,
    ReadUserID bigint,
    ReadDate datetime
)
CREATE TABLE Office_Comment (
    ID bigint IDENTITY(1,1) PRIMARY KEY,
    TableName varchar(50),
    CID bigint,
    [Content] nvarchar(2000),
    CreateUserID bigint,
    CreateDate datetime,
    ReplyID bigint,
    ReplyCount int DEFAULT 0
)
CREATE TABLE Office_UserDelete (
    ID bigint IDENTITY(1,1) PRIMARY KEY,
    TableName varchar(50),
    CID bigint,
    UserID bigint,
    ActionDate datetime
)
CREATE TABLE Office_UserTags (
    ID bigint IDENTITY(1,1) PRIMARY KEY,
    DocumentID bigint,
    UserID bigint,
    TagID varchar(20)
)
GO

-- ============================================================ Mail
CREATE TABLE Office_Mail (
    ID bigint IDENTITY(1,1) PRIMARY KEY,
    Title nvarchar(2000),
    [Content] ntext,
    MainUser int,
    MinorUser int,
    MainUserID varchar(8000),
    MinorUserID varchar(8000),
    SendTag varchar(20),
    FileID bigint,
    FileCount int DEFAULT 0,
    Status int,
    TimeMsg int,
    SendDate datetime,
    SourceMailID bigint,
    LastType int,
    Hits int DEFAULT 0,
    ReadCount int DEFAULT 0,
    CommentCount int DEFAULT 0,
    CreateUserID bigint,
    CreateDate datetime DEFAULT getdate()
)
CREATE TABLE Office_MailUser (
    ID bigint IDENTITY(1,1) PRIMARY KEY,
    MailID bigint,
    UserID bigint,
    TypeID int,
    ReadCount int DEFAULT 0,
    ReadTime datetime,
    LastReadTime datetime,
    NewComment int DEFAULT 0,
    IsDel int DEFAULT 0
)
CREATE TABLE Office_MailTags (
    ID bigint IDENTITY(1,1) PRIMARY KEY,
    MailID bigint,
    UserID bigint,
    TagID varchar(20)
)
GO

-- ============================================================ News, contacts
CREATE TABLE WEB_Resource (
    ID bigint IDENTITY(1,1) PRIMARY KEY,
    ResourceID bigint,
    TypeID int,
    KindID varchar(20),
    Title nvarchar(500),
    [Content] ntext,
    URL varchar(500),
    FromBy nvarchar(100),
    Keywords nvarchar(200),
    State int,
    LimitDay int DEFAULT 0,
    Hits int DEFAULT 0,
    CreateBy bigint,
    CreateDate datetime,
    PublicDate datetime,
    StartDate datetime
)
CREATE TABLE WEB_ResourceKind (
    ID bigint IDENTITY(1,1) PRIMARY KEY,
    KindID varchar(20),
    KindName nvarchar(100),
    ManageLevel int,
    OrderID int
)
CREATE TABLE Office_Contact (
    ID bigint IDENTITY(1,1) PRIMARY KEY,
    UserName nvarchar(50),
    Sex int,
    Appellation nvarchar(50),
    Jobs nvarchar(100),
    Department nvarchar(100),
    MobilePhone varchar(50),
    MobileCutty varchar(50),
    OfficePhone varchar(50),
    HomePhone varchar(50),
    OtherPhone varchar(50),
    Fax varchar(50),
    Email varchar(100),
    Company nvarchar(200),
    Address nvarchar(200),
    Zip varchar(20),
    HttpAddress varchar(200),
    Remark nvarchar(500),
    IsPublic int,
    IsInner int,
    CreateUserID bigint,
    CreateDate datetime
)
GO

-- ============================================================ Votes
CREATE TABLE HR_Vote (
    ID bigint IDENTITY(1,1) PRIMARY KEY,
    Title nvarchar(200),
    [Content] ntext,
    VoteKind int,
    Status int,
    BeginDate datetime,
    EndDate datetime,
    MaxCount int,
    VoteUserID varchar(8000),
    IsPublic int,
    ItemCount int,
    ItemFileID bigint,
    FirstFileID bigint,
    SecondFileID bigint,
    ThirdFileID bigint,
    CreateUserID bigint,
    CreateTime datetime DEFAULT getdate(),
    UpdateUserID bigint,
    UpdateTime datetime
)
CREATE TABLE HR_VoteItem (
    ID bigint IDENTITY(1,1) PRIMARY KEY,
    VoteID bigint,
    ItemName nvarchar(500),
    PageURL varchar(500),
    SelectPic varchar(500),
    FileNo varchar(50),
    SelectContent nvarchar(500),
    [Content] nvarchar(2000),
    OrderID int,
    VoteCount int DEFAULT 0,
    PopCount int DEFAULT 0,
    CreateUserID bigint
)
CREATE TABLE HR_VoteList (
    ID bigint IDENTITY(1,1) PRIMARY KEY,
    VoteID bigint,
    ItemID bigint,
    CreateUserID bigint,
    FigerId varchar(100),
    CreateTime datetime DEFAULT getdate()
)
CREATE TABLE HR_VoteUserVote (
    ID bigint IDENTITY(1,1) PRIMARY KEY,
    VoteID bigint,
    UserID bigint,
    FigerId varchar(100),
    CreateTime datetime DEFAULT getdate()
)
GO

-- ============================================================ News and contacts procedures
-- Resource.Query: the resources the user may see (no Office_RelateUser rows, or a row for all, the user,
-- the user's department or role), newest first, page @Page (from 0) of @PageSize; only unread when @IsRead=0.
CREATE PROCEDURE Office_Resource_Query
    @UserID bigint,
    @PageSize int = 20,
    @Page int = 0,
    @IsRead int = -1,
    @KindID varchar(20) = '',
    @Title nvarchar(200) = ''
AS
Select * From (
Select ROW_NUMBER() over(Order By A.CreateDate Desc,A.ID Desc) RowIndex,A.*,
 Case When Exists(Select 1 From Office_ReadLog L WITH(NOLOCK) Where L.DataTable='WEB_Resource' And L.CID=A.ResourceID And L.ReadUserID=@UserID) Then 1 Else 0 End As IsRead
From WEB_Resource A WITH(NOLOCK)
Where (Not Exists(Select 1 From Office_RelateUser B WITH(NOLOCK) Where B.TableName='WEB_Resource' And B.RelateID=A.ResourceID)
  Or Exists(Select 1 From Office_RelateUser B WITH(NOLOCK) Where B.TableName='WEB_Resource' And B.RelateID=A.ResourceID And (
	B.TypeID=0
	Or (B.TypeID=1 And B.CID=@UserID)
	Or (B.TypeID=2 And B.CID IN(Select DepartmentID From System_Users WITH(NOLOCK) Where UserID=@UserID))
	Or (B.TypeID=3 And B.CID IN(Select RoleID From System_RoleUser WITH(NOLOCK) Where UserID=@UserID)))))
 And (@KindID='' Or A.KindID=@KindID)
 And (@Title='' Or A.Title Like '%'+Replace(@Title,'''''','''')+'%')
 And (@IsRead<>0 Or Not Exists(Select 1 From Office_ReadLog L WITH(NOLOCK) Where L.DataTable='WEB_Resource' And L.CID=A.ResourceID And L.ReadUserID=@UserID))
) T Where RowIndex Between @PageSize*@Page+1 And @PageSize*(@Page+1)
Order By RowIndex
GO
-- ResourceKind.QueryKind: the kinds at @ManageLevel.
CREATE PROCEDURE Office_ResourceKind_Query
    @UserID bigint,
    @ManageLevel int,
    @KindID varchar(20) = ''
AS
Select A.* From WEB_ResourceKind A WITH(NOLOCK)
Where A.ManageLevel=@ManageLevel And (@KindID='' Or A.KindID=@KindID)
Order By IsNull(A.OrderID,999999),A.ID
GO
-- Contact.Query(ht): the user's own contacts and the public ones, by @Keyword (escaped by Hashtable2Pl);
-- a company contact (IsInner=1) shows the name, phones and department of its staff record, as Contact.Query(string).
CREATE PROCEDURE Office_Contact_Search
    @UserID bigint,
    @Keyword nvarchar(100) = ''
AS
Set @Keyword=Replace(@Keyword,'''''','''')
Select * From (
Select A.ID,A.Sex,A.Appellation,A.Jobs,A.Fax,A.Email,A.Company,A.Address,A.Zip,A.HttpAddress,A.Remark,A.IsPublic,A.IsInner,A.CreateUserID,A.CreateDate,
 Case When A.IsInner=1 Then U.UserName Else A.UserName End As UserName,
 Case When A.IsInner=1 Then D.DepartmentName Else A.Department End As Department,
 Case When A.IsInner=1 Then U.MobilePhone Else A.MobilePhone End As MobilePhone,
 Case When A.IsInner=1 Then U.MobileCutty Else A.MobileCutty End As MobileCutty,
 Case When A.IsInner=1 Then U.OfficePhone Else A.OfficePhone End As OfficePhone,
 Case When A.IsInner=1 Then U.HomePhone Else A.HomePhone End As HomePhone,
 Case When A.IsInner=1 Then U.OtherPhone Else A.OtherPhone End As OtherPhone,
 Case When A.Sex=0 Then '男' When A.Sex=1 Then '女' Else '' End As SexName,
 Case When A.IsInner=1 Then '公司' Else '私人' End As InnerName
From Office_Contact A WITH(NOLOCK)
 Left Join System_Users U WITH(NOLOCK) On A.IsInner=1 And A.CreateUserID=U.UserID
 Left Join System_Department D WITH(NOLOCK) On U.DepartmentID=D.DepartmentID
Where A.CreateUserID=@UserID Or A.IsPublic=1
) A
Where @Keyword='' Or A.UserName Like '%'+@Keyword+'%' Or A.Department Like '%'+@Keyword+'%' Or A.Company Like '%'+@Keyword+'%'
 Or A.MobilePhone Like '%'+@Keyword+'%' Or A.MobileCutty Like '%'+@Keyword+'%' Or A.OfficePhone Like '%'+@Keyword+'%'
 Or A.HomePhone Like '%'+@Keyword+'%' Or A.OtherPhone Like '%'+@Keyword+'%'
Order By A.ID Desc
GO

-- ============================================================ Mail procedures
-- 收件箱（Mail.Query，值已转义）：本人收到的邮件（Office_MailUser 及发给全体的），未被本人删除，按新到旧分页；@IsRead='0' 只取未读
CREATE PROCEDURE Office_Mail_Search
    @PageSize int = 20,
    @Page int = 0,
    @IsRead varchar(10) = '',
    @Title varchar(2000) = '',
    @UserID bigint
AS
Declare @Total int
Select ROW_NUMBER() over(Order By A.ID Desc) RowNum,A.ID,A.Title,A.SendTag,P.ParamValueName SendTagName,A.FileCount,A.CommentCount,A.SendDate,A.CreateDate,
 A.CreateUserID,U.UserName SendUserName,
 (Case When Exists(Select 1 From Office_MailUser R Where R.MailID=A.ID And R.UserID=@UserID And R.ReadCount>0) Then 1 Else 0 End) IsRead,
 IsNull((Select Max(R.NewComment) From Office_MailUser R Where R.MailID=A.ID And R.UserID=@UserID),0) NewComment
Into #Mail
From Office_Mail A WITH(NOLOCK)
 Left Join System_Users U WITH(NOLOCK) On A.CreateUserID=U.UserID
 Left Join System_ParamValue P WITH(NOLOCK) On P.ParamTypeID='10052201' And A.SendTag=P.ParamValueID
Where A.Status=1
 And (A.MainUser=0 Or A.MinorUser=0 Or Exists(Select 1 From Office_MailUser R Where R.MailID=A.ID And R.UserID=@UserID))
 And Not Exists(Select 1 From Office_MailUser R Where R.MailID=A.ID And R.UserID=@UserID And R.IsDel=1)
 And (@Title='' Or A.Title Like '%'+Replace(@Title,'''''','''')+'%')
 And (@IsRead='' Or (@IsRead='0' And Not Exists(Select 1 From Office_MailUser R Where R.MailID=A.ID And R.UserID=@UserID And R.ReadCount>0))
  Or (@IsRead='1' And Exists(Select 1 From Office_MailUser R Where R.MailID=A.ID And R.UserID=@UserID And R.ReadCount>0)))
Select @Total=Count(*) From #Mail
Select *,@Total TotalCount From #Mail Where RowNum Between @PageSize*@Page+1 And @PageSize*(@Page+1) Order By RowNum
GO
-- 发件箱（Mail.SendSearch，值已转义）：本人创建的邮件，@Status 为空取全部
CREATE PROCEDURE Office_Mail_SendSearch
    @PageSize int = 20,
    @Page int = 0,
    @Status varchar(10) = '',
    @Title varchar(2000) = '',
    @UserID bigint
AS
Declare @Total int
Select ROW_NUMBER() over(Order By A.ID Desc) RowNum,A.ID,A.Title,A.MainUserID,A.MinorUserID,A.SendTag,P.ParamValueName SendTagName,A.FileCount,A.CommentCount,
 A.Status,A.SendDate,A.CreateDate,A.Hits,A.ReadCount
Into #Mail
From Office_Mail A WITH(NOLOCK)
 Left Join System_ParamValue P WITH(NOLOCK) On P.ParamTypeID='10052201' And A.SendTag=P.ParamValueID
Where A.CreateUserID=@UserID
 And (@Status='' Or A.Status=@Status)
 And (@Title='' Or A.Title Like '%'+Replace(@Title,'''''','''')+'%')
Select @Total=Count(*) From #Mail
Select *,@Total TotalCount From #Mail Where RowNum Between @PageSize*@Page+1 And @PageSize*(@Page+1) Order By RowNum
GO
-- 首页（Mail.HomeMyReceive）：最新收到的 @PageSize 封邮件
CREATE PROCEDURE Office_Mail_HomeSearch
    @PageSize int = 10,
    @UserID bigint
AS
Select * From (
 Select ROW_NUMBER() over(Order By A.ID Desc) RowNum,A.ID,A.Title,A.SendDate,A.CreateDate,A.FileCount,U.UserName SendUserName,
  (Case When Exists(Select 1 From Office_MailUser R Where R.MailID=A.ID And R.UserID=@UserID And R.ReadCount>0) Then 1 Else 0 End) IsRead
 From Office_Mail A WITH(NOLOCK)
  Left Join System_Users U WITH(NOLOCK) On A.CreateUserID=U.UserID
 Where A.Status=1
  And (A.MainUser=0 Or A.MinorUser=0 Or Exists(Select 1 From Office_MailUser R Where R.MailID=A.ID And R.UserID=@UserID))
  And Not Exists(Select 1 From Office_MailUser R Where R.MailID=A.ID And R.UserID=@UserID And R.IsDel=1)
) T Where RowNum<=@PageSize Order By RowNum
GO
-- 评论提醒发给邮件创建者；返回一行 (Code, Summary)
CREATE PROCEDURE Office_Mail_CommentToSendUser
    @MailID bigint,
    @UserID bigint
AS
Declare @SendUserID bigint,@Title nvarchar(2000)
Select @SendUserID=CreateUserID,@Title=Title From Office_Mail WITH(NOLOCK) Where ID=@MailID
IF (IsNull(@SendUserID,0)=0)
 Select -1 Code,'操作失败，邮件不存在！' Summary
Else IF (@SendUserID=@UserID)
 Select 0 Code,'本人的邮件，无需提醒' Summary
Else
Begin
 Insert Into System_TimeMessage (ToUserID,SendUserID,[Content],Location,TypeID,WorkID,BusinessDateTime)
 Values (@SendUserID,@UserID,IsNull((Select UserName From System_Users Where UserID=@UserID),'')+'评论了您的邮件《'+IsNull(@Title,'')+'》',
 'javascript:top.ActionPerform(''100522'',''内部邮件'',''../OfficeManagement/RoutinelyManager/Mail/MailIndex.aspx?ID='+Convert(varchar(20),@MailID)+''');',
 '100522',@MailID,GetDate())
 Select 1 Code,'操作成功！' Summary
End
GO
-- 删除（Mail.Del）：@ID 为逗号分隔的邮件号；收到的邮件本人标记删除，本人的草稿直接删除
CREATE PROCEDURE Office_Mail_Del
    @ID varchar(8000),
    @UserID bigint
AS
Update Office_MailUser Set IsDel=1 Where UserID=@UserID And ','+@ID+',' Like '%,'+Convert(varchar(20),MailID)+',%'
Insert Into Office_MailUser(MailID,UserID,IsDel)
 Select A.ID,@UserID,1 From Office_Mail A Where (A.MainUser=0 Or A.MinorUser=0) And ','+@ID+',' Like '%,'+Convert(varchar(20),A.ID)+',%'
 And Not Exists(Select 1 From Office_MailUser R Where R.MailID=A.ID And R.UserID=@UserID)
Delete From Office_Mail Where CreateUserID=@UserID And IsNull(Status,0)<>1 And ','+@ID+',' Like '%,'+Convert(varchar(20),ID)+',%'
GO
-- 标签（Mail.SaveTags）：本人在 @MailID（逗号分隔）上的标签改为 @TagID（逗号分隔，参数 10052005）
CREATE PROCEDURE Office_Mail_UserTagsSave
    @MailID varchar(8000),
    @TagID varchar(8000) = '',
    @UserID varchar(20)
AS
Delete From Office_MailTags Where UserID=@UserID And ','+@MailID+',' Like '%,'+Convert(varchar(20),MailID)+',%'
Insert Into Office_MailTags(MailID,UserID,TagID)
 Select A.ID,@UserID,P.ParamValueID From Office_Mail A,System_ParamValue P
 Where P.ParamTypeID='10052005' And ','+@MailID+',' Like '%,'+Convert(varchar(20),A.ID)+',%' And ','+@TagID+',' Like '%,'+P.ParamValueID+',%'
GO

-- ============================================================ Votes procedures
-- f_splitstr walks the string one character at a time (no CHARINDEX/SUBSTRING in the stand-in).
CREATE FUNCTION f_splitstr(@str varchar(8000), @sep varchar(10))
RETURNS @t TABLE (F1 varchar(100))
AS
BEGIN
    DECLARE @c varchar(1), @piece varchar(8000)
    SET @piece = ''
    WHILE IsNull(@str, '') <> ''
    BEGIN
        SET @c = Convert(varchar(1), @str)
        SET @str = Replace('<f_splitstr>' + @str, '<f_splitstr>' + @c, '')
        IF @c = @sep
        BEGIN
            INSERT INTO @t (F1) VALUES (@piece)
            SET @piece = ''
        END
        ELSE
            SET @piece = @piece + @c
    END
    INSERT INTO @t (F1) VALUES (@piece)
    RETURN
END
GO
-- 在职人员投票：@ItemID 为一个或逗号分隔的多个选项；返回一行 (Code, Summary)，成功时 Summary 为 选项ID:票数:选项名称;...
CREATE PROCEDURE HR_Vote_Vote
    @ItemID varchar(8000),
    @UserID bigint
AS
DECLARE @Item TABLE (ItemID bigint)
DECLARE @VoteID bigint, @Cur bigint, @Summary nvarchar(4000)
Insert Into @Item(ItemID) Select Convert(bigint, F1) From f_splitstr(@ItemID, ',') Where F1<>''
Select @VoteID=Max(VoteID) From HR_VoteItem Where ID In (Select ItemID From @Item)
IF @VoteID Is Null Or Exists(Select 1 From @Item Where ItemID Not In (Select ID From HR_VoteItem Where VoteID=@VoteID))
BEGIN
    Select -1 Code, '投票选项不存在' Summary
    RETURN
END
IF Not Exists(Select 1 From HR_Vote Where ID=@VoteID And Status=1 And BeginDate<=GetDate() And EndDate>=GetDate())
BEGIN
    Select -2 Code, '投票未开始或已结束' Summary
    RETURN
END
IF Not Exists(Select 1 From HR_Vote Where ID=@VoteID And (IsNull(VoteUserID,'')='' Or ','+VoteUserID+',' Like '%,'+Convert(varchar(20),@UserID)+',%'))
BEGIN
    Select -3 Code, '您不在本次投票的人员范围内' Summary
    RETURN
END
IF Exists(Select 1 From HR_VoteList Where VoteID=@VoteID And CreateUserID=@UserID)
BEGIN
    Select -4 Code, '您已经投过票了' Summary
    RETURN
END
IF Exists(Select 1 From HR_Vote Where ID=@VoteID And IsNull(MaxCount,0)>0 And MaxCount<(Select Count(1) From @Item))
BEGIN
    Select -5 Code, '超过了最多可选的项数' Summary
    RETURN
END
Begin Transaction
Insert Into HR_VoteList(VoteID,ItemID,CreateUserID) Select @VoteID, ItemID, @UserID From @Item
Insert Into HR_VoteUserVote(VoteID,UserID) Values(@VoteID,@UserID)
Update HR_VoteItem Set VoteCount=IsNull(VoteCount,0)+1 Where ID In (Select ItemID From @Item)
Commit Transaction
Set @Summary=''
Select @Cur=Min(ItemID) From @Item
While @Cur Is Not Null
Begin
    Select @Summary=@Summary+Convert(varchar(20),ID)+':'+Convert(varchar(20),VoteCount)+':'+IsNull(ItemName,'')+';' From HR_VoteItem Where ID=@Cur
    Select @Cur=Min(ItemID) From @Item Where ItemID>@Cur
End
Select 1 Code, @Summary Summary
GO
-- 非在职人员按指纹Id投票，规则同 HR_Vote_Vote（不限人员范围）
CREATE PROCEDURE HR_OtherVote_Vote
    @ItemID varchar(8000),
    @FigerId varchar(100)
AS
DECLARE @Item TABLE (ItemID bigint)
DECLARE @VoteID bigint, @Cur bigint, @Summary nvarchar(4000)
Insert Into @Item(ItemID) Select Convert(bigint, F1) From f_splitstr(@ItemID, ',') Where F1<>''
Select @VoteID=Max(VoteID) From HR_VoteItem Where ID In (Select ItemID From @Item)
IF @VoteID Is Null Or Exists(Select 1 From @Item Where ItemID Not In (Select ID From HR_VoteItem Where VoteID=@VoteID))
BEGIN
    Select -1 Code, '投票选项不存在' Summary
    RETURN
END
IF Not Exists(Select 1 From HR_Vote Where ID=@VoteID And Status=1 And BeginDate<=GetDate() And EndDate>=GetDate())
BEGIN
    Select -2 Code, '投票未开始或已结束' Summary
    RETURN
END
IF Exists(Select 1 From HR_VoteList Where VoteID=@VoteID And FigerId=@FigerId)
BEGIN
    Select -4 Code, '您已经投过票了' Summary
    RETURN
END
IF Exists(Select 1 From HR_Vote Where ID=@VoteID And IsNull(MaxCount,0)>0 And MaxCount<(Select Count(1) From @Item))
BEGIN
    Select -5 Code, '超过了最多可选的项数' Summary
    RETURN
END
Begin Transaction
Insert Into HR_VoteList(VoteID,ItemID,FigerId) Select @VoteID, ItemID, @FigerId From @Item
Insert Into HR_VoteUserVote(VoteID,FigerId) Values(@VoteID,@FigerId)
Update HR_VoteItem Set VoteCount=IsNull(VoteCount,0)+1 Where ID In (Select ItemID From @Item)
Commit Transaction
Set @Summary=''
Select @Cur=Min(ItemID) From @Item
While @Cur Is Not Null
Begin
    Select @Summary=@Summary+Convert(varchar(20),ID)+':'+Convert(varchar(20),VoteCount)+':'+IsNull(ItemName,'')+';' From HR_VoteItem Where ID=@Cur
    Select @Cur=Min(ItemID) From @Item Where ItemID>@Cur
End
Select 1 Code, @Summary Summary
GO
-- 撤销用户的投票 @ID（HR_VoteUserVote.ID）：删除其选项记录并减少票数；返回一行 (Code, Summary)
CREATE PROCEDURE HR_Vote_UserVoteDel
    @ID bigint,
    @UserID bigint
AS
DECLARE @VoteID bigint
Select @VoteID=VoteID From HR_VoteUserVote Where ID=@ID And UserID=@UserID
IF @VoteID Is Null
BEGIN
    Select -1 Code, '没有找到您的这次投票' Summary
    RETURN
END
Begin Transaction
Update HR_VoteItem Set VoteCount=IsNull(VoteCount,0)-1 Where ID In (Select ItemID From HR_VoteList Where VoteID=@VoteID And CreateUserID=@UserID)
Delete HR_VoteList Where VoteID=@VoteID And CreateUserID=@UserID
Delete HR_VoteUserVote Where ID=@ID
Commit Transaction
Select 1 Code, '撤销投票成功' Summary
GO
-- 用户所投的票（我的投票），ID 供 GetUserVote / DelUserVote 使用
CREATE PROCEDURE HR_Vote_UserVoteList
    @UserID bigint,
    @PageSize int = 9999999,
    @Page int = 0
AS
Select * From (
    Select ROW_NUMBER() over(Order By A.ID Desc) RowNo, A.ID, A.VoteID, A.UserID, A.CreateTime,
        V.Title, V.VoteKind, V.Status, V.BeginDate, V.EndDate
    From HR_VoteUserVote A
    Inner Join HR_Vote V On A.VoteID=V.ID
    Where A.UserID=@UserID
) T Where T.RowNo>@PageSize*@Page And T.RowNo<=@PageSize*@Page+@PageSize
Order By T.RowNo
GO
-- 个人中心：用户可参加的进行中的投票，件数由 @PageSize 限定
CREATE PROCEDURE HR_Vote_GetVoteList
    @UserID bigint,
    @PageSize int = 10,
    @Page int = 0
AS
Select * From (
    Select ROW_NUMBER() over(Order By A.ID Desc) RowNo, A.ID, A.Title, A.VoteKind, A.BeginDate, A.EndDate, A.MaxCount,
        Case When Exists(Select 1 From HR_VoteUserVote U Where U.VoteID=A.ID And U.UserID=@UserID) Then 1 Else 0 End IsVote
    From HR_Vote A
    Where A.Status=1 And A.BeginDate<=GetDate() And A.EndDate>=GetDate()
    And (IsNull(A.VoteUserID,'')='' Or ','+A.VoteUserID+',' Like '%,'+Convert(varchar(20),@UserID)+',%')
) T Where T.RowNo>@PageSize*@Page And T.RowNo<=@PageSize*@Page+@PageSize
Order By T.RowNo
GO
-- 用户看到的一条投票：VoteState 0 未开始 1 进行中 2 已结束；UserVoteID 为其投票记录（0 未投）
CREATE PROCEDURE HR_Vote_Read
    @VoteID bigint,
    @UserID bigint
AS
Select A.*,
    Case When A.BeginDate>GetDate() Then 0 When A.EndDate<GetDate() Then 2 Else 1 End VoteState,
    IsNull((Select Max(U.ID) From HR_VoteUserVote U Where U.VoteID=A.ID And U.UserID=@UserID),0) UserVoteID
From HR_Vote A
Where A.ID=@VoteID And A.Status=1
And (IsNull(A.VoteUserID,'')='' Or ','+A.VoteUserID+',' Like '%,'+Convert(varchar(20),@UserID)+',%')
GO
-- 投票页面的数据：表0 投票，表1 选项及票数，表2 用户所选的选项
CREATE PROCEDURE HR_Vote_GetVote
    @VoteID bigint,
    @UserID bigint
AS
Select A.* From HR_Vote A Where A.ID=@VoteID
Select I.* From HR_VoteItem I Where I.VoteID=@VoteID Order By I.OrderID
Select L.ID, L.ItemID, L.CreateTime From HR_VoteList L Where L.VoteID=@VoteID And L.CreateUserID=@UserID
GO

-- ============================================================ Documents procedures
-- 收文列表（queryMyReceive(ht)，值已转义）：与 queryMyReceive(string) 同一收文规则；@Page 从 0 起；@IsRead=0 只取未读；
-- @IsDel=1（UserDelete.DelDocumentAll(ht)）时把符合条件的发文记为本人已删除
CREATE PROCEDURE Office_Document_Search
    @UserID bigint,
    @Title varchar(200) = '',
    @ClassID varchar(20) = '',
    @StartDate varchar(20) = '',
    @EndDate varchar(20) = '',
    @IsRead int = -1,
    @IsDel int = 0,
    @PageSize int = 20,
    @Page int = 0
AS
Set @Title=Replace(@Title,'''''','''')
Declare @DeptId bigint, @PostId varchar(20)
Select @DeptId=DepartmentID, @PostId=IsNull(post,'0') From System_Users Where UserID=@UserID
Select A.ID Into #Doc From Office_Document A
Where A.ID IN(
    Select RelateID From Office_RelateUser Where TableName IN ('Office_Document_C','Office_Document_M') And TypeID=1 And CID=@UserID
    Union
    Select RelateID From Office_RelateUser Where TableName IN ('Office_Document_C','Office_Document_M') And TypeID=2 And CID=@DeptId
        And RelateID Not IN(Select RelateID From Office_RelateUser Where TableName IN ('Office_Document_C','Office_Document_M') And TypeID=3)
    Union
    Select RelateID From Office_RelateUser Where TableName IN ('Office_Document_C','Office_Document_M') And TypeID=3 And CID=@PostId
        And (RelateID Not IN(Select RelateID From Office_RelateUser Where TableName IN ('Office_Document_C','Office_Document_M') And TypeID=2)
          Or RelateID IN(Select RelateID From Office_RelateUser Where TableName IN ('Office_Document_C','Office_Document_M') And TypeID=2 And CID=@DeptId))
)
And A.ID Not IN(
    Select CID From Office_UserDelete Where TableName='Office_Document' And UserID=@UserID
    Union
    Select CID From Office_UserDelete Where TableName='Office_Document_Send' And CID Not IN(Select CID From Office_ReadLog Where DataTable='Office_Document' And ReadUserID=@UserID)
)
And IsNull(A.Status,0) Not IN (0)
And (@Title='' Or A.Title Like '%'+@Title+'%')
And (@ClassID='' Or A.ClassID=@ClassID)
And (@StartDate='' Or Convert(varchar(10),A.SendDate,120)>=@StartDate)
And (@EndDate='' Or Convert(varchar(10),A.SendDate,120)<=@EndDate)
And (@IsRead<0
    Or (@IsRead=0 And Not Exists(Select 1 From Office_ReadLog Where DataTable='Office_Document' And CID=A.ID And ReadUserID=@UserID))
    Or (@IsRead=1 And Exists(Select 1 From Office_ReadLog Where DataTable='Office_Document' And CID=A.ID And ReadUserID=@UserID)))
IF (@IsDel=1)
    Insert Into Office_UserDelete(TableName,CID,UserID,ActionDate)
    Select 'Office_Document',ID,@UserID,GetDate() From #Doc
ELSE
    Select * From (
        Select ROW_NUMBER() over(Order By A.SendDate Desc,A.ID Desc) As RowNum,A.*,U.UserName As SendUserName,P.ParamValueName As ClassName,
            (Select Count(*) From Office_ReadLog Where DataTable='Office_Document' And CID=A.ID) As ReadNum,
            (Select Count(*) From Office_ReadLog Where DataTable='Office_Document' And CID=A.ID And ReadUserID=@UserID) As MyReadNum,
            (Select Count(*) From Office_Comment Where TableName='Office_Document' And CID=A.ID) As CommentNum
        From Office_Document A
        Left Join System_ParamValue P On A.ClassID=P.ParamValueID And P.ParamTypeID='10052001'
        Left Join System_Users U On A.CreateUserID=U.UserID
        Where A.ID IN(Select ID From #Doc)
    ) T
    Where RowNum Between @PageSize*@Page+1 And @PageSize*(@Page+1)
    Order By RowNum
GO
-- 首页收文（HomeMyReceive(ht)）：最新 @PageSize 条
CREATE PROCEDURE Office_Document_HomeSearch
    @UserID bigint,
    @ClassID varchar(20) = '',
    @PageSize int = 10
AS
Declare @DeptId bigint, @PostId varchar(20)
Select @DeptId=DepartmentID, @PostId=IsNull(post,'0') From System_Users Where UserID=@UserID
Select * From (
    Select ROW_NUMBER() over(Order By A.SendDate Desc,A.ID Desc) As RowNum,A.*,U.UserName As SendUserName,P.ParamValueName As ClassName,
        (Select Count(*) From Office_ReadLog Where DataTable='Office_Document' And CID=A.ID And ReadUserID=@UserID) As MyReadNum
    From Office_Document A
    Left Join System_ParamValue P On A.ClassID=P.ParamValueID And P.ParamTypeID='10052001'
    Left Join System_Users U On A.CreateUserID=U.UserID
    Where A.ID IN(
        Select RelateID From Office_RelateUser Where TableName IN ('Office_Document_C','Office_Document_M') And TypeID=1 And CID=@UserID
        Union
        Select RelateID From Office_RelateUser Where TableName IN ('Office_Document_C','Office_Document_M') And TypeID=2 And CID=@DeptId
            And RelateID Not IN(Select RelateID From Office_RelateUser Where TableName IN ('Office_Document_C','Office_Document_M') And TypeID=3)
        Union
        Select RelateID From Office_RelateUser Where TableName IN ('Office_Document_C','Office_Document_M') And TypeID=3 And CID=@PostId
            And (RelateID Not IN(Select RelateID From Office_RelateUser Where TableName IN ('Office_Document_C','Office_Document_M') And TypeID=2)
              Or RelateID IN(Select RelateID From Office_RelateUser Where TableName IN ('Office_Document_C','Office_Document_M') And TypeID=2 And CID=@DeptId))
    )
    And A.ID Not IN(
        Select CID From Office_UserDelete Where TableName='Office_Document' And UserID=@UserID
        Union
        Select CID From Office_UserDelete Where TableName='Office_Document_Send' And CID Not IN(Select CID From Office_ReadLog Where DataTable='Office_Document' And ReadUserID=@UserID)
    )
    And IsNull(A.Status,0) Not IN (0)
    And (@ClassID='' Or A.ClassID=@ClassID)
) T
Where RowNum<=@PageSize
Order By RowNum
GO
-- 发文列表（Document.Send(ht)，值已转义）：本人所发、未从发文箱删除的发文；@Status<0 为全部；@Page 从 0 起
CREATE PROCEDURE Office_Document_Send_Search
    @UserID bigint,
    @Title varchar(200) = '',
    @ClassID varchar(20) = '',
    @StartDate varchar(20) = '',
    @EndDate varchar(20) = '',
    @Status int = -1,
    @PageSize int = 20,
    @Page int = 0
AS
Set @Title=Replace(@Title,'''''','''')
Select * From (
    Select ROW_NUMBER() over(Order By A.ID Desc) As RowNum,A.*,U.UserName As SendUserName,P.ParamValueName As ClassName,
        (Select Count(*) From Office_ReadLog Where DataTable='Office_Document' And CID=A.ID) As ReadNum,
        (Select Count(*) From Office_Comment Where TableName='Office_Document' And CID=A.ID) As CommentNum
    From Office_Document A
    Left Join System_ParamValue P On A.ClassID=P.ParamValueID And P.ParamTypeID='10052001'
    Left Join System_Users U On A.CreateUserID=U.UserID
    Where A.CreateUserID=@UserID
    And Not Exists(Select 1 From Office_UserDelete Where TableName='Office_Document_Send' And CID=A.ID)
    And (@Status<0 Or IsNull(A.Status,0)=@Status)
    And (@Title='' Or A.Title Like '%'+@Title+'%')
    And (@ClassID='' Or A.ClassID=@ClassID)
    And (@StartDate='' Or Convert(varchar(10),A.SendDate,120)>=@StartDate)
    And (@EndDate='' Or Convert(varchar(10),A.SendDate,120)<=@EndDate)
) T
Where RowNum Between @PageSize*@Page+1 And @PageSize*(@Page+1)
Order By RowNum
GO
-- 发文提醒（SendTimeMessage）：给每个收文人一条 TypeID 10052010 的提醒（Document.Hits 取消）
CREATE PROCEDURE Office_Document_ToMessage
    @ID bigint,
    @UserID bigint
AS
Insert Into System_TimeMessage(ToUserID,SendUserID,[Content],TypeID,WorkID,IsWake,IsRead,CreateDate)
Select U.UserID,@UserID,'请阅读发文：'+IsNull(D.Title,''),'10052010',D.ID,0,0,GetDate()
From System_Users U, Office_Document D
Where D.ID=@ID And U.UserStatus=1
And (
    Exists(Select 1 From Office_RelateUser Where RelateID=D.ID And TableName IN ('Office_Document_C','Office_Document_M') And TypeID=1 And CID=U.UserID)
    Or (Exists(Select 1 From Office_RelateUser Where RelateID=D.ID And TableName IN ('Office_Document_C','Office_Document_M') And TypeID=2 And CID=U.DepartmentID)
        And Not Exists(Select 1 From Office_RelateUser Where RelateID=D.ID And TableName IN ('Office_Document_C','Office_Document_M') And TypeID=3))
    Or (Exists(Select 1 From Office_RelateUser Where RelateID=D.ID And TableName IN ('Office_Document_C','Office_Document_M') And TypeID=3 And CID=U.post)
        And (Not Exists(Select 1 From Office_RelateUser Where RelateID=D.ID And TableName IN ('Office_Document_C','Office_Document_M') And TypeID=2)
          Or Exists(Select 1 From Office_RelateUser Where RelateID=D.ID And TableName IN ('Office_Document_C','Office_Document_M') And TypeID=2 And CID=U.DepartmentID)))
)
And Not Exists(Select 1 From System_TimeMessage Where ToUserID=U.UserID And TypeID='10052010' And WorkID=D.ID And IsNull(IsWake,0)=0)
Select 1 As Code,'已提醒'+Convert(varchar(10),@@ROWCOUNT)+'人' As Summary
GO
-- 评论提醒（Document.CommentMessage）：@ID 为评论（或回复）ID，提醒发文作者（TypeID 101000，Comment.DeleteReply 删除）
CREATE PROCEDURE Office_Comment_ToMessage
    @ID bigint,
    @TypeName varchar(50),
    @FromUserID bigint
AS
Insert Into System_TimeMessage(ToUserID,SendUserID,[Content],TypeID,WorkID,IsWake,IsRead,CreateDate)
Select D.CreateUserID,@FromUserID,IsNull(U.UserName,'')+@TypeName+'了您的发文：'+IsNull(D.Title,''),'101000',C.ID,0,0,GetDate()
From Office_Comment C
Inner Join Office_Document D On C.CID=D.ID
Left Join System_Users U On U.UserID=@FromUserID
Where C.ID=@ID And C.TableName='Office_Document' And D.CreateUserID<>@FromUserID
Select 1 As Code,'操作成功' As Summary
GO
-- 发文标签（UserTags.Save）：@DocumentID 为逗号分隔的发文ID；给这些发文加上标签 @TagID，@IsDel=1 时去掉（@TagID 为空去掉全部）
CREATE PROCEDURE Office_Document_UserTagsSave
    @UserID bigint,
    @DocumentID varchar(2000),
    @TagID varchar(20) = '',
    @IsDel int = 0
AS
IF (@IsDel=1)
    Delete Office_UserTags Where UserID=@UserID And (@TagID='' Or TagID=@TagID)
    And ','+@DocumentID+',' Like '%,'+Convert(varchar(20),DocumentID)+',%'
ELSE
    Insert Into Office_UserTags(DocumentID,UserID,TagID)
    Select A.ID,@UserID,@TagID From Office_Document A
    Where ','+@DocumentID+',' Like '%,'+Convert(varchar(20),A.ID)+',%'
    And Not Exists(Select 1 From Office_UserTags Where DocumentID=A.ID And UserID=@UserID And TagID=@TagID)
GO
-- 阅读情况（ReadLog.QueryLog）：表0 总数，表1 该页（@PageNum 从 1 起）；@Flag 1 已读，2 未读
CREATE PROCEDURE Proc_OfficeReadLog_Query
    @RelateID bigint,
    @TableName varchar(50),
    @Flag varchar(10) = '',
    @PageSize int = 20,
    @PageNum int = 1
AS
Declare @Temp table(TypeID int, CID bigint)
Insert Into @Temp(TypeID,CID)
Select TypeID,CID From Office_RelateUser Where RelateID=@RelateID And TableName Like @TableName+'%'
Select U.UserID,U.UserName,U.DepartmentID,U.OrderID,D.DepartmentName,D.AncestorName,D.OrderStr,B.ReadUserID,B.ReadDate
Into #ReadLog
From System_Users U
Left Join (
    Select ReadUserID,Max(ReadDate) As ReadDate From Office_ReadLog
    Where CID=@RelateID And DataTable=@TableName
    Group By ReadUserID
) B On U.UserID=B.ReadUserID
Left Join System_Department D On U.DepartmentID=D.DepartmentID
Where U.UserStatus=1 And IsNull(U.Account,'')<>''
And (Exists(Select 1 From @Temp Where TypeID=0)
    Or U.UserID IN(Select CID From @Temp Where TypeID=1)
    Or U.DepartmentID IN(Select CID From @Temp Where TypeID=2)
    Or U.UserID IN(Select UserID From System_RoleUser Where RoleID IN(Select CID From @Temp Where TypeID=3)))
And ((@Flag='1' And B.ReadUserID Is Not Null) Or (@Flag='2' And B.ReadUserID Is Null) Or @Flag Not IN('1','2'))
Select Count(*) As AllTotalCount From #ReadLog
Select * From (
    Select ROW_NUMBER() over(Order By R.OrderStr,R.OrderID,R.UserID) As RowNum,R.* From #ReadLog R
) T
Where RowNum Between @PageSize*(@PageNum-1)+1 And @PageSize*@PageNum
Order By RowNum
GO
-- 发文阅读次数（ReadLog.QueryReadCount）：每篇已发出的发文被阅读的次数，多者在前
CREATE PROCEDURE Proc_DocReadCount
    @Title varchar(200) = '',
    @ClassID varchar(20) = '',
    @StartDate varchar(20) = '',
    @EndDate varchar(20) = ''
AS
Select A.ID,A.DocCode,A.Title,A.SendDate,A.Hits,U.UserName As SendUserName,
    (Select Count(*) From Office_ReadLog Where DataTable='Office_Document' And CID=A.ID) As ReadCount
From Office_Document A
Left Join System_Users U On A.CreateUserID=U.UserID
Where IsNull(A.Status,0) Not IN (0)
And (@Title='' Or A.Title Like '%'+@Title+'%')
And (@ClassID='' Or A.ClassID=@ClassID)
And (@StartDate='' Or Convert(varchar(10),A.SendDate,120)>=@StartDate)
And (@EndDate='' Or Convert(varchar(10),A.SendDate,120)<=@EndDate)
Order By ReadCount Desc,A.ID Desc
GO
