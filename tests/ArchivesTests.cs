/*
 * Exercises the archive catalog, roll and file classes against the database through xUnit facts.
 * Three helpers each insert one record, assert the insert succeeded and return its ID for the next
 * step: a catalog node, then a roll under a catalog type, then a file in a roll. Each fact calls
 * Db.Login with a fresh Db.NewUser and builds its records in that order. It then checks lookups,
 * updates and deletes against the IDs it got back.
 */
using System.Collections;
using System.Data;
using System.Linq;
using AdministrationLib.Archives;
using Xunit;

namespace AdministrationLib.Tests
{
    /// <summary>
    /// Facts in the same xUnit collection run one after another rather than in parallel, so facts
    /// that share database tables do not interleave.
    /// </summary>
    [Collection("db")]
    public class ArchivesTests
    {
        /// <summary>
        /// Reads the new ArchivesID back by exact name, so each name must be unique in the
        /// database; Rows[0] throws if the lookup finds nothing.
        /// </summary>
        private static string AddCatalog(string name, string father)
        {
            ArchivesCatalog catalog = new ArchivesCatalog();
            // The test expects add to return 1 when one row is written.
            Assert.Equal(1, catalog.add(name, father, "0", null));
            return catalog.Query(" And A.ArchivesName='" + name + "'").Rows[0]["ArchivesID"].ToString();
        }

        /// <summary>
        /// Creates a roll of catalog type and returns its RollID, found by exact RollTitle; the
        /// other arguments are fixed filler, with two codes built as R- and A- plus the title.
        /// </summary>
        private static string AddRoll(string title, string type)
        {
            ArchivesRoll roll = new ArchivesRoll();
            Assert.Equal(1, roll.add(type, "R-" + title, "A-" + title, title, "关键字", "0", null, "秘密", "", null, "2026", "永久", "一柜", null, null, "登记人"));
            return roll.findByRollCondition(" And a.RollTitle='" + title + "'", null, null, null).Rows[0]["RollID"].ToString();
        }

        /// <summary>
        /// Returns the new file ID from add and hands out the accessory ID that add assigned; roll
        /// must be a RollID from AddRoll.
        /// </summary>
        private static long AddFile(string roll, string title, out long accessory)
        {
            return new ArchivesFile().add(roll, "1", "F-" + title, title, "办公室", "", "", "1-3", "", "合同", "登记人", "", "", "2", null, out accessory);
        }

        [Fact]
        public void ArchivesCatalog_AddsNumberedLayers_UpdatesAndDeletes()
        {
            Db.Login(Db.NewUser("catalog"));
            string root = AddCatalog("目录-根", "0"), child = AddCatalog("目录-子", root);
            ArchivesCatalog catalog = new ArchivesCatalog();
            // Consecutive adds get consecutive IDs: if root is 500, child must be 501.
            Assert.Equal(long.Parse(root) + 1, long.Parse(child));
            Assert.Equal(1, catalog.find(child));
            Assert.Equal(root, catalog.Datatable.Rows[0]["FatherArchivesID"].ToString());
            // A child's Layer is one more than its parent's: if the root reads 1, the child must
            // read 2.
            Assert.Equal(1 + (long)catalog.Query(" And A.ArchivesID=" + root).Rows[0]["Layer"], (long)catalog.Datatable.Rows[0]["Layer"]);

            Assert.Equal(1, catalog.update("目录-子改", child));
            Assert.Equal("目录-子改", catalog.Query(" And A.ArchivesID=" + child).Rows[0]["ArchivesName"]);
            Assert.Equal(1, catalog.delete(child));
            // find returns the number of rows it loaded, so 0 proves the delete.
            Assert.Equal(0, catalog.find(child));

            // An empty father ID is rejected with a negative result, and the name query shows no
            // row was left behind.
            Assert.True(catalog.add("目录-无父", "", "1", null) < 0);
            Assert.Equal(0, catalog.Query(" And A.ArchivesName='目录-无父'").Rows.Count);
        }

