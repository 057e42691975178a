/*
 * Runs once before any other data access. It picks the same connection-string entry that
 * DataSource reads, so the file it deletes is the one later queries open. A failing batch stops
 * the build with an exception that carries the error and the batch text.
 */
using System;
using System.Configuration;
using System.Data.Common;
using System.IO;
using System.Text.RegularExpressions;
using COSystemLib;
using COSystemLib.Base;

namespace AdministrationLib.Example
{
    /// <summary>
    /// 由 db/schema.sql 建立新数据库：删除连接串中的数据库文件，再将以 GO 分隔的各批次交给 DataSource.Execute。
    /// </summary>
    public static class Database
    {
        public static void Create(string schemaPath)
        {
            ConnectionStringSettings settings = ConfigurationManager.ConnectionStrings[ConfigurationManager.ConnectionStrings.Count - 1];
            string file = new DbConnectionStringBuilder { ConnectionString = settings.ConnectionString }["Data Source"].ToString();
            if (File.Exists(file))
                File.Delete(file);
            // The pattern matches GO only when it stands alone on its line, ignoring case and the
            // blanks around it, so a GO inside other text stays in its batch.
            foreach (string batch in Regex.Split(File.ReadAllText(schemaPath), @"^\s*GO\s*$", RegexOptions.Multiline | RegexOptions.IgnoreCase))
            {
                ReturnCode rc = DataSource.Execute(batch);
                if (rc.Code < 0)
                    throw new InvalidOperationException(rc.Message + Environment.NewLine + batch);
            }
        }
    }
}
