/*
 * Shared JSON contract types: a request wrapper with ShopID and typed Data, and a response with
 * Code, Message and Data.
 */
namespace PosServer.Model
{
    /// <summary>
    /// Json.NET writes these as numbers by default, which the tests read with (int)json["Code"].
    /// </summary>
    public enum Codes
    {
        SUCCESS = 0,
        FAILED = 1
    }

    public class Request<T>
    {
        public string ShopID { get; set; }
        public T Data { get; set; }
    }

    public class Response<T>
    {
        public Codes Code { get; set; }
        public string Message { get; set; }
        public T Data { get; set; }
    }

    public class DefaultRequest
    {
    }

    public class DefaultResponse
    {
    }

    public class MemberQueryRequest
    {
        public string CardNo { get; set; }
    }
}
