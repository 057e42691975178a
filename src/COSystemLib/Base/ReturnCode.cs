namespace COSystemLib.Base
{
    /// <summary>
    /// 数据操作返回结果：Code 为读取行数或影响行数，小于 0 表示失败，Message 为错误信息。
    /// </summary>
    public class ReturnCode
    {
        public int Code { get; set; }

        public string Message { get; set; }

        public string Summary { get; set; }
    }
}
