/*
 * Marks documents as deleted for the current session user by inserting rows into Office_UserDelete
 * (table name, document ID, user ID, time); the document rows themselves stay. InitDoc and the
 * one-argument Del undo marks by deleting those rows. Several methods first clear the user's
 * PageDocuments cache entry, ignoring any cache error, and then run SQL built from the session
 * UserID and from ID lists cleaned by FilterIdList. Del, BackDel and DelCondtion can also call
 * DelDocWake to drop pending reminders for the same documents.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Web;
using System.Data;
using COSystemLib;
using COSystemLib.Base;
using COSystemLib.Tools.NSCache;


namespace AdministrationLib.Document
{
    public class UserDelete : COSystemLib.BusinessBase
    {
        /// <summary>
        /// 初始化对象
        /// </summary>
        public UserDelete()
            : base("Office_UserDelete")
        { }


        /// <summary>
        /// Marks every document linked to the session user in Office_RelateUser, either directly
        /// (TypeID=1) or through the user's department (TypeID=2). It skips documents this user
        /// already marked as Office_Document, documents anyone marked as Office_Document_Send, and
        /// documents whose Status is null or 0. It does not clear the cache.
        /// </summary>
        public int DelDocumentAll(string Condition)
        {
            string SqlString = @"Declare @UserID Bigint 
  Set @UserID=" + HttpContext.Current.Session["UserID"].ToString() + @" 
Insert Into Office_UserDelete(TableName,CID,UserID,ActionDate) 
Select 'Office_Document',ID," + HttpContext.Current.Session["UserID"].ToString() + @",GetDate() 
From Office_Document A
Where A.ID IN(
Select RelateID From Office_RelateUser
  Where 
	    TableName like 'Office_Document_%' 
	    And 
	    (
		    (TypeID=1 And CID=@UserID)
  		Or 
	    	(TypeID=2 And CID IN(Select DepartmentID From System_Users Where UserID=@UserID))
	    )
  )
And A.ID Not IN (
  Select CID From Office_UserDelete Where TableName='Office_Document' And  UserID=@UserID 
  Union 
  Select CID From Office_UserDelete Where TableName='Office_Document_Send' 
) 
And IsNull(A.Status,0) Not IN (0)
";


            // Condition is added after the Status clause, so it must begin with "And" and use
            // alias A; null or empty leaves the filter unchanged.
            if (Condition != null)
            {
                SqlString += Condition;
            }
            return DataSource.Execute(SqlString, null).Code;
        }

        /// <summary>
        /// Each entry becomes a VarChar(2000) parameter, after CStrToSqlStr, named by its key, so
        /// the keys must match the parameters of Office_Document_Search.
        /// </summary>
        public int DelDocumentAll(System.Collections.Hashtable ht)
        {
            ReturnCode rc = new ReturnCode();
            try
            {
                ParameterList pl = new ParameterList();
                IDictionaryEnumerator e = ht.GetEnumerator();
                while (e.MoveNext())
                {
                    pl.addParameter(e.Key.ToString(), SqlDbType.VarChar, 2000, PublicFuction.CStrToSqlStr(e.Value.ToString()));
                }
                // A missing session UserID throws here and is caught by the outer catch, which
                // returns the Code of a new ReturnCode.
                pl.addParameter("@UserID", SqlDbType.BigInt, 0, HttpContext.Current.Session["UserID"].ToString());
                pl.addParameter("@IsDel", SqlDbType.BigInt, 0, "1");
                // This inner empty catch keeps a cache failure from stopping the procedure call
                // below.
                try
                {
                    //清除缓存
                    if (CacheManage.isCacheEnabled)
                    {
                        List<string> _CachekeyList = new List<string>();
                        _CachekeyList.Add(CacheKey.KeyRule.GenKey(CacheKey.SystemCacheKey.PageDocuments, HttpContext.Current.Session["UserID"].ToString()));
                        CacheManage.DeleteLike(_CachekeyList);
                    }
                }
                catch
                { }

                return DataSource.RunProc("Office_Document_Search", pl).Code;
            }
            catch
            { return rc.Code; }
        }
        /// <summary>
        /// 删除文件
        /// </summary>
        /// <param name="CID"></param>
        public int DelDocument(string CID)
        {
            // If no ID parses, the list becomes "-1", so the IN clause stays valid and matches
            // only an ID of -1.
            CID = FilterIdList(CID);
            // Any document ID may be marked here, not only the user's own, and IDs that are
            // already marked are not skipped.
            string SqlString = @"Insert Into Office_UserDelete(TableName,CID,UserID,ActionDate) 
Select 'Office_Document',ID," + HttpContext.Current.Session["UserID"].ToString() + @",GetDate() 
From Office_Document 
Where ID IN(" + CID + @") 
";
            try
            {
                //清除缓存
                if (CacheManage.isCacheEnabled)
                {
                    List<string> _CachekeyList = new List<string>();
                    _CachekeyList.Add(CacheKey.KeyRule.GenKey(CacheKey.SystemCacheKey.PageDocuments, HttpContext.Current.Session["UserID"].ToString()));
                    CacheManage.DeleteLike(_CachekeyList);
                }
            }
            catch
            { }
            return DataSource.Execute(SqlString, null).Code;
        }

        /// <summary>
        /// 删除
        /// </summary>
        public int Del(string CID, string TableName)
        {
            CID = FilterIdList(CID);
            // Only documents created by the session user are marked. Quotes in TableName are
            // doubled so it stays inside the string literal.
            string SqlString = @"Insert Into Office_UserDelete(TableName,CID,UserID,ActionDate) 
Select '" + TableName.Replace("'", "''") + @"',ID," + HttpContext.Current.Session["UserID"].ToString() + @",GetDate() 
From Office_Document 
Where ID IN(" + CID + @") 
And CreateUserID=" + HttpContext.Current.Session["UserID"].ToString() + @" 
";
            // The match is case-sensitive. Reminders are deleted before the insert runs, whatever
            // the insert's outcome.
            if (TableName.Equals("Office_Document_Send"))
                DelDocWake(" And A.ID IN(" + CID + ")");
            try
            {
                //清除缓存
                if (CacheManage.isCacheEnabled)
                {
                    List<string> _CachekeyList = new List<string>();
                    _CachekeyList.Add(CacheKey.KeyRule.GenKey(CacheKey.SystemCacheKey.PageDocuments, HttpContext.Current.Session["UserID"].ToString()));
                    CacheManage.DeleteLike(_CachekeyList);
                }
            }
            catch
            { }

            return DataSource.Execute(SqlString, null).Code;
        }


        public int BackDel(string CID, string TableName)
        {
            CID = FilterIdList(CID);
            // The mark and the removal of Office_RelateUser rows run in one SQL transaction. The
            // relation rows are removed for all users of these IDs, while marks are written only
            // for the creator's own documents.
            string SqlString = @"begin transaction 
Insert Into Office_UserDelete(TableName,CID,UserID,ActionDate) 
Select '" + TableName.Replace("'", "''") + @"',ID," + HttpContext.Current.Session["UserID"].ToString() + @",GetDate() 
From Office_Document 
Where ID IN(" + CID + @") 
And CreateUserID=" + HttpContext.Current.Session["UserID"].ToString() + @" 
delete Office_RelateUser where TableName like 'Office_Document%' and RelateID in (" + CID + @") 
commit transaction 
";
            // Here reminders are cleared when TableName is Office_Document, the opposite case from
            // Del.
            if (TableName.Equals("Office_Document"))
                DelDocWake(" And A.ID IN(" + CID + ")");
            try
            {
                //清除缓存
                if (CacheManage.isCacheEnabled)
                {
                    List<string> _CachekeyList = new List<string>();
                    _CachekeyList.Add(CacheKey.KeyRule.GenKey(CacheKey.SystemCacheKey.PageDocuments, HttpContext.Current.Session["UserID"].ToString()));
                    CacheManage.DeleteLike(_CachekeyList);
                }
            }
            catch
            { }

            return DataSource.Execute(SqlString, null).Code;
        }

        //删除文件的提醒
        public void DelDocWake(string Condition)
        {
            string sqlstring = " Delete System_TimeMessage Where TypeID IN('10052010') And IsNull(IsWake,0) IN(0) And WorkID IN(Select A.ID From Office_Document A Where 1=1\n" + Condition + ")";
            DataSource.Execute(sqlstring, null);
        }




        /// <summary>
        /// Marks the session user's own documents that no one has marked as Office_Document_Send,
        /// narrowed by Condition (alias A, starting with "And"). An empty Condition marks all of
        /// them, and the same Condition drives DelDocWake.
        /// </summary>
        public int DelCondtion(string Condition, string TableName)
        {
            string SqlString = "Insert Into Office_UserDelete(TableName,CID,UserID,ActionDate) "
                        + "\nSelect '" + TableName.Replace("'", "''") + "',A.ID," + HttpContext.Current.Session["UserID"].ToString() + @",GetDate() 
From Office_Document A 
Where A.CreateUserID=" + HttpContext.Current.Session["UserID"].ToString() + " \n And A.ID Not IN(     Select CID From Office_UserDelete Where TableName='Office_Document_Send' \n) \n" + Condition;
            if (TableName.Equals("Office_Document_Send"))
                DelDocWake(Condition);
            try
            {
                //清除缓存
                if (CacheManage.isCacheEnabled)
                {
                    List<string> _CachekeyList = new List<string>();
                    _CachekeyList.Add(CacheKey.KeyRule.GenKey(CacheKey.SystemCacheKey.PageDocuments, HttpContext.Current.Session["UserID"].ToString()));
                    CacheManage.DeleteLike(_CachekeyList);
                }
            }
            catch
            { }

            return DataSource.Execute(SqlString, null).Code;
        }

        /// <summary>
        /// 使用权限重新定义
        /// </summary>
        /// <param name="CID"></param>
        public int InitDoc(string CID)
        {
            CID = FilterIdList(CID);
            string SqlString = @"Delete Office_UserDelete 
Where  
TableName='Office_Document' 
And CID IN(" + CID + @") 
Delete Office_ReadLog 
 Where 
DataTable='Office_Document' 
And CID IN(" + CID + @") 

";
            return DataSource.Execute(SqlString, null).Code;
        }
        /// <summary>
        /// 删除本人的删除日志
        /// </summary>
        /// <param name="ID"></param>
        public int Del(string ID)
        {
            ID = FilterIdList(ID);
            return DataSource.Execute(" Delete Office_UserDelete Where ID IN(" + ID + @") 
 And UserID=" + HttpContext.Current.Session["UserID"].ToString() + @" ", null).Code;
        }

        /// <summary>
        /// Splits on commas, trims spaces and single quotes, and keeps items that parse as long.
        /// For example, "12, '7',x" gives "12,7". Null, empty, or no valid item gives "-1".
        /// </summary>
        private static string FilterIdList(string ids)
        {
            if (string.IsNullOrEmpty(ids))
                return "-1";
            List<string> list = new List<string>();
            foreach (string item in ids.Split(','))
            {
                long id;
                if (long.TryParse(item.Trim().Trim('\''), out id))
                    list.Add(id.ToString());
            }
            return list.Count > 0 ? string.Join(",", list.ToArray()) : "-1";
        }
    }
}
