using BrireTo.SDK.LorvaDex.Core;

namespace BrireTo.SDK.LorvaDex.Interface
{
    /// <summary>
    /// Result of a meter query: success flag, error code and message.
    /// </summary>
    public interface IQueryResponse
    {
        bool Success { get; set; }
        LDError Error { get; set; }
        string ErrorMsg { get; set; }
    }

    /// <summary>
    /// A query result that carries the reply bytes.
    /// </summary>
    public interface IRawResponse : IQueryResponse
    {
        byte[] Data { get; set; }
        bool HasData { get; }
    }
}
