/*
 * Manages archive rolls, the containers that group file records, in Administration_Archives_Roll.
 * Four search methods assemble SQL text and fill a DataTable, joining users and departments, the
 * catalog, or the file table for per-file counts, date ranges or filters. Inserts and updates
 * stage values on the inherited Parameters collection and call submit. Each comes in two
 * overloads: a shorter one that skips most null arguments, and a longer one with TaskID and Number
 * that writes every column through CNullToStr. New RollIDs are the current maximum plus one, and
 * deleting by RollID removes the roll's files first inside one transaction.
 */
using System;
using System.Text;
using COSystemLib.Ado;
using COSystemLib;
using Base = COSystemLib.Base;
using System.Data;

namespace AdministrationLib.Archives
{
    /// <summary>
    /// 档案卷信息业务组件
    /// </summary>
    public class ArchivesRoll : BusinessBase
    {
        public ArchivesRoll() : base("Administration_Archives_Roll") { }

        #region 按条件获取卷信息
        /// <summary>
        /// condition is appended first, raw, and must start with AND; it may filter on a, on b
        /// (users) or on dd (departments). rollType matches exactly. rollNum is compared with LIKE
        /// against the archivesNum column, and rollTitle against rollTitle.
        /// </summary>
        public DataTable findByRollCondition(string condition,string rollType,string rollNum,string rollTitle)
        {
            // rollPerson is compared as text, so userId is converted to varchar(20) first. A roll
            // whose person matches no user still appears, with null user columns.
            string sql = " select a.* from Administration_Archives_Roll a  \n Left Join system_users b on a.rollPerson=convert(varchar(20),b.userId) \n left join System_Department dd on a.DepartmentID=dd.DepartmentID \n  Where 1=1 \n";
            if (condition != null)
            {
                sql += condition+"\n";
            }
            if (rollType != null && rollType != "")
            {
                sql += " and a.rollType = '"+rollType.Replace("'", "''")+"'  \n";
            }
            if (rollNum != null && rollNum != "")
            {
                sql += " and a.archivesNum like '%" +rollNum.Replace("'", "''") + "%'  \n";
            }
            if (rollTitle != null && rollTitle != "")
            {
                sql += " and a.rollTitle like '%" +rollTitle.Replace("'", "''") + "%'  \n";
            }
            // Rows sort by rollNum, then archivesNum. findRoll, findRoll1 and findByFileCondition
            // use the same order.
            sql += " Order By A.rollNum,A.archivesNum \n ";
            System.Data.DataTable table = new System.Data.DataTable();
            DataSource.Query(sql, null, table);
            return table; 
        }

        public System.Data.DataTable findRoll(string Condition)
        {
            // The catalog is joined by comparing RollType with ArchivesID converted to text, which
            // adds the entry's ArchivesName and AncestorName. The derived table counts files per
            // RollID, so a roll with 3 files shows filecount 3, and a roll with none shows NULL
            // because it has no row in tb.
            string sql = " select a.*,C.ArchivesName,C.AncestorName,tb.filecount from Administration_Archives_Roll a  \n Left Join Administration_Archives C On A.RollType=Convert(varchar(20),C.ArchivesID) \n Left Join (Select RollID,COUNT(1)as filecount from Administration_Archives_File group by RollID) tb on a.RollID = tb.RollID Where 1=1 ";
            if (Condition != null)
            {
                // Condition follows "Where 1=1 " directly, so it needs a leading AND.
                sql += Condition + "\n";
            }
            
            sql += " Order By A.rollNum,A.archivesNum \n ";
            System.Data.DataTable table = new System.Data.DataTable();
            DataSource.Query(sql, null, table);
            return table;
        }

