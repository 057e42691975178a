/*
 * Stores and reads comments in the Office_Comment table, where a TableName and CID pair identifies
 * the commented record, and replies live in the same table, linked to their parent comment through
 * ReplyID. Top-level comments and replies are listed newest first, each with the poster's name and
 * department. add, Update and the Delete methods fill the inherited Parameters and conditions and
 * then call submit. addReply and DeleteReply each send their own transaction batch that also keeps
 * the parent's ReplyCount in step.
 */
using System;
using System.Linq;
using COSystemLib;
using COSystemLib.Ado;
using COSystemLib.Base;
using System.Data;
using System.Web;
namespace AdministrationLib.Document
{
    public class Comment:BusinessBase
    {
        /// <summary>
        /// Hands the Office_Comment table name to BusinessBase for the submit-based methods below.
        /// </summary>
        public Comment()
            : base("Office_Comment")
	    { }
        public DataTable Find(Int64 ID)
        {
            // The left join keeps a comment even when its creator has no System_Users row;
            // UserName is then null.
            string strSql = @"select a.*,b.UserName from Office_Comment a WITH(NOLOCK) 
 left join System_Users b WITH(NOLOCK) on a.CreateUserID=b.UserID 
 where a.ID=" + ID;
            DataTable dataTable = new DataTable();
            DataSource.Query(strSql, null, dataTable);
            return dataTable;
        }

        public DataTable FindList(string TableName, Int64 CID)
        {
            // ISNULL(a.ReplyID,0)<1 keeps only top-level comments: a null ReplyID becomes 0 and is
            // kept, while a row with ReplyID 42 is a reply and is dropped.
            string strSql = @"select a.*,b.UserName,C.DepartmentName,C.AncestorName from Office_Comment a WITH(NOLOCK) 
 left join System_Users b WITH(NOLOCK) on a.CreateUserID=b.UserID 
 left join System_Department C WITH(NOLOCK) on b.DepartmentID=C.DepartmentID 
 where A.TableName=@TableName And a.CID=" + CID+" And  ISNULL(a.ReplyID,0)<1 order by a.ID Desc ";
            ParameterList pl = new ParameterList();
            // A null TableName is sent as an empty string, so it matches only rows whose TableName
            // is empty.
            pl.addParameter("@TableName", SqlDbType.NVarChar, 0, TableName ?? string.Empty);
            DataTable dataTable = new DataTable();
            DataSource.Query(strSql, pl, dataTable);
            return dataTable;
        }

