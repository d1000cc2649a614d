using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace Prinotor.Web.Services;

/// <summary>This PC's addresses on the home network, for finding TVs and for the links a TV fetches.</summary>
public static class CastNetwork
{
    /// <summary>The IPv4 addresses of the network cards that are up, loopback and tunnels left out.</summary>
    public static IReadOnlyList<IPAddress> LanAddresses() => Unicast().Select(c => c.Unicast.Address).ToList();

    /// <summary>This PC's address on the same network as the device at <paramref name="host"/>, or null when none is.</summary>
    public static IPAddress? LocalAddressFor(string host)
    {
        if (!IPAddress.TryParse(host, out var device) || device.AddressFamily != AddressFamily.InterNetwork) return null;
        if (IPAddress.IsLoopback(device)) return IPAddress.Loopback;
        return Unicast().Select(c => c.Unicast).FirstOrDefault(u => SameSubnet(u.Address, device, u.IPv4Mask))?.Address;
    }

    /// <summary>Those addresses, each with its network card.</summary>
    public static IEnumerable<(NetworkInterface Card, UnicastIPAddressInformation Unicast)> Unicast()
    {
        NetworkInterface[] cards;
        try { cards = NetworkInterface.GetAllNetworkInterfaces(); }
        catch (NetworkInformationException) { return []; }
        return cards
            .Where(n => n.OperationalStatus == OperationalStatus.Up
                && n.NetworkInterfaceType is not (NetworkInterfaceType.Loopback or NetworkInterfaceType.Tunnel))
            .SelectMany(n => n.GetIPProperties().UnicastAddresses, (n, u) => (n, u))
            .Where(c => c.u.Address.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(c.u.Address));
    }

    private static bool SameSubnet(IPAddress a, IPAddress b, IPAddress mask)
    {
        byte[] x = a.GetAddressBytes(), y = b.GetAddressBytes(), m = mask.GetAddressBytes();
        for (int i = 0; i < 4; i++)
            if ((x[i] & m[i]) != (y[i] & m[i])) return false;
        return true;
    }
}
