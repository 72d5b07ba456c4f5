/*
 * A device node reached over TCP. It adds a password, an IP address and a port to the serial
 * number and meter type held by the base node.
 */
using BrireTo.SDK.LorvaDex.Legacy;

namespace BrireTo.SDK.LorvaDex.Core
{
  public class TcpDevice : LDDeviceNode
  {
    public string Password { get; set; }
    public string IpAddress { get; set; }
    public int Port { get; set; }

    public TcpDevice(string sn, string password, string ipAddress, int port, MeterType type) : base(sn, type)
    {
      Password = password;
      IpAddress = ipAddress;
      Port = port;
    }
  }
}
