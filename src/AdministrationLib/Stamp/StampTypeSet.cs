/*
 * Reads and edits the stamp type hierarchy in Administration_StampType. Each row points to its
 * parent through FatherID and stores its depth in LayerID. findA, GetReportSet and delete walk the
 * hierarchy with T-SQL loops inside one batch. add and update use the inherited BusinessBase
 * pipeline, and add derives LayerID from the parent through getLayer. findAll orders by LayerID,
 * then OrderID, so parents come before their children.
 */
namespace AdministrationLib.Stamp
{
    using System;
    using System.Data;
    using System.Data.SqlClient;
    using COSystemLib;
    using COSystemLib.Ado;
    using COSystemLib.Base;


    /// <summary>
    /// 印章类型Class。
    /// </summary>
    public class StampTypeSet : BusinessBase
    {
        /// <summary>
        /// 构造函数
        /// </summary>
        public StampTypeSet() : base("Administration_StampType")
        { }

        /// <summary>
        /// 根据StampTypeID查找A包括所有的自身和父节点
        /// </summary>
        /// <param name="StampTypeID">StampTypeID</param>
        public DataTable findA(string StampTypeID)
        {
            // Walks downward from @StampTypeID. At each level one entry is taken from #stack,
            // written to #FileList with that level, removed, and its children pushed at @Lvl+1.
            // When a level is empty the walk steps back up, and it ends at -1. Example: A has
            // children B and C, and B has child D; the output is A 0, B 1, D 2, C 1, or with C
            // before B. The order among siblings is not fixed, and LayerID here is depth below the
            // start, not the stored column.
            string strQuery = @" DECLARE @lvl smallint          --层次关系 
  DECLARE @c_ID int 
 DECLARE @title varchar(250)    --标题 
  DECLARE @Child_node varchar(50) 
  select @Child_node=@StampTypeID 
  --create temporary table  
  CREATE TABLE #stack (Child_node varchar(50),Lvl smallint) 
  --create target table 
  CREATE TABLE #FileList( 
  LayerID smallint, 
  FatherID varchar(250), 
  StampTypeID int, 
  StampTypeName varchar(250)  
  ) 
  --initial 
  INSERT INTO #stack VALUES(@Child_node,0) 
   
  SELECT @Lvl = 0 
  --main loop 
  WHILE @Lvl > -1 
  BEGIN 
     IF EXISTS(SELECT * FROM #stack WHERE Lvl = @Lvl) 
     BEGIN 
  	SELECT @Child_node = Child_node 
  	FROM #stack 
  	WHERE Lvl = @Lvl 
  	INSERT INTO #FileList (LayerID,FatherID,StampTypeID,StampTypeName ) 
  	 ( SELECT @lvl,FatherID,StampTypeID,StampTypeName FROM Administration_StampType WHERE StampTypeID = @Child_node ) 
  	 DELETE FROM #stack 
  	WHERE Lvl = @Lvl AND Child_node = @Child_node 
  	INSERT INTO #stack 
  	SELECT StampTypeID,@Lvl +1 
  	FROM Administration_StampType 
  	WHERE FatherID = @Child_node 
  	IF @@ROWCOUNT > 0 
      	 SELECT @Lvl = @Lvl + 1 
     END 
     ELSE 
     	SELECT @Lvl = @Lvl - 1 
  END 
  SELECT * FROM #FileList 
   
  DROP Table #FileList 
  DROP Table #stack 
 ";
            ParameterList myPra = new ParameterList();
            // A null id is sent as an empty string.
            myPra.addParameter("@StampTypeID", System.Data.SqlDbType.VarChar, 0, StampTypeID ?? "");

            DataTable dt = new DataTable();

            DataSource.Query(strQuery, myPra, dt);
            return dt;
        }

        /// <summary>
        /// 查找排序过的StampTypeTree
        /// </summary>
        /// <returns>排序过的StampTypeSet和相关Subject信息</returns>
        public DataTable queryAll()
        {
            // The first sort key is text, so ids compare as strings; for example "10|" sorts
            // before "9|". OrderID and StampTypeID only order rows whose joined keys are equal.
            string strQuery = " SELECT * FROM " + TableName + @" 
 ORDER BY [AncestorID]+CONVERT(VARCHAR(20),[StampTypeID])+'|',[OrderID],[StampTypeID]
";
            DataTable dt = new DataTable();

            DataSource.Query(strQuery, null, dt);
            return dt;
        }

