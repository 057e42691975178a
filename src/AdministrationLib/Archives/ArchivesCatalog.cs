/*
 * Reads and writes the Administration_Archives catalog table through the inherited BusinessBase
 * members. Query and find build SELECT text, while add, update and delete stage values and
 * conditions on the inherited Parameters collection and then call submit with an operation type.
 * Catalog entries form a tree: add derives a new entry's id and layer from the table and from its
 * parent row before it inserts.
 */
using System;
using COSystemLib;
using Base = COSystemLib.Base;

namespace AdministrationLib.Archives
{
    /// <summary>
    /// 档案目录业务组件
    /// </summary>
    public class ArchivesCatalog : BusinessBase
    {
        public ArchivesCatalog() : base("Administration_Archives") { }

        #region 获取档案目录数据信息
        /// <summary>
        /// Condition is appended raw after "Where 1=1", so it must begin with AND, for example "AND
        /// A.Layer = 1"; null adds no filter. Rows come back sorted by AncestorID, then ArchivesID.
        /// </summary>
        public System.Data.DataTable Query(string Condition)
        {
            string sql = "Select * from Administration_Archives A Where 1=1 \n";

            if (Condition != null)
            {
                sql += Condition;
            }
            sql += " Order By A.AncestorID,A.ArchivesID";
            System.Data.DataTable table = new System.Data.DataTable();
            DataSource.Query(sql, null, table);
            return table;
        }
        #endregion

        #region 查找档案目录记录
        public int find(string archivesId)
        {
            string sql = "SELECT * FROM " + TableName + " WHERE 1=1";
            if (archivesId!=null)
            {
                // Single quotes are doubled so the value stays inside the literal. A null id
                // leaves only "WHERE 1=1", so every row is searched.
                sql += " AND archivesId = '" + archivesId.Replace("'", "''") +"' ";
            }
            return this.submit(sql, OperatorType.Search);
        }
        #endregion

        #region 添加档案目录纪录
        public int add(
                string archivesName,
                 string fatherArchivesID,
                 string isLeaf,
                string summary)
        {
            Base.ReturnCode code = null;            
            // One batch computes both values. The next id is the largest archivesId plus one: 1
            // for an empty table, 18 when the maximum is 17. The layer is the parent's layer plus
            // one, so a parent at layer 2 gives 3. If no row matches the parent, @layer stays
            // NULL.
            string sql = " DECLARE @archivesId  bigint \n DECLARE @layer  int \n SELECT @archivesId = ISNULL(MAX(archivesId),0)+1 FROM " + TableName + "\n SELECT @layer = layer + 1 FROM " + TableName + " WHERE archivesId = @fatherArchivesID\n SELECT archivesId = @archivesId ,layer = @layer";
            Base.ParameterList pl = new Base.ParameterList();
            pl.addParameter("@fatherArchivesID", System.Data.SqlDbType.BigInt, 0, fatherArchivesID);
            System.Data.DataTable dtm = new System.Data.DataTable();
            code = DataSource.Query(sql, pl, dtm);
            int intreturn = code.Code;
            // The insert runs only when the lookup returned a positive code; otherwise that code
            // is returned unchanged.
            if (intreturn > 0)
            {
                string archivesId = dtm.Rows[0]["archivesId"].ToString();
                string layer = dtm.Rows[0]["layer"].ToString();
               
                this.Parameters.addParameter("@archivesId", archivesId);
                this.Parameters.addParameter("@archivesName", archivesName);
                this.Parameters.addParameter("@fatherArchivesID", fatherArchivesID);
                this.Parameters.addParameter("@layer", layer);
                this.Parameters.addParameter("@isLeaf", isLeaf);
                if (summary != null)
                {
                    this.Parameters.addParameter("@summary", summary);
                }
                intreturn = this.submit(OperatorType.Add);
            }
            return intreturn;
        }
        #endregion

        #region 删除档案目录纪录
        public int delete(string archivesId)
        {
            // The id goes through CNullToInt64 before it is concatenated into the condition text.
            this.Parameters.addConditions("AND", "archivesId=" + Base.PublicFuction.CNullToInt64(archivesId));
            return this.submit(OperatorType.Delete);
        }
        #endregion

        #region 修改档案目录
        public int update(
            string archivesName,

            string archivesId)
        {
            // Only the name is written; parent, layer and leaf flag keep the values set by add.
            this.Parameters.addParameter("@archivesName", archivesName);      
            this.Parameters.addConditions("AND", "archivesId=" + Base.PublicFuction.CNullToInt64(archivesId));
            return this.submit(OperatorType.Update);
        }
        #endregion

    }
}