        public System.Data.DataTable findRoll1(string Condition)
        {
            // COUNT(f.ID) ignores the nulls produced by the left join, so a roll without files
            // gets filecount 0 and null minFileDate, maxFileDate and frollId. For a roll whose
            // files carry two different dates, the earlier date is minFileDate and the later one
            // is maxFileDate.
            string sql = " select a.RollNum,a.ArchivesNum,c.AncestorName,a.RollTitle,a.RollDate,a.RollPerson,a.ID,a.RollID,f.RollID as frollId,COUNT(f.ID) as filecount,min(f.FileDate) minFileDate,MAX(f.FileDate) maxFileDate \nfrom Administration_Archives_Roll a \nleft join Administration_Archives_File f on a.RollID = f.RollID \n left join Administration_Archives c on a.RollType = c.ArchivesID \n Where 1=1 ";
            if (Condition != null)
            {
                // Condition lands before GROUP BY, so it filters individual roll-file rows, not
                // groups. A comparison on an f column drops rolls without files, because their f
                // columns are null.
                sql += Condition + "\n";
            }
            
            // Every non-aggregate column in the SELECT must appear in this list, so a column added
            // to the SELECT must be added here too.
            sql+="group by a.RollNum,a.ArchivesNum,c.AncestorName,a.RollTitle,a.RollDate,a.RollPerson,a.ID,a.RollID,f.RollID \n";
            sql += " Order By A.rollNum,A.archivesNum \n ";
            System.Data.DataTable table = new System.Data.DataTable();
            DataSource.Query(sql, null, table);
            return table;
        }

        /// <summary>
        /// 按文件信息查询卷是否存在,只是文件，功能键综合查询
        /// </summary>
        /// <param name="condition">分公司过滤条件</param>
        /// <param name="rollType"></param>
        /// <param name="fileNum"></param>
        /// <param name="fileTitle"></param>
        /// <param name="fileDuty"></param>
        /// <param name="fileKeyWords"></param>
        /// <returns></returns>
        public DataTable findByFileCondition(string condition, string rollType, string fileNum, string fileTitle, string fileDuty, string fileKeyWords)
        {
            // DISTINCT collapses the one row per file that the left join produces, so each roll
            // appears once however many of its files match.
            string sql = "  select distinct a.* from Administration_Archives_Roll a   left join Administration_Archives_File b on a.rollId=b.rollId Where 1=1 \n";
            if (condition != null)
            {
                sql += condition + "\n";
            }
            if (rollType != null && rollType != "")
            {
                sql += " and a.rollType = '" + rollType.Replace("'", "''") + "'  \n";
            }
            if (fileNum != null && fileNum != "")
            {
                // fileNum and fileDuty must match exactly here, unlike the LIKE matching in
                // ArchivesFile.findByRollId, while fileTitle and fileKeyWords match any substring.
                // With no file filter given, rolls without files are still returned.
                sql += " and b.fileNum = '" + fileNum.Replace("'", "''") + "'  \n";
            }
            if (fileTitle != null && fileTitle != "")
            {
                sql += " and b.fileTitle like '%" + fileTitle.Replace("'", "''") + "%'  \n";
            }
            if (fileDuty != null && fileDuty != "")
            {
                sql += " and b.fileDuty = '" + fileDuty.Replace("'", "''")+ "'  \n";
            }
            if (fileKeyWords != null && fileKeyWords != "")
            {
                sql += " and b.fileKeyWords like '%" + fileKeyWords.Replace("'", "''") + "%'  \n";
            }
            sql += " Order By A.rollNum,A.archivesNum \n ";
            System.Data.DataTable table = new System.Data.DataTable();
            DataSource.Query(sql, null, table);
            return table; 
        }
        #endregion