        /// <summary>
        /// 获取报表级别节点
        /// </summary>
        /// <returns>排序过的StampTypeSet和相关Subject信息</returns>
        public DataTable GetReportSet(long ID)
        {
            // Climbs from ID through FatherID and stops at a row that has a non-empty ReportID or
            // no parent, then returns that row. Example: with 5→3→1 and a ReportID only on 3, it
            // returns row 3. ID is a long, so only a number enters the batch. An unknown ID
            // returns no rows.
            string strQuery = @"Declare @ID bigint 
Set @ID=" + ID + @" 
While Exists(select * from Administration_StampType Where StampTypeID= @ID And IsNull(FatherID,'')!='' 
	And StampTypeID Not IN(Select StampTypeID From Administration_StampType Where StampTypeID= @ID And IsNull(ReportID,'')!='') ) 
Begin
	select @ID=Convert(bigint,FatherID) from Administration_StampType Where StampTypeID=@ID
End
select * from Administration_StampType Where StampTypeID=@ID 
";
            DataTable dt = new DataTable();

            DataSource.Query(strQuery, null, dt);
            return dt;
        }

        /// <summary>
        /// Ordering by LayerID first puts each parent before its children, which StampTypeTree.load
        /// depends on. The rows go into the inherited Datatable instead of being returned.
        /// </summary>
        public override int findAll()
        {
            string strQuery = " SELECT * FROM " + TableName + " ORDER BY LayerID,OrderID";
            return submit(strQuery, OperatorType.FindAll);
        }

        public DataTable queryAll(String StyleCatalog)
        {
            string strQuery = " SELECT * FROM " + TableName + @" 
";
            if (StyleCatalog != null && !StyleCatalog.Equals(""))
            {
                // A null or empty StyleCatalog returns every row. Otherwise rows are filtered by
                // StyleID against the list built by FormatStrIN.
                strQuery = strQuery + " Where StyleID IN(" + PublicFuction.FormatStrIN(StyleCatalog.Trim()) + ") \n";
            }
            strQuery = strQuery + " ORDER BY LayerID,OrderID";

            DataTable dt = new DataTable();

            DataSource.Query(strQuery, null, dt);
            return dt;
        }

        public int getLayer(string StampTypeID)
        {
            // Returns 0 when the row is missing or its LayerID is null.
            string sql = " SELECT ISNULL(LayerID,0) AS LayerID FROM " + TableName + " WHERE StampTypeID = @StampTypeID";
            ParameterList myPra = new ParameterList();
            myPra.addParameter("@StampTypeID", System.Data.SqlDbType.VarChar, 0, StampTypeID ?? "");
            DataTable dt = new DataTable();
            DataSource.Query(sql, myPra, dt);
            if (dt != null && dt.Rows.Count > 0)
            {
                return PublicFuction.CNullToInt(dt.Rows[0].ItemArray[0]);
            }
            return 0;
        }

        public DataTable Query(String Condition)
        {
            // "Where 1=1" lets Condition start with AND in every case.
            string strQuery = " SELECT A.* FROM " + TableName + " A  \n Where 1=1 ";
            if (!String.IsNullOrEmpty(Condition))
                strQuery += Condition;
            strQuery += " ORDER BY A.LayerID,A.OrderID";

            DataTable dt = new DataTable();

            DataSource.Query(strQuery, null, dt);
            return dt;
        }

        /// <summary>
        /// 根据ClassID查找class
        /// </summary>
        /// <param name="StampTypeID">StampTypeID</param>
        public int findClass(string StampTypeID)
        {
            // Quotes are doubled so the id stays inside a string literal. The rows go into the
            // inherited Datatable.
            string sql = " SELECT * From " + TableName + " Where StampTypeID = '" + (StampTypeID ?? "").Replace("'", "''") + "' " +
                             "order by OrderID";
            return submit(sql, OperatorType.FindAll);
        }