        public DataTable FindReplyList(string TableName, Int64 CommentID)
        {
            // Returns only the direct replies of one comment, and it also filters on TableName.
            string strSql = @"select a.*,b.UserName,C.DepartmentName,C.AncestorName from Office_Comment a WITH(NOLOCK) 
 left join System_Users b WITH(NOLOCK) on a.CreateUserID=b.UserID 
 left join System_Department C WITH(NOLOCK) on b.DepartmentID=C.DepartmentID 
 where A.TableName=@TableName And a.ReplyID=" + CommentID + "  order by a.ID Desc ";
            ParameterList pl = new ParameterList();
            pl.addParameter("@TableName", SqlDbType.NVarChar, 0, TableName ?? string.Empty);
            DataTable dataTable = new DataTable();
            DataSource.Query(strSql, pl, dataTable);
            return dataTable;
        }
        public int add(string TableName, Int64 CID,string Content)
        {
            Parameters.addParameter("@TableName", TableName);
            Parameters.addParameter("@CID", CID.ToString());
            Parameters.addParameter("@Content", Content);
            // Needs a UserID in the current session; if that entry is null, ToString throws before
            // anything is submitted.
            Parameters.addParameter("@CreateUserID", HttpContext.Current.Session["UserID"].ToString());
            Parameters.addParameter("@CreateDate", DateTime.Now.ToString());
            return submit(OperatorType.Add, LoggerType.System);
        }
        public ReturnCode addReply(string TableName, Int64 CID, Int64 CommentID, string Content, out Int64 ReplyID)
        {
            DataSet dsTmp = new DataSet();
            //事务
            string strSql = "Begin Transaction \n";
            // One batch inserts the reply with its parent's ID in ReplyID, then selects the new
            // identity as the first result set, then raises the parent's ReplyCount, treating null
            // as 0.
            strSql += " insert into Office_Comment(TableName,CID,Content,CreateDate,CreateUserID,ReplyID) ";
            strSql += " values (@TableName," + CID + ",@Content,GETDATE()," + SystemUsers.UserID + "," + CommentID + ") \n";
            strSql += " select @@IDENTITY \n";
            strSql += " update Office_Comment set ReplyCount=ISNULL(ReplyCount,0)+1 where ID=" + CommentID + " \n";
            strSql += "Commit Transaction";
            ParameterList pl = new ParameterList();
            pl.addParameter("@TableName", SqlDbType.NVarChar, 0, TableName ?? string.Empty);
            pl.addParameter("@Content", SqlDbType.NVarChar, 0, Content ?? string.Empty);
            ReturnCode Rc = DataSource.QueryDataSet(strSql, pl, dsTmp);
            // The new reply's ID is read from the first row of the first result table; it is 0
            // when the batch returned no table.
            ReplyID = dsTmp.Tables.Count > 0 ? PublicFuction.CNullToInt64(dsTmp.Tables[0].Rows[0][0]) : 0;
            return Rc;
        }
        public ReturnCode DeleteReply(Int64 ReplyID)
        {
            //事务
            string strSql = "Begin Transaction  \n";

            //删除主表数据
            strSql += " declare @CommentID bigint; \n";
            // The parent ID is read before the delete, because the row is gone afterwards; if the
            // row has no ReplyID, @CommentID stays null and the count update matches nothing.
            strSql += "select @CommentID=ReplyID from  Office_Comment where ID=@ID \n";
            strSql += "update Office_Comment set ReplyCount=ReplyCount-1 where ID =@CommentID \n";
            strSql += "delete Office_Comment where ID=@ID \n";

            // Also removes the current user's type '101000' messages whose WorkID is this reply.
            strSql += "delete System_TimeMessage where SendUserID=@SendUserID and TypeID='101000' and WorkID=@ID \n";
            strSql += "Commit Transaction \n";

            ParameterList pl = new ParameterList();
            pl.addParameter("@ID", SqlDbType.BigInt, 0, ReplyID);
            pl.addParameter("@SendUserID", SqlDbType.BigInt, 0, SystemUsers.UserID);
            ReturnCode Rc = DataSource.Execute(strSql, pl);
            return Rc;
        }

        public int Delete(Int64 ID)
        {
            Parameters.addConditions("AND", "Id=" + ID);
            return submit(OperatorType.Delete, LoggerType.System);
        }
        public int Delete1(Int64 CID)
        {
            // Matches on CID alone, so comments and replies for that CID are removed under every
            // TableName; no logger type is passed here.
            Parameters.addConditions("AND", "CID=" + CID);
            return submit(OperatorType.Delete);
        }
        public int Update(Int64 ID,string Content)
        {
            Parameters.addParameter("@Content", Content);
            Parameters.addConditions("AND", "ID=" + ID);
            return submit(OperatorType.Update, LoggerType.System);
        }
        /// <summary>
        /// Unlike the two-argument overload, this one also replaces the author and resets
        /// CreateDate to now.
        /// </summary>
        public int Update(Int64 ID, string Content, string UserID)
        {
            Parameters.addParameter("@Content", Content);
            Parameters.addParameter("@CreateUserID", UserID);
            Parameters.addParameter("@CreateDate", DateTime.Now.ToString());
            Parameters.addConditions("AND", "ID=" + ID);
            return submit(OperatorType.Update, LoggerType.System);
        }
    }
}
