/*
 * Builds cache key strings of the form name[id], where the enum member enters the key by its name;
 * CacheManage.DeleteLike can then match these keys by substring.
 */
namespace COSystemLib.Tools.NSCache
{
    /// <summary>
    /// 缓存键
    /// </summary>
    public class CacheKey
    {
        public enum SystemCacheKey { PageDocuments }

        public class KeyRule
        {
            /// <summary>
            /// 生成缓存键，如 PageDocuments[1]
            /// </summary>
            public static string GenKey(SystemCacheKey key, string id)
            {
                return key + "[" + id + "]";
            }
        }
    }
}
