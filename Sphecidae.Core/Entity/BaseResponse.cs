namespace Sphecidae.Core.Entity
{
    /// <summary>
    /// 服务端应答 {code, message, data}
    /// </summary>
    public class BaseResponse<T>
    {
        public int Code { get; set; }
        public string Message { get; set; }
        public T Data { get; set; }
    }
}
