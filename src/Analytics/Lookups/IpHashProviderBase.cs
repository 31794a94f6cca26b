namespace Sitecore.Analytics.Lookups
{
  using System;
  using System.Configuration.Provider;
  using System.Net;

  /// <summary>
  /// The base class for IP hash providers.
  /// </summary>
  public abstract class IpHashProviderBase : ProviderBase
  {
    /// <summary>
    /// Empty/uninitialized IPv4 binary representation (all bits are zeros). The size is 4 bytes, which is 32 bits.
    /// </summary>
    public static readonly byte[] EmptyIpAddress = new byte[4];

    /// <summary>
    /// Computes the IP address hash.
    /// </summary>
    /// <param name="ip">The IP address.</param>
    /// <returns>A bytes array containing the hash value of the IP address.</returns>
    public abstract byte[] ComputeHash(byte[] ip);

    /// <summary>
    /// Computes the IP address hash.
    /// </summary>
    /// <param name="ip">The IP address to compute the hash for.</param>
    /// <returns>A bytes array containing the hash value of the IP address.</returns>
    public byte[] ComputeHash(IPAddress ip)
    {
      // Delegates to the byte overload. A null ip throws here, because GetAddressBytes is called
      // on it.
      return ComputeHash(ip.GetAddressBytes());
    }

    /// <summary>
    /// Computes a GUID from the IP address endpoint.
    /// Use this method when handling the document key (_id), which expects a GUID and not a byte array representation.
    /// </summary>
    /// <param name="ip">The IP address to compute the hash for.</param>
    /// <returns>A bytes array containing the hash value of the IP address.</returns>
    public abstract Guid ComputeGuid(byte[] ip);

    /// <summary>
    /// Computes a GUID from the IP address endpoint.
    /// Use this method when handling the document key (_id), which expects a GUID and not a byte array representation.
    /// </summary>
    /// <param name="ip">The IP address to compute the hash for.</param>
    /// <returns>A bytes array containing the hash value of the IP address.</returns>
    public abstract Guid ComputeGuid(IPAddress ip);

    /// <summary>
    /// Computes a GUID from the IP address endpoint.
    /// Use this method when handling the document key (_id), which expects a GUID and not a byte array representation.
    /// </summary>
    /// <param name="ip">The IP address to compute the hash for.</param>
    /// <returns>A bytes array containing the hash value of the IP address.</returns>
    public abstract Guid ComputeGuid(string ip);

    /// <summary>
    /// Ensures that the Ip address is hashed.
    /// </summary>
    /// <param name="ip">
    /// The Ip.
    /// </param>
    /// <returns>
    /// The hashed IP address.
    /// </returns>
    public abstract byte[] EnsureHashedIpAddress(byte[] ip);

    /// <summary>
    /// Ensures that the IP address is hashed. If it is, the address is not modified, otherwise it is hashed.
    /// </summary>
    /// <param name="ip">The IP address.</param>
    /// <returns>The hashed IP address.</returns>
    public byte[] EnsureHashedIpAddress(IPAddress ip)
    {
      return EnsureHashedIpAddress(ip.GetAddressBytes());
    }

    /// <summary>
    /// Checks if the IP is hashed
    /// </summary>
    /// <param name="ip">
    /// The Ip.
    /// </param>
    /// <returns>
    /// True if the IP address is hashed
    /// </returns>
    public abstract bool IsIpAddressHashed(byte[] ip);

    /// <summary>
    /// Resolveds the IP address, do not apply a hash to the ip.
    /// </summary>
    /// <param name="ip">The IP address.</param>
    /// <returns>Returns the resolve IP address.</returns>
    public IPAddress ResolveIpAddress(byte[] ip)
    {
      // Resolve does not apply a hash ..
      if (ip == null)
      {
        ip = EmptyIpAddress;
      }

      // IPAddress accepts 4 or 16 bytes; any other length throws.
      return new IPAddress(ip);
    }
  }
}