        /// <summary>
        /// 判断StampTypeID是否为叶子节点(true:是 false:不是)
        /// </summary>
        /// <param name="StampTypeID">StampTypeID</param>
        public bool isLeaf(string StampTypeID)
        {
            // A node is a leaf when no row names it as FatherID, so an id that does not exist is
            // also reported as a leaf.
            string sql = " SELECT * From " + TableName + " Where FatherID = @StampTypeID";
            ParameterList myPra = new ParameterList();
            myPra.addParameter("@StampTypeID", System.Data.SqlDbType.VarChar, 0, StampTypeID ?? "");
            DataTable dt = new DataTable();
            DataSource.Query(sql, myPra, dt);
            if (dt.Rows.Count > 0)
            {
                return false;
            }
            else
            {
                return true;
            }
        }

        public int add(String StampTypeName, String Remark, String FatherID, String OrderID, String Flag)
        {

            // LayerID is one more than the parent's. Example: a parent at LayerID 2 gives 3; a
            // FatherID that is not found gives 0 + 1 = 1.
            int layerid = getLayer(FatherID) + 1;
            this.Parameters.addParameter("@StampTypeName", StampTypeName);
            this.Parameters.addParameter("@Remark", Remark);
            this.Parameters.addParameter("@FatherID", FatherID);
            this.Parameters.addParameter("@LayerID", layerid.ToString());
            this.Parameters.addParameter("@OrderID", OrderID);
            // A null or empty Flag is replaced by the fixed eight-character default.
            this.Parameters.addParameter("@Flag", String.IsNullOrEmpty(Flag) ? "00000000" : Flag);
            return this.submit(OperatorType.Add);
        }

        /// <summary>
        /// 删除印章类别表记录
        /// </summary>
        /// <param name="Id">主键</param>
        /// <returns>影响行数</returns>
        public int delete(long Id)
        {
            // Collects Id and all its descendants in #temp1, one layer per pass, from the node's
            // own LayerID to the deepest layer in the table. Each pass adds rows whose parent is
            // already in #temp1 and whose LayerID equals @curlayer. One statement then deletes
            // them all. The walk depends on each child's LayerID being its parent's plus one, as
            // add sets it.
            string strQuery = @"declare @inID int 
declare @curlayer int 
declare @maxlayer int 
set @inID=" + Convert.ToString(Id) + @" 
select @curlayer=ISNULL(LayerID,0) from " + TableName + @" where  StampTypeID= @inID 
select @maxlayer=ISNULL(max(LayerID),0) from " + TableName + @"  
CREATE TABLE  #temp1( 
	StampTypeID bigint not null 
 ) 
insert into #temp1 (StampTypeID) values(@inID) 
while @curlayer<=@maxlayer 
	begin 
	insert into #temp1 (StampTypeID)  select StampTypeID from Administration_StampType where FatherID in(select StampTypeID from #temp1) and LayerID=@curlayer 
	set @curlayer=@curlayer+1 
	end 
Delete  " + TableName + @" where StampTypeID in (select DISTINCT  StampTypeID from #temp1) 
DROP Table #temp1 ";
            // Shows a success or failure message through PopMsg and returns the code in both
            // cases.
            ReturnCode rc = DataSource.Execute(strQuery, null);
            if (rc.Code > 0)
            {
                PublicFuction.PopMsg("处理成功!");
            }
            else
            {
                PublicFuction.PopMsg("处理失败!" + rc.Message);
            }
            return rc.Code;
        }

        /// <summary>
        /// 修改印章类别表记录
        /// </summary>
        /// <param name="id">主键</param>
        /// <returns>影响行数</returns>
        public int update(string StampTypeName, String Remark, String OrderID, long id)
        {
            this.Parameters.addParameter("@StampTypeName", StampTypeName);
            this.Parameters.addParameter("@OrderID", OrderID);
            this.Parameters.addParameter("@Remark", Remark);
            // The id is a long, so only a number enters the condition. FatherID and LayerID are
            // not touched, so update never moves a node.
            this.Parameters.addConditions("AND", "StampTypeID=" + Convert.ToString(id));
            return this.submit(OperatorType.Update);
        }
    }
}
