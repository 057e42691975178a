/*
 * Stores and searches the file records that belong to archive rolls, kept in
 * Administration_Archives_File and linked to rolls by RollID. Search methods build SQL text from
 * optional filters and fill a DataTable. add, update and one delete overload stage values on the
 * inherited Parameters collection and hand them to submit, while the other delete overload and
 * Update run their own statements through COSystemLib.DataSource.Execute. New rows get an id one
 * above the current maximum FileID from getMaxBusinessId, and add also stores a value obtained
 * from SystemFile in fileAccessory.
 */
using System;
using COSystemLib.Ado;
using COSystemLib;
using Base = COSystemLib.Base;
using System.Data;

namespace AdministrationLib.Archives
{
    /// <summary>
    /// 档案文件信息业务组件
    /// </summary>
    public class ArchivesFile : BusinessBase
    {
        public ArchivesFile() : base("Administration_Archives_File") { }

        #region 根据卷编号获取档件文件信息
        /// <summary>
        /// Null or empty arguments add no filter, and quotes are doubled to stay inside the
        /// literal. rollId must match exactly, while the other four match anywhere in the column
        /// through LIKE '%…%', so a fileTitle of "plan" finds "annual plan draft".
        /// </summary>
        public DataTable findByRollId(string rollId,string fileNum,string fileTitle,string fileDuty,string fileKeyWords)
        {
            string sql = " select a.* from Administration_Archives_File a  where 1=1 \n";
            if (rollId != null && rollId != "")
            {
                sql +=" and a.rollId = '"+rollId.Replace("'", "''")+"'  \n";
            }
            if (fileNum != null && fileNum != "")
            {
                sql += " and a.fileNum  like '%"+ fileNum.Replace("'", "''") +"%'  \n";
            }
            if (fileTitle != null && fileTitle != "")
            {
                sql += " and a.fileTitle like '%" + fileTitle.Replace("'", "''") + "%'  \n";
            }
            if (fileDuty != null && fileDuty != "")
            {
                sql += " and a.fileDuty  like '%" + fileDuty.Replace("'", "''") + "%'  \n";
            }
            if (fileKeyWords != null && fileKeyWords != "")
            {
                sql += " and a.fileKeyWords like '%" + fileKeyWords.Replace("'", "''") + "%'  \n";
            }

            // Desc applies only to ID: rows go by OrderID ascending, and rows that share an
            // OrderID show the highest ID first.
            sql += " Order By A.OrderID,A.ID Desc ";
            System.Data.DataTable table = new System.Data.DataTable();
            DataSource.Query(sql, null, table);
            return table; 
        }

        public DataTable Query(string condition)
        {
            // Rolls are left-joined as R, so the raw condition can also filter on roll columns,
            // for example "and R.rollTitle like '%x%'". The condition must begin with AND.
            string sql = " select a.* from Administration_Archives_File A \n Left Join Administration_Archives_Roll R On A.RollID = R.RollID \nwhere 1=1 \n";
            if (!string.IsNullOrEmpty(condition))
                {
                    sql += condition ;  
                }
            sql += " Order By A.OrderID,A.ID Desc ";
            System.Data.DataTable table = new System.Data.DataTable();
            DataSource.Query(sql, null, table);
            return table; 
        }
        #endregion


        /// <summary>
        /// Combines the field filters of the five-argument overload with the roll join of Query and
        /// a raw Condition appended last. Unlike both, it adds no ORDER BY, so row order is left to
        /// the database.
        /// </summary>
        public DataTable findByRollId(string rollId, string fileNum, string fileTitle, string fileDuty, string fileKeyWords, string Condition)
        {
            string sql = " select a.* from Administration_Archives_File a \nLeft Join Administration_Archives_Roll R On A.RollID=R.RollID where 1=1 \n";
            if (rollId != null && rollId != "")
            {
                sql += " and a.rollId = '" + rollId.Replace("'", "''") + "'  \n";
            }
            if (fileNum != null && fileNum != "")
            {
                sql += " and a.fileNum  like '%" + fileNum.Replace("'", "''") + "%'  \n";
            }
            if (fileTitle != null && fileTitle != "")
            {
                sql += " and a.fileTitle like '%" + fileTitle.Replace("'", "''") + "%'  \n";
            }
            if (fileDuty != null && fileDuty != "")
            {
                sql += " and a.fileDuty  like '%" + fileDuty.Replace("'", "''") + "%'  \n";
            }
            if (fileKeyWords != null && fileKeyWords != "")
            {
                sql += " and a.fileKeyWords like '%" + fileKeyWords.Replace("'", "''") + "%'  \n";
            }
            if (Condition != null) sql += Condition;
           
            System.Data.DataTable table = new System.Data.DataTable();
            DataSource.Query(sql, null, table);
            return table;
        }

