/*
 * In-memory node of the stamp type tree, filled from one Administration_StampType row, with its
 * children held in insertion order. StampTypeTree starts from an empty root and links nodes with
 * addChild. getChildById searches depth first below the node it is called on and never compares
 * that node itself.
 */
namespace AdministrationLib.Stamp
{
    using System;
    using System.Data;
    using System.Collections;
    using COSystemLib.Base;
    using COSystemLib.Ado;

    /// <summary>
    /// 印章列表树形结构元素Class。
    /// </summary>
    public class StampTypeItem
    {
        /// <summary>
        /// id and stampTypeID are both read from the StampTypeID column, one as an int and one as
        /// text.
        /// </summary>
        private int id;
        private string stampTypeID;
        private string stampTypeName;
        private string fatherid;
        private long layerid;
        private int orderid;
        private string flag;
        private string remark;
        private string ancestorName;
        /// <summary>
        /// Only addChild changes this list. Callers see it through Childs as a copied array.
        /// </summary>
        private ArrayList childs = new ArrayList();

        public StampTypeItem()
        {
        }

        public StampTypeItem(DataRow dr)
        {
            id = PublicFuction.CNullToInt(dr["StampTypeID"]);
            StampTypeID = PublicFuction.CNullToStr(dr["StampTypeID"]);
            StampTypeName = PublicFuction.CNullToStr(dr["StampTypeName"]);
            fatherid = PublicFuction.CNullToStr(dr["FatherID"]);
            layerid = PublicFuction.CNullToInt64(dr["LayerID"]);
            orderid = PublicFuction.CNullToInt(dr["OrderID"]);
            flag = PublicFuction.CNullToStr(dr["Flag"]);
            remark = PublicFuction.CNullToStr(dr["Remark"]);
            ancestorName = PublicFuction.CNullToStr(dr["AncestorName"]);

        }

        public int Id
        {
            get
            {
                return id;
            }
        }
        public string StampTypeID
        {
            get
            {
                return stampTypeID;
            }
            set
            {
                stampTypeID = value;
            }
        }
        public string StampTypeName
        {
            get { return stampTypeName; }
            set { stampTypeName = value; }
        }
        public long LayerID
        {
            get { return layerid; }
            set { layerid = value; }
        }
        public int OrderID
        {
            get { return orderid; }
            set { orderid = value; }
        }
        public string Flag
        {
            get { return flag; }
            set { flag = value; }
        }
        public string Remark
        {
            get { return remark; }
            set { remark = value; }
        }
        public string ParentId
        {
            get
            {
                return fatherid;
            }
            set { fatherid = value; }
        }
        /// <summary>
        /// Copies the child array just to test its length.
        /// </summary>
        public bool hasChild
        {
            get
            {
                return Childs.Length > 0;
            }
        }

        /// <summary>
        /// Ancestor name of StampTypeItem.
        /// </summary>
        public string AncestorName
        {
            get { return ancestorName; }
            set { ancestorName = value; }
        }
        /// <summary>
        /// Get childs
        /// </summary>
        public StampTypeItem[] Childs
        {
            get
            {
                // Each read returns a new array, so changing the array leaves the node's children
                // as they were.
                StampTypeItem[] childs = new StampTypeItem[this.childs.Count];

                this.childs.CopyTo(childs);

                return childs;
            }
        }

        /// <summary>
        /// add child to tree
        /// </summary>
        public void addChild(StampTypeItem item)
        {
            childs.Add(item);
        }

        /// <summary>
        /// find child tree by id
        /// </summary>
        /// <param name="StampTypeID">StampTypeID</param>
        public StampTypeItem getChildById(string StampTypeID)
        {
            StampTypeItem stampTypeItem = null;

            // Each child is compared first, then its subtree is searched before the next sibling,
            // and the first match ends the loop. Matching is on text, so "07" does not find "7".
            for (int i = 0; i < childs.Count; i++)
            {
                if (Childs[i].StampTypeID.Equals(StampTypeID))
                    stampTypeItem = Childs[i];
                else if (Childs[i].hasChild)
                {
                    stampTypeItem = Childs[i].getChildById(StampTypeID);
                }

                // stampTypeItem is reassigned on each pass, so a subtree search that finds nothing
                // leaves it null and the loop moves on.
                if (stampTypeItem != null)
                    break;
            }

            return stampTypeItem;
        }
    }
}
