/*
 * Builds an in-memory tree of stamp types when it is constructed. Rows from StampTypeSet become
 * StampTypeItem nodes under a root that holds no row data. Layer-1 rows attach to the root, and
 * every other row attaches to the node found by its FatherID, so rows have to arrive with parents
 * before their children. Lookups search this tree depth first through getChildById.
 */
namespace AdministrationLib.Stamp
{
    using System;
    using System.Data;

    /// <summary>
    /// 印章列表树形结构CLASS。
    /// </summary>
    public class StampTypeTree
    {
        /// <summary>
        /// The root's children are the layer-1 types.
        /// </summary>
        StampTypeItem root = new StampTypeItem();

        public StampTypeTree()
        {
            // Loading runs inside the constructor, so each new tree makes one query.
            load();
        }
        public StampTypeTree(string StyleCatalog)
        {
            load(StyleCatalog);
        }

        public StampTypeItem Root
        {
            get { return this.root; }
        }

        /// <summary>
        /// Load Generic
        /// </summary>
        public void load()
        {
            StampTypeSet spSet = new StampTypeSet();
            spSet.findAll();
            StampTypeItem spItem = null;

            if (spSet.Datatable == null)
                return;

            for (int count = spSet.Datatable.Rows.Count, i = 0; i < count; i++)
            {

                DataRow dr = spSet.Datatable.Rows[i];
                spItem = new StampTypeItem(dr);

                // Only LayerID decides whether a row is top level. findAll orders by LayerID, so a
                // parent is already in the tree when its child arrives.
                if (spItem.LayerID == 1)
                {
                    root.addChild(spItem);
                }
                else
                {
                    root.getChildById(dr["FatherID"].ToString()).addChild(spItem);
                }
            }
        }

        /// <summary>
        /// Load Generic
        /// </summary>
        /// <param name="StyleCatalog">相应单证分类StyleCatalog</param>
        public void load(string StyleCatalog)
        {
            StampTypeSet spSet = new StampTypeSet();
            // queryAll with a catalog also orders by LayerID, then OrderID.
            DataTable spTable = spSet.queryAll(StyleCatalog);
            StampTypeItem spItem = null;

            if (spTable == null)
                return;

            for (int count = spTable.Rows.Count, i = 0; i < count; i++)
            {
                DataRow dr = spTable.Rows[i];
                spItem = new StampTypeItem(dr);

                if (spItem.LayerID == 1)
                {
                    root.addChild(spItem);
                }
                else
                {
                    root.getChildById(dr["FatherID"].ToString()).addChild(spItem);
                }
            }
        }

        /// <summary>
        /// find stamp type by id
        /// </summary>
        /// <param name="ClassID">StampTypeID</param>
        public StampTypeItem findById(string ClassID)
        {
            // Returns null when the id is absent; it never returns the root.
            return root.getChildById(ClassID);
        }

        /// <summary>
        /// find stamp type's parent by id
        /// </summary>
        /// <param name="ClassID">StampTypeID</param>
        public StampTypeItem findParentById(string ClassID)
        {
            // The parent is found by a second full search on ParentId. A layer-1 node's parent is
            // the root, which this search cannot return.
            StampTypeItem stampTypeItem = root.getChildById(ClassID);

            if (stampTypeItem != null)
                return root.getChildById(stampTypeItem.ParentId);

            return null;
        }
    }
}