        #region 获取最大的记录号
        public override long getMaxBusinessId()
        {
            // ISNULL turns the MAX of an empty table into 0. An aggregate without GROUP BY yields
            // one row, so the base fallback runs only if the query filled nothing.
            string sql = " SELECT ISNULL(MAX(FileID),0) AS MaxID FROM " + TableName;
            DataTable table = new DataTable();
            DataSource.Query(sql, null, table);
            if (table != null && table.Rows.Count > 0)
            {
                return Convert.ToInt64(table.Rows[0].ItemArray[0]);
            }
            else
                return base.getMaxBusinessId();
        }
        #endregion

        #region 添加档案文件信息纪录
        /// <summary>
        /// Inserts one file row and returns its new FileID, or submit's code when that code is
        /// negative. outFileId receives the SystemFile value only on success and stays -1
        /// otherwise. The FileID is the current maximum plus one, so with a maximum of 41 the row
        /// gets 42.
        /// </summary>
        public long add(
            string rollId,

            string fileSequence,

            string fileNum,

            string fileTitle,

            string fileDuty,

            string fileDate,

            string filePageAmount,

            string PageIndex,

            string fileCounts,

            string fileKeyWords,

            string registerPerson,

            string validBegin,

            string validEnd,

            string OrderID,

            string remark,

            out long outFileId)
        {
            //返回插入的记录号
            long fileId = this.getMaxBusinessId() + 1;
            SystemFile systemFile = new SystemFile();
            //获取可用文件编辑号
            long newFileId = systemFile.getFileId();
            outFileId = -1;
            // fileId is added on every insert. The optional fields below are added only when
            // non-null, so a null argument adds no parameter for that column.
            this.Parameters.addParameter("@fileId", Base.PublicFuction.CNullToStr(fileId));
            this.Parameters.addParameter("@rollId", rollId);

            if (fileSequence != null)
            {
                this.Parameters.addParameter("@fileSequence", fileSequence);
            }

            if (fileNum != null)
            {
                this.Parameters.addParameter("@fileNum", fileNum);
            }

            if (fileTitle != null)
            {
                this.Parameters.addParameter("@fileTitle", fileTitle);
            }

            if (fileDuty != null)
            {
                this.Parameters.addParameter("@fileDuty", fileDuty);
            }
            // OrderID is added only when it converts to a nonzero number, so "0", and any text
            // that CNullToInt turns into 0, is skipped.
            if (OrderID != null && Base.PublicFuction.CNullToInt(OrderID) != 0)
           {
               this.Parameters.addParameter("@OrderID", OrderID); 
           }
            if (fileDate != null)
            {
                // An empty date becomes 1900-1-1 and, further down, an empty count becomes 0, so
                // blank inputs are stored as these placeholder values. A null still skips the
                // column.
                fileDate = fileDate.Equals("") ? "1900-1-1" : fileDate;
                this.Parameters.addParameter("@fileDate", fileDate);
            }

            if (filePageAmount != null)
            {
                filePageAmount = filePageAmount.Equals("") ? "0" : filePageAmount;
                this.Parameters.addParameter("@filePageAmount", filePageAmount);
            }

            if (PageIndex != null)
            {
                this.Parameters.addParameter("@PageIndex", PageIndex);
            }

            if (fileCounts != null)
            {
                fileCounts = fileCounts.Equals("") ? "0" : fileCounts;
                this.Parameters.addParameter("@fileCounts", fileCounts);
            }

            if (fileKeyWords != null)
            {
                this.Parameters.addParameter("@fileKeyWords", fileKeyWords);
            }

            if (validBegin != null)
            {
                validBegin = validBegin.Equals("") ? "1900-1-1" : validBegin;
                this.Parameters.addParameter("@validBegin", validBegin);
            }

            if (validEnd != null)
            {
                validEnd = validEnd.Equals("") ? "1900-1-1" :validEnd;
                this.Parameters.addParameter("@validEnd", validEnd);
            }

            if (remark != null)
            {
                this.Parameters.addParameter("@remark", remark);
            }

            this.Parameters.addParameter("@registerPerson", registerPerson);
            // The registration time is stamped here from the server clock and is not taken from
            // the caller.
            this.Parameters.addParameter("@registerDateTime", Base.PublicFuction.CDateToStr(System.DateTime.Now));

            this.Parameters.addParameter("@fileAccessory", Base.PublicFuction.CNullToStr(newFileId));
            long intreturn = this.submit(OperatorType.Add, LoggerType.Operation );

            // On success the return value changes from submit's code to the FileID computed at the
            // start.
            if (intreturn >= 0)
            {
                outFileId = newFileId;
                intreturn = fileId;
            }
            return intreturn;
        }
        #endregion