        #region 获取最大的记录号
        public override long getMaxBusinessId()
        {
            // ISNULL makes an empty table yield 0, so the first roll gets RollID 1. The single
            // aggregate row means the base fallback runs only if no row was filled.
            string sql = " SELECT ISNULL(MAX(RollID),0) AS MaxID FROM " + TableName;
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

        #region 添加档案卷信息纪录
        /// <summary>
        /// Inserts a roll whose RollID is one above the current maximum (a maximum of 7 gives 8)
        /// and returns submit's code, not the new RollID as ArchivesFile.add does. A blank rollDate
        /// becomes 1900-1-1.
        /// </summary>
        public int add(
            string rollType,

            string rollNum,

            string archivesNum,

            string rollTitle,

            string rollKeywords,

            string departmentId,

            string RollForm,

            string rollSecret,

            string rollDate,

            string rollPerson,

            string rollYear,

            string rollStoreTerm,

            string rollPisition,

            string rollContent,

            string rollRemark,

            string registerPerson)
        {
            //返回插入的记录号
            long rollId = this.getMaxBusinessId() + 1;
            this.Parameters.addParameter("@rollId", Base.PublicFuction.CNullToStr(rollId));

            // rollType is added even when null; the fields from here on are skipped when null, up
            // to registerPerson.
            this.Parameters.addParameter("@rollType", rollType);

            if (rollNum != null)
            {
                this.Parameters.addParameter("@rollNum", rollNum);
            }

            if (archivesNum != null)
            {
                this.Parameters.addParameter("@archivesNum", archivesNum);
            }

            if (rollTitle != null)
            {
                this.Parameters.addParameter("@rollTitle", rollTitle);
            }

            if (rollKeywords != null)
            {
                this.Parameters.addParameter("@rollKeywords", rollKeywords);
            }

            if (departmentId != null)
            {
                this.Parameters.addParameter("@departmentId", departmentId);
            }

            if (RollForm != null)
            {
                this.Parameters.addParameter("@RollForm", RollForm);
            }

            if (rollSecret != null)
            {
                this.Parameters.addParameter("@rollSecret", rollSecret);
            }

            if (rollDate != null)
            {
                rollDate = rollDate.Equals("") ? "1900-1-1" : rollDate;
                this.Parameters.addParameter("@rollDate", rollDate);
            }

            if (rollPerson != null)
            {
                this.Parameters.addParameter("@rollPerson", rollPerson);
            }

            if (rollYear != null)
            {
                this.Parameters.addParameter("@rollYear", rollYear);
            }

            if (rollStoreTerm != null)
            {
                this.Parameters.addParameter("@rollStoreTerm", rollStoreTerm);
            }

            if (rollPisition != null)
            {
                this.Parameters.addParameter("@rollPisition", rollPisition);
            }

            if (rollContent != null)
            {
                this.Parameters.addParameter("@rollContent", rollContent);
            }

            if (rollRemark != null)
            {
                this.Parameters.addParameter("@rollRemark", rollRemark);
            }
            // registerPerson is added even when null, and the registration time comes from the
            // server clock at insert time.
            this.Parameters.addParameter("@registerPerson", registerPerson);
            this.Parameters.addParameter("@registerDateTime", Base.PublicFuction.CDateToStr(System.DateTime.Now));

            return this.submit(OperatorType.Add);
        }
        #endregion

        #region 删除档案卷信息纪录

        ///<summary>
        ///单条档案卷删除        
        ///</summary> 
        public int delete(string rollId)
        {
            // One batch in an explicit transaction removes the roll's files first and then the
            // roll itself, so no file rows are left holding the deleted RollID.
            System.Text.StringBuilder delSql = new System.Text.StringBuilder();
            delSql.Append("Begin Transaction \nDELETE FROM Administration_Archives_File WHERE RollID =@rollId\nDELETE FROM Administration_Archives_Roll WHERE RollID=@rollId\nCommit Transaction");
            Base.ParameterList pl = new Base.ParameterList();
            // rollId is sent as a BigInt parameter and is used by both DELETE statements.
            pl.addParameter("@rollId", SqlDbType.BigInt, 0, rollId);
            DataTable table = new DataTable();
            // The batch runs through DataSource.Query with a throwaway table, and only the
            // ReturnCode's Code is returned. This path bypasses Parameters and submit.
            COSystemLib.Base.ReturnCode rc = DataSource.Query(delSql.ToString(), pl, table);
            return rc.Code;
        }

        /// <summary>
        /// 根绝ID删除Roll
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        public int delete(long id)
        {
            // Deletes by the id column, not by RollID, touches no file rows itself, and passes
            // LoggerType.Operation to submit.
            this.Parameters.addConditions("AND", "id=" + id);
            return this.submit(OperatorType.Delete,LoggerType.Operation);
        }
        #endregion

        #region 修改档案卷信息
        /// <summary>
        /// Updates the roll selected by Id. Null arguments add no parameter, except RollForm, and a
        /// blank rollDate becomes 1900-1-1. rollId and the registration fields cannot be changed
        /// through this method.
        /// </summary>
        public int update(
            string rollType,

            string rollNum,

            string archivesNum,

            string rollTitle,

            string rollKeywords,

            string departmentId,

            string RollForm,

            string rollSecret,

            string rollDate,

            string rollPerson,

            string rollYear,

            string rollStoreTerm,

            string rollPisition,

            string rollContent,

            string rollRemark,

            string Id)
        {
            if (rollType != null)
            {
                this.Parameters.addParameter("@rollType", rollType);
            }

            if (rollNum != null)
            {
                this.Parameters.addParameter("@rollNum", rollNum);
            }

            if (archivesNum != null)
            {
                this.Parameters.addParameter("@archivesNum", archivesNum);
            }

            if (rollTitle != null)
            {
                this.Parameters.addParameter("@rollTitle", rollTitle);
            }

            if (rollKeywords != null)
            {
                this.Parameters.addParameter("@rollKeywords", rollKeywords);
            }

            if (departmentId != null)
            {
                this.Parameters.addParameter("@departmentId", departmentId);
            }

            // RollForm is the only field added even when null: null is passed instead of the field
            // being skipped.
            if (RollForm != null)
            {
                this.Parameters.addParameter("@RollForm", RollForm);
            }
            else
            {
                this.Parameters.addParameter("@RollForm", null);
            }

            if (rollSecret != null)
            {
                this.Parameters.addParameter("@rollSecret", rollSecret);
            }

            if (rollDate != null)
            {
                rollDate = rollDate.Equals("") ? "1900-1-1" : rollDate;
                this.Parameters.addParameter("@rollDate", rollDate);
            }

            if (rollPerson != null)
            {
                this.Parameters.addParameter("@rollPerson", rollPerson);
            }

            if (rollYear != null)
            {
                this.Parameters.addParameter("@rollYear", rollYear);
            }

            if (rollStoreTerm != null)
            {
                this.Parameters.addParameter("@rollStoreTerm", rollStoreTerm);
            }

            if (rollPisition != null)
            {
                this.Parameters.addParameter("@rollPisition", rollPisition);
            }

            if (rollContent != null)
            {
                this.Parameters.addParameter("@rollContent", rollContent);
            }

            if (rollRemark != null)
            {
                this.Parameters.addParameter("@rollRemark", rollRemark);
            }
       
            // The id goes through CNullToInt64 before it is concatenated into the AND condition.
            this.Parameters.addConditions("AND", "Id=" + Base.PublicFuction.CNullToInt64(Id));
            return this.submit(OperatorType.Update);
        }
        #endregion


        #region 添加档案卷信息纪录(加因加入档案文件合同应用管理)
        /// <summary>
        /// Insert overload that also records TaskID and Number. Every field, null or not, passes
        /// through CNullToStr and is always added, so none is skipped. When CNullToStr gives an
        /// empty rollDate, 1900-1-1 is stored instead. registerPerson is added unconverted. The
        /// RollID is again the maximum plus one, and submit's code is returned.
        /// </summary>
        public int add(
            string rollType,

            string rollNum,

            string archivesNum,

            string rollTitle,

            string rollKeywords,

            string departmentId,

            string RollForm,

            string rollSecret,

            string rollDate,

            string rollPerson,

            string rollYear,

            string rollStoreTerm,

            string rollPisition,

            string rollContent,

            string rollRemark,

            string registerPerson,
            string TaskID,
            string Number)
        {
            //返回插入的记录号
            long rollId = this.getMaxBusinessId() + 1;
            this.Parameters.addParameter("@rollId", Base.PublicFuction.CNullToStr(rollId));

            this.Parameters.addParameter("@rollType", Base.PublicFuction.CNullToStr(rollType));

            this.Parameters.addParameter("@rollNum", Base.PublicFuction.CNullToStr(rollNum));


            this.Parameters.addParameter("@archivesNum", Base.PublicFuction.CNullToStr(archivesNum));


            this.Parameters.addParameter("@rollTitle",Base.PublicFuction.CNullToStr(rollTitle));
            this.Parameters.addParameter("@rollKeywords", Base.PublicFuction.CNullToStr(rollKeywords));

            this.Parameters.addParameter("@departmentId", Base.PublicFuction.CNullToStr(departmentId));

            this.Parameters.addParameter("@RollForm", Base.PublicFuction.CNullToStr(RollForm));

            this.Parameters.addParameter("@rollSecret", Base.PublicFuction.CNullToStr(rollSecret));

            this.Parameters.addParameter("@rollDate", Base.PublicFuction.CNullToStr(rollDate)==""?"1900-1-1":Base.PublicFuction.CNullToStr(rollDate));

            this.Parameters.addParameter("@rollPerson", Base.PublicFuction.CNullToStr(rollPerson));

            this.Parameters.addParameter("@rollYear", Base.PublicFuction.CNullToStr(rollYear));

            this.Parameters.addParameter("@rollStoreTerm", Base.PublicFuction.CNullToStr(rollStoreTerm));

            this.Parameters.addParameter("@rollPisition", Base.PublicFuction.CNullToStr(rollPisition));

            this.Parameters.addParameter("@rollContent", Base.PublicFuction.CNullToStr(rollContent));

            this.Parameters.addParameter("@rollRemark", Base.PublicFuction.CNullToStr(rollRemark));
            this.Parameters.addParameter("@TaskID", Base.PublicFuction.CNullToStr(TaskID));
            this.Parameters.addParameter("@Number", Base.PublicFuction.CNullToStr(Number));
            
            this.Parameters.addParameter("@registerPerson", registerPerson);
            this.Parameters.addParameter("@registerDateTime", Base.PublicFuction.CDateToStr(System.DateTime.Now));

            return this.submit(OperatorType.Add);
        }
        #endregion


        #region 修改档案卷信息(加因加入档案文件合同应用管理)
        /// <summary>
        /// Unlike the shorter update, every column is added on each call through CNullToStr, so
        /// passing null does not skip a column. TaskID and Number are written as well.
        /// </summary>
        public int update(
            string rollType,

            string rollNum,

            string archivesNum,

            string rollTitle,

            string rollKeywords,

            string departmentId,

            string RollForm,

            string rollSecret,

            string rollDate,

            string rollPerson,

            string rollYear,

            string rollStoreTerm,

            string rollPisition,

            string rollContent,

            string rollRemark,
            string TaskID,
            string Number,

            string Id)
        {
       
            this.Parameters.addParameter("@rollType", Base.PublicFuction.CNullToStr(rollType));

            this.Parameters.addParameter("@rollNum", Base.PublicFuction.CNullToStr(rollNum));

            this.Parameters.addParameter("@archivesNum", Base.PublicFuction.CNullToStr(archivesNum));

            this.Parameters.addParameter("@rollTitle",Base.PublicFuction.CNullToStr(rollTitle));
            
            this.Parameters.addParameter("@rollKeywords", Base.PublicFuction.CNullToStr(rollKeywords));

            this.Parameters.addParameter("@departmentId", Base.PublicFuction.CNullToStr(departmentId));
            
            this.Parameters.addParameter("@RollForm", Base.PublicFuction.CNullToStr(RollForm));
           
            this.Parameters.addParameter("@rollSecret",Base.PublicFuction.CNullToStr(rollSecret));
            
            // An empty converted date is stored as 1900-1-1, the same placeholder the other write
            // methods use.
            this.Parameters.addParameter("@rollDate", Base.PublicFuction.CNullToStr(rollDate) == "" ? "1900-1-1" : Base.PublicFuction.CNullToStr(rollDate));
         
            this.Parameters.addParameter("@rollPerson", Base.PublicFuction.CNullToStr(rollPerson));

            this.Parameters.addParameter("@rollYear", Base.PublicFuction.CNullToStr(rollYear));
          
            this.Parameters.addParameter("@rollStoreTerm", Base.PublicFuction.CNullToStr(rollStoreTerm));
    
            this.Parameters.addParameter("@rollPisition", Base.PublicFuction.CNullToStr(rollPisition));

            this.Parameters.addParameter("@rollContent", Base.PublicFuction.CNullToStr(rollContent));

            this.Parameters.addParameter("@rollRemark",Base.PublicFuction.CNullToStr(rollRemark));

            this.Parameters.addParameter("@TaskID", Base.PublicFuction.CNullToStr(TaskID));

            this.Parameters.addParameter("@Number", Base.PublicFuction.CNullToStr(Number));

       
            // The row is selected by Id, as in the shorter update.
            this.Parameters.addConditions("AND", "Id=" + Base.PublicFuction.CNullToInt64(Id));
            return this.submit(OperatorType.Update);
        }
        #endregion
    }
}
