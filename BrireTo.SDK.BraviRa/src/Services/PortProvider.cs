/*
 * Hands out local port numbers from a base port upward. It skips ports the system reports as used
 * by TCP connections, TCP listeners or UDP listeners, and ports already handed out. The base port
 * comes from the "Options"/"StartingPort" setting or is passed in directly. Handed-out ports stay
 * in a checked-out list that both GetNextAvailablePort and IsPortAvailable consult, and ReturnPort
 * releases them one call late.
 */
using GalaSoft.MvvmLight.Ioc;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.BraviRa.Interface;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;

namespace BrireTo.SDK.BraviRa.Services
{
  public class PortProvider : IPortProvider
  {
    ushort _basePort;
    /// <summary>
    /// Port passed to the previous ReturnPort call; 0 means none is waiting for release.
    /// </summary>
    ushort _lastReturnedPort = 0;
    SortedSet<int> _usedPorts = new SortedSet<int>();
    List<int> _checkedOut = new List<int>();

    [PreferredConstructor()]
    public PortProvider(IPersistenceManager options)
    {
      _basePort = options.Get<ushort>("Options", "StartingPort", LDConstants.DefaultLocalhostBasePort);
    }

    public PortProvider(ushort basePort)
    {
      _basePort = basePort;
    }

    public ushort GetNextAvailablePort()
    {
      ushort portToReturn = _basePort;
      IPGlobalProperties ipGlobalProperties = IPGlobalProperties.GetIPGlobalProperties();

      // Locking the checked-out list keeps concurrent callers from receiving the same port.
      lock (_checkedOut)
      {
        // Get a list of all network connections that are currently in use.
        var inUsePorts = ipGlobalProperties.GetActiveTcpConnections().Select(c => c.LocalEndPoint.Port);
        var inUseUDPPorts = ipGlobalProperties.GetActiveTcpListeners().Select(t => t.Port);
        var inUseTcpPorts = ipGlobalProperties.GetActiveUdpListeners().Select(u => u.Port);

        // Takes the lowest candidate from the base upward that no exclusion list holds; e.g. base
        // 5000 with 5000 and 5001 busy gives 5002. If every candidate is excluded, FirstOrDefault
        // yields 0, which is still recorded as checked out.
        portToReturn =
          (ushort)Enumerable
            .Range(_basePort, 65535)
            .Except(inUsePorts)
            .Except(inUseUDPPorts)
            .Except(inUseTcpPorts)
            .Except(_checkedOut)
            .FirstOrDefault();

        _checkedOut.Add(portToReturn);
      }

      return portToReturn;
    }

    /// <summary>
    /// The given port is only remembered here, and the port from the previous call is removed from
    /// the checked-out list, so each port is released when the next one is returned.
    /// </summary>
    public void ReturnPort(ushort port)
    {
      if (_lastReturnedPort != 0)
        _checkedOut.Remove(_lastReturnedPort);

      _lastReturnedPort = port;
    }

    public bool IsPortAvailable(ushort port)
    {
      IPGlobalProperties ipGlobalProperties = IPGlobalProperties.GetIPGlobalProperties();
      var inUsePorts = ipGlobalProperties.GetActiveTcpConnections().Select(x => x.LocalEndPoint.Port);
      var inUseUDPPorts = ipGlobalProperties.GetActiveTcpListeners().Select(x => x.Port);
      var inUseTcpPorts = ipGlobalProperties.GetActiveUdpListeners().Select(x => x.Port);
      // A port counts as available only if it is absent from all three system lists and from the
      // checked-out ports.
      var isAvailable =
        !((from x in inUsePorts.Union(inUseUDPPorts).Union(inUseTcpPorts).Union(this._checkedOut)
          orderby x
          select x).Contains(port));

      return isAvailable;
    }
  }
}