        #region 删除档案文件信息纪录
        public int delete(string Id)
        {
            // Matches on the Id column, not on FileID. The value goes through CNullToInt64 before
            // it is concatenated.
            this.Parameters.addConditions("AND", "Id=" + Base.PublicFuction.CNullToInt64(Id));
            return this.submit(OperatorType.Delete);
        }

        /// <summary>
        /// 根据ID删除
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        public int delete(long id)
        {
            // Runs its own DELETE through COSystemLib.DataSource.Execute, bypassing Parameters and
            // submit, and returns the statement's code.
            string sql = "DELETE FROM Administration_Archives_File WHERE ID=" + id;
            int intreturn = COSystemLib.DataSource.Execute(sql, null).Code;
            return intreturn;
        }

        #endregion

        public Base.ReturnCode Update(long ID,System.Collections.Hashtable ht)
        {
            // GetUpdateSql builds the statement from the hashtable for row ID. The whole
            // ReturnCode is returned, not just its Code.
            string s = Base.PublicFunction.GetUpdateSql(ht, "Administration_Archives_File", ID);
            return COSystemLib.DataSource.Execute(s, null);
        }

        #region 修改档案文件信息
        /// <summary>
        /// Changes the file row selected by Id. Null arguments add no parameter, blank dates become
        /// 1900-1-1 and blank counts become 0. rollId, OrderID and the registration fields cannot
        /// be changed through this method.
        /// </summary>
        public int update(string fileSequence,

            string fileNum,

            string fileTitle,

            string fileDuty,

            string fileDate,

            string filePageAmount,

            string PageIndex,

            string fileCounts,

            string validBegin,

            string validEnd,

            string remark,

            string fileKeyWords,

            string Id)
        {
            if (fileSequence != null)
            {
                this.Parameters.addParameter("@fileSequence", fileSequence);
            }
          

            if (fileNum != null)
            {
                this.Parameters.addParameter("@fileNum", fileNum);
            }

            if (fileTitle != null)
            {
                this.Parameters.addParameter("@fileTitle", fileTitle);
            }

            if (fileDuty != null)
            {
                this.Parameters.addParameter("@fileDuty", fileDuty);
            }

            if (fileDate != null)
            {
                fileDate = fileDate.Equals("") ? "1900-1-1" : fileDate;
                this.Parameters.addParameter("@fileDate", fileDate);
            }

            if (validBegin != null)
            {
                validBegin = validBegin.Equals("") ? "1900-1-1" : validBegin;
                this.Parameters.addParameter("@validBegin", validBegin);
            }

            if (validEnd != null)
            {
                validEnd = validEnd.Equals("") ? "1900-1-1" : validEnd;
                this.Parameters.addParameter("@validEnd", validEnd);
            }
              
            if (remark != null)
            {
                this.Parameters.addParameter("@remark", remark);
            }
            if (filePageAmount != null)
            {
                filePageAmount = filePageAmount.Equals("") ? "0" : filePageAmount;
                this.Parameters.addParameter("@filePageAmount", filePageAmount);
            }

            // PageIndex is the one field that is always added: when it is null, null is passed
            // instead of the field being skipped, unlike every other optional argument here.
            if (PageIndex != null)
            {
                this.Parameters.addParameter("@PageIndex", PageIndex);
            }
            else
            {
                this.Parameters.addParameter("@PageIndex",null);
            }
            if (fileCounts != null)
            {
                fileCounts = fileCounts.Equals("") ? "0" : fileCounts;
                this.Parameters.addParameter("@fileCounts", fileCounts);
            }

            if (fileKeyWords != null)
            {
                this.Parameters.addParameter("@fileKeyWords", fileKeyWords);
            }
            // The row is chosen by Id, and submit is called with LoggerType.Operation, as in add.
            this.Parameters.addConditions("AND", "Id=" + Base.PublicFuction.CNullToInt64(Id));
            return this.submit(OperatorType.Update,LoggerType.Operation );
        }
        #endregion
    }
}
