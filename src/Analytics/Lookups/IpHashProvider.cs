namespace Sitecore.Analytics.Lookups
{
  using System;
  using System.Security.Cryptography;
  using System.Text;
  using System.Net;

  /// <summary>
  /// Hash provider for IP addresses.
  /// </summary>
  public class IpHashProvider : IpHashProviderBase
  {
    /// <summary>
    /// The salt value.
    /// </summary>
    private readonly string salt = string.Empty;

    /// <summary>
    /// The salt is mixed into every hash, so the same salt must be used on every run or the same
    /// address yields different keys.
    /// </summary>
    public IpHashProvider(string salt)
    {
      this.salt = salt;
    }

    /// <summary>
    /// Computes the IP address hash.
    /// </summary>
    /// <param name="ip">
    /// The IP address.
    /// </param>
    /// <returns>
    /// The computed hash.
    /// </returns>
    public override byte[] ComputeHash(byte[] ip)
    {
      using (var hash = MD5.Create())
      {
        // The hash input is the IP bytes followed by the UTF-8 salt bytes, for example a 16-byte
        // address with the salt "ab" gives 18 bytes.
        var saltBytes = Encoding.UTF8.GetBytes(this.salt);

        var hashSource = new byte[ip.Length + saltBytes.Length];

        Array.Copy(ip, hashSource, ip.Length);
        Array.Copy(saltBytes, 0, hashSource, ip.Length, saltBytes.Length);

        return hash.ComputeHash(hashSource);
      }
    }

    /// <summary>
    /// Ensures that the Ip address is hashed. If it is, the address is not modified, otherwise it is hashed.
    /// </summary>
    /// <param name="ip">
    /// The Ip address.
    /// </param>
    /// <returns>
    /// The hashed IP address.
    /// </returns>
    public override byte[] EnsureHashedIpAddress(byte[] ip)
    {
      return this.IsIpAddressHashed(ip) ? ip : this.ComputeHash(ip);
    }

    /// <summary>
    /// Computes a GUID from the IP address endpoint. 
    /// Use this method when handling the document key (_id), which expects a GUID and not a byte array representation.
    /// </summary>
    /// <param name="ip">
    /// The IP address.
    /// </param>
    /// <returns>
    /// The IP address hash represented as a <see cref="Guid"/> type.
    /// </returns>
    public override Guid ComputeGuid(byte[] ip)
    {
      // A null address is hashed as four zero bytes padded to 16, so every null input maps to one
      // fixed Guid.
      if (ip == null)
      {
        ip = new byte[4];
      }

      if (ip.Length != 16)
      {
        var temp = new byte[16];

        for (var count = 0; count < ip.Length; count++)
        {
          temp[count] = ip[count];
        }

        ip = temp;
      }

      // MD5 yields 16 bytes, exactly the length the Guid constructor requires.
      return new Guid(this.ComputeHash(ip));
    }

    /// <summary>
    /// Computes a GUID from the IP address endpoint. 
    /// Use this method when handling the document key (_id), which expects a GUID and not a byte array representation.
    /// </summary>
    /// <param name="ip">
    /// The IP address.
    /// </param>
    /// <returns>
    /// The IP address hash represented as a <see cref="Guid"/> type.
    /// </returns>
    public override Guid ComputeGuid(IPAddress ip)
    {
      return this.ComputeGuid(ip == null ? null : ip.GetAddressBytes());
    }

    /// <summary>
    /// Computes a GUID from the IP address endpoint. 
    /// Use this method when handling the document key (_id), which expects a GUID and not a byte array representation.
    /// </summary>
    /// <param name="ip">
    /// The IP address.
    /// </param>
    /// <returns>
    /// The IP address hash represented as a <see cref="Guid"/> type.
    /// </returns>
    public override Guid ComputeGuid(string ip)
    {
      // Blank or whitespace strings are treated as null; unparsable text throws FormatException.
      return this.ComputeGuid(string.IsNullOrWhiteSpace(ip) ? null : IPAddress.Parse(ip));
    }

    /// <summary>
    /// Checks if the IP is hashed.
    /// </summary>
    /// <param name="ip">
    /// The Ip address.
    /// </param>
    /// <returns>
    /// True if the Ip address is hashed.
    /// </returns>
    public override bool IsIpAddressHashed(byte[] ip)
    {
      // Only the length is checked: anything longer than 4 bytes, including a raw IPv6 address,
      // counts as hashed.
      return ip.Length > 4;
    }
  }
}
