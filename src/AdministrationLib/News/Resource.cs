/*
 * Reads resource entries and resource kinds for the current user, through stored procedures and
 * inline SQL, and each call fills a new DataTable. Resource.getResource returns one entry only
 * when the user may see it, and in the same batch it increases that entry's hit count. ReadAll
 * fetches the user's entries through Query in one large page and records a read for each one.
 * ResourceKind derives a management level from a system parameter and the isCommon flag before it
 * calls its procedure.
 */
using System;
using System.Data;
using COSystemLib.Ado;
using COSystemLib;
using COSystemLib.Base;
using System.Collections;
using System.Web;
using AdministrationLib.Document;

namespace AdministrationLib.News
{
    public class Resource : COSystemLib.BusinessBase
    {
        public Resource()
            : base("WEB_Resource")
        {
        }

        public DataTable Query(Hashtable ht)
        {
            // The caller's Hashtable is changed in place: @UserID is filled with the current user
            // when it is missing.
            if (ht["@UserID"] == null) ht.Add("@UserID", SystemUsers.UserID);
            COSystemLib.Base.ParameterList parameter = COSystemLib.Base.PublicFunction.Hashtable2Pl(ht);
            DataTable dataTable = new DataTable();
            COSystemLib.DataSource.RunProc("Office_Resource_Query", parameter, dataTable);
            return dataTable;
        }

        public DataTable getResource(long ID)
        {
            // The batch first resolves the row's ResourceID. It returns the row only if
            // Office_RelateUser grants access to it (TypeID 0 for anyone, 1 for the user, 2 for
            // the user's department, 3 for the user's roles) or if the resource has no
            // Office_RelateUser rows at all. Status is the normal label when LimitDay is 0 or when
            // StartDate plus LimitDay days is not before today. The Hits update runs even when no
            // row is returned.
            string strSQL = @"Declare @ResourceID bigint
Select @ResourceID=ResourceID From WEB_Resource  WITH(NOLOCK)  Where ID=@ID 
Select  
A.* ,B.UserName As CreateUserName,IsNull(R.ReadCount,0) As ReadCount,
CONVERT(VARCHAR(10),A.CreateDate,120) AS CDateTime,CONVERT(VARCHAR(10),A.StartDate,120) AS FStartData, 
 case when A.state=2 then '内网'
when A.state=1 then '外网' when A.state=3 then '内、外网' end AS TypeName, 
 case When A.LimitDay=0 Then '正常' when Convert(VARCHAR(10),DATEADD(day,A.LimitDay,A.StartDate),120)>=Convert(VARCHAR(10),getDate(),120) then '正常' else '过期' end as Status 
From WEB_Resource A WITH(NOLOCK) 
Left Join System_Users B WITH(NOLOCK)  On A.CreateBy=B.UserID 
Left Join (
	Select CID,Count(*) As ReadCount From Office_ReadLog WITH(NOLOCK) 
	Where DataTable='WEB_Resource' And ReadUserID=@UserID And CID=@ResourceID  
	Group By CID 
) R ON A.ResourceID=R.CID
Where 
A.ResourceID IN(
	Select A.RelateID From Office_RelateUser A WITH(NOLOCK) 
	Where  A.RelateID=@ResourceID And A.TableName='WEB_Resource' And 
	(
		A.TypeID=0
		Or (A.TypeID=1 And A.CID=@UserID)
		Or (A.TypeID=2 And A.CID IN(Select DepartmentID From System_Users  WITH(NOLOCK) Where UserID=@UserID))
		Or (A.TypeID=3 And A.CID IN(Select RoleID From System_RoleUser  WITH(NOLOCK) Where UserID=@UserID))
	)
Union  
Select ResourceID As RelateID From  WEB_Resource A  WITH(NOLOCK) 
Left Join Office_RelateUser B WITH(NOLOCK)  ON  B.TableName='WEB_Resource' And A.ResourceID=B.RelateID 
 Where B.ID Is Null And A.ID=@ID )
 And  A.ID =@ID 
Update WEB_Resource Set Hits=IsNull(Hits,0)+1 Where ID=@ID 
";

            DataTable dataTable = new DataTable();
            COSystemLib.Base.ParameterList parameter = new COSystemLib.Base.ParameterList();
            parameter.addParameter("@UserID", System.Data.SqlDbType.BigInt, 0, SystemUsers.UserID);
            parameter.addParameter("@ID", System.Data.SqlDbType.BigInt, 0, ID);
            COSystemLib.DataSource.Query(strSQL, parameter, dataTable);
            return dataTable;
        }