        [Fact]
        public void ArchivesRoll_AddsUpdatesSearchesAndDeletesWithItsFiles()
        {
            Db.Login(Db.NewUser("roll"));
            string type = AddCatalog("卷-类别", "0");
            string roll = AddRoll("卷-甲", type);
            long accessory;
            AddFile(roll, "卷-甲-文件", out accessory);
            ArchivesRoll rolls = new ArchivesRoll();

            // findRoll joins the catalog name and counts the roll's files; the single file added
            // above makes filecount 1.
            DataRow found = rolls.findRoll(" And a.RollID=" + roll).Rows[0];
            Assert.Equal("卷-类别", found["ArchivesName"]);
            Assert.Equal(1L, found["filecount"]);
            Assert.Equal(1L, rolls.findRoll1(" And a.RollID=" + roll).Rows[0]["filecount"]);
            // findByFileCondition matches rolls through their files' code, title fragment,
            // department and type; Single requires exactly one matching roll.
            Assert.Equal(roll, rolls.findByFileCondition(null, type, "F-卷-甲-文件", "甲", "办公室", "合同").Rows.Cast<DataRow>().Single()["RollID"].ToString());
            Assert.Empty(rolls.findByFileCondition(null, type, null, "不存在", null, null).Rows);
            Assert.Empty(rolls.findByRollCondition(null, type, "不存在", null).Rows);

            // update is keyed by the row's ID column, not RollID, so ID is read first.
            string id = rolls.findRoll(" And a.RollID=" + roll).Rows[0]["ID"].ToString();
            // The empty-string argument is stored as DBNull in RollForm, while RollKeywords keeps
            // its stored value, as the next two asserts show.
            Assert.Equal(1, rolls.update(type, null, null, "卷-甲改", null, null, null, null, "", null, null, null, null, null, null, id));
            DataRow updated = rolls.findByRollCondition(" And a.RollID=" + roll, type, null, "甲改").Rows[0];
            Assert.Equal(System.DBNull.Value, updated["RollForm"]);
            Assert.Equal("关键字", updated["RollKeywords"]);
            // The overload with two extra trailing arguments also stores TaskID, read back here
            // through a search on code A1 and a title fragment.
            Assert.Equal(1, rolls.update(type, "R1", "A1", "卷-甲合同", "", "0", "", "", "", "", "", "", "", "", "", "T-9", "N-9", id));
            Assert.Equal("T-9", rolls.findByRollCondition(" And a.RollID=" + roll, type, "A1", "合同").Rows[0]["TaskID"]);

            // Deleting the roll also removes its files, so findByRollId returns nothing; the
            // result only has to be non-negative.
            Assert.True(rolls.delete(roll) >= 0);
            Assert.Empty(new ArchivesFile().findByRollId(roll, null, null, null, null).Rows);
            Assert.Empty(rolls.findRoll(" And a.RollID=" + roll).Rows);

            // The longer add overload takes task arguments and empty strings elsewhere; its roll
            // is removed through the long delete overload, which returns 1.
            Assert.Equal(1, rolls.add(type, "", "", "卷-乙", "", "", "", "", "", "", "", "", "", "", "", "登记人", "T-1", "N-1"));
            id = rolls.findRoll(" And a.RollTitle='卷-乙'").Rows[0]["ID"].ToString();
            Assert.Equal(1, rolls.delete(long.Parse(id)));
        }

        [Fact]
        public void ArchivesFile_AddsWithNewAccessory_UpdatesSearchesAndDeletes()
        {
            Db.Login(Db.NewUser("file"));
            string roll = AddRoll("文件-卷", AddCatalog("文件-类别", "0"));
            long first, second;
            long fileId = AddFile(roll, "文件-甲", out first);
            // File IDs are consecutive and every add creates a new accessory, so the two out
            // values differ.
            Assert.Equal(fileId + 1, AddFile(roll, "文件-乙", out second));
            Assert.NotEqual(first, second);

            ArchivesFile files = new ArchivesFile();
            DataRow row = files.findByRollId(roll, null, "甲", null, null).Rows.Cast<DataRow>().Single();
            Assert.Equal(first, row["FileAccessory"]);
            // Fields AddFile left empty come back as defaults: FileDate 1900-01-01 and
            // FilePageAmount 0.
            Assert.Equal(new System.DateTime(1900, 1, 1), row["FileDate"]);
            Assert.Equal(0L, row["FilePageAmount"]);
            string id = row["ID"].ToString();

            // After this update the title is changed and PageIndex reads DBNull, as the query
            // below shows.
            Assert.Equal(1, files.update("2", "F-9", "文件-甲改", null, "2026-11-30", "", null, "", "", "", "改", null, id));
            row = files.Query(" And R.RollID=" + roll + " And A.ID=" + id).Rows[0];
            Assert.Equal("文件-甲改", row["FileTitle"]);
            Assert.Equal(System.DBNull.Value, row["PageIndex"]);
            // The Hashtable Update sets only the listed columns; the empty Remark is stored as
            // DBNull and Code 1 reports success.
            Assert.Equal(1, files.Update(long.Parse(id), new Hashtable { { "FileDuty", "档案室" }, { "Remark", "" } }).Code);
            Assert.Equal(System.DBNull.Value, files.findByRollId(roll, null, null, "档案室", null, " And A.ID=" + id).Rows[0]["Remark"]);

            // delete takes the ID as a string or a long; once both files are gone the roll lists
            // none.
            Assert.Equal(1, files.delete(id));
            Assert.Equal(1, files.delete(long.Parse(files.findByRollId(roll, null, "乙", null, null).Rows[0]["ID"].ToString())));
            Assert.Empty(files.findByRollId(roll, null, null, null, null).Rows);
        }
    }
}
