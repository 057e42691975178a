/*
 * Removes entries from the ASP.NET application cache whose keys contain any of the given
 * fragments.
 */
using System.Collections;
using System.Collections.Generic;
using System.Web;

namespace COSystemLib.Tools.NSCache
{
    /// <summary>
    /// 页面数据缓存管理（HttpRuntime.Cache）
    /// </summary>
    public class CacheManage
    {
        public static bool isCacheEnabled = true;

        /// <summary>
        /// 删除键名包含任一关键字的缓存
        /// </summary>
        public static void DeleteLike(List<string> keys)
        {
            // Matching keys are collected first and removed only after enumeration ends, so the
            // cache is not changed while it is enumerated. Matching is a substring test, so the
            // fragment "PageDocuments" removes every PageDocuments[...] entry.
            List<string> remove = new List<string>();
            IDictionaryEnumerator de = HttpRuntime.Cache.GetEnumerator();
            while (de.MoveNext())
            {
                foreach (string key in keys)
                {
                    if (de.Key.ToString().Contains(key))
                    {
                        remove.Add(de.Key.ToString());
                        break;
                    }
                }
            }
            foreach (string key in remove)
            {
                HttpRuntime.Cache.Remove(key);
            }
        }
    }
}