        /// <summary>
        /// 自动全部阅标记阅读
        /// </summary>
        /// <returns></returns>
        public COSystemLib.Base.ReturnCode ReadAll()
        {
            // Code 100 is the result unless a failure below replaces it.
            COSystemLib.Base.ReturnCode rc = new COSystemLib.Base.ReturnCode();
            rc.Code = 100;

            Hashtable ht = new Hashtable();
            // A page size this large with page 0 is meant to bring back every matching entry in
            // one call. The values are passed through to Office_Resource_Query.
            ht.Add("@PageSize", "9999999");
            ht.Add("@Page", 0);
            ht.Add("@IsRead", 0);
            // This call sits outside the try, so an exception from Query propagates instead of
            // becoming code -102.
            DataTable dataTable = new Resource().Query(ht);

            try
            {
                if (dataTable != null && dataTable.Rows.Count > 0)
                {
                    for (int i = 0; i < dataTable.Rows.Count; i++)
                    {
                        DataRow dataRow = dataTable.Rows[i];
                        // The procedure's result must contain a ResourceId column. If it is
                        // missing, an exception is thrown here and the result is -102.
                        long lResource = COSystemLib.Base.PublicFuction.CNullToInt64(dataRow["ResourceId"].ToString());
                        long lr = new ReadLog().add("WEB_Resource", lResource.ToString());
                        // The first negative result stops the loop. Entries that were handled
                        // earlier stay recorded, and the rest are skipped.
                        if (lr < 0)
                        {
                            rc.Code = -101;
                            rc.Summary = "操作失败，执行脚本出错！";
                            break;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                rc.Code = -102;
                rc.Summary = "操作失败，原因：" + e.Message + "！";
            }
            return rc;
        }
    }

    public class ResourceKind : COSystemLib.BusinessBase
    {
        public ResourceKind()
            : base("WEB_ResourceKind")
        {
        }

        public DataTable QueryKind(Hashtable ht)
        {
            return QueryKind(ht, 0);
        }

        public DataTable QueryKind(Hashtable ht, int isCommon)
        {
            SystemParamValue systemParamValue = new SystemParamValue();
            // Levels are chosen in this order: isCommon 1 gives 4; otherwise the setting "1" gives
            // 1; otherwise the level is 3. For example, isCommon 0 with the setting "1" gives 1,
            // and isCommon 1 gives 4 whatever the setting.
            bool pColor = systemParamValue.getParamValue("10000000", "203", 1).Equals("1");
            int managelevel = 3;
            if (isCommon == 1)
            {
                managelevel = 4;
            }
            else if(pColor)
            {
                managelevel = 1;
            }
            if (ht["@UserID"] == null) ht.Add("@UserID", COSystemLib.Ado.SystemUsers.UserID);
            // Hashtable.Add throws if @ManageLevel is already present, so one Hashtable cannot be
            // passed to QueryKind twice.
            ht.Add("@ManageLevel", managelevel);
            COSystemLib.Base.ParameterList parameter = COSystemLib.Base.PublicFunction.Hashtable2Pl(ht);
            DataTable dataTable = new DataTable();
            COSystemLib.DataSource.RunProc("Office_ResourceKind_Query", parameter, dataTable);
            return dataTable;
        }
    }
}
