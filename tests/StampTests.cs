using System.Linq;
using AdministrationLib.Stamp;
using Xunit;

namespace AdministrationLib.Tests
{
    [Collection("db")]
    public class StampTests
    {
        private static string AddType(string name, string fatherId)
        {
            StampTypeSet set = new StampTypeSet();
            Assert.Equal(1, set.add(name, "", fatherId, "1", ""));
            return set.Query(" And A.StampTypeName='" + name + "'").Rows[0]["StampTypeID"].ToString();
        }

        [Fact]
        public void StampTypeTree_FindsChildrenAndParents_AndDeleteRemovesTheSubtree()
        {
            Db.Login(Db.NewUser("tree"));
            string root = AddType("树-根", "0"), child = AddType("树-子", root), leaf = AddType("树-叶", child);

            StampTypeTree tree = new StampTypeTree();
            Assert.Equal("树-叶", tree.findById(child).Childs.Single().StampTypeName);
            Assert.Equal(3, tree.findById(leaf).LayerID);
            Assert.Equal(child, tree.findParentById(leaf).StampTypeID);
            StampTypeSet set = new StampTypeSet();
            Assert.Equal(new[] { root, child, leaf }.OrderBy(long.Parse), set.findA(root).Rows.Cast<System.Data.DataRow>().Select(r => r["StampTypeID"].ToString()).OrderBy(long.Parse));

            Assert.True(set.delete(long.Parse(child)) > 0);
            tree = new StampTypeTree();
            Assert.Null(tree.findById(leaf));
            Assert.Empty(tree.findById(root).Childs);
        }
    }
}
