/*
 * Parameterless exception that JsonTcpClient.Send throws when its socket reports it is not
 * connected.
 */
namespace BrireTo.SDK.BraviRa.Utilities
{
    public class ConnectionClosedException : System.Exception
    {
        public ConnectionClosedException()
        {
        }
    }
}
