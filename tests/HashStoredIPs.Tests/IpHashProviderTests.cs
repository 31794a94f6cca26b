/*
 * Pins IpHashProvider to one rule: MD5 over the address bytes followed by the UTF-8 bytes of the
 * salt. SaltedMd5 computes that rule on its own, and DatabaseJobTests reuses it with a different
 * salt. Guids are checked against the same rule, with the address first padded to 16 bytes.
 */
using System;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using Sitecore.Analytics.Lookups;
using Xunit;

namespace Sitecore.Tools.HashStoredIPs.Tests
{
    public class IpHashProviderTests
    {
        /// <summary>
        /// "ä" takes two bytes in UTF-8, so a digest over any other encoding of the salt would not
        /// match SaltedMd5.
        /// </summary>
        private const string Salt = "salz-ä";

        private static readonly IPAddress Address = IPAddress.Parse("10.1.2.3");

        private readonly IpHashProvider provider = new IpHashProvider(Salt);

        internal static byte[] SaltedMd5(byte[] ip, string salt = Salt)
        {
            return MD5.HashData(ip.Concat(Encoding.UTF8.GetBytes(salt)).ToArray());
        }

        [Fact]
        public void ComputeHashIsMd5OfAddressBytesThenUtf8Salt()
        {
            var expected = SaltedMd5(Address.GetAddressBytes());

            Assert.Equal(expected, this.provider.ComputeHash(Address.GetAddressBytes()));
            Assert.Equal(expected, this.provider.ComputeHash(Address));
        }

        [Fact]
        public void ComputeGuidPadsTheAddressToSixteenBytesWhateverItsForm()
        {
            var padded = new byte[16];
            Address.GetAddressBytes().CopyTo(padded, 0);
            var expected = new Guid(SaltedMd5(padded));

            Assert.Equal(expected, this.provider.ComputeGuid(Address.GetAddressBytes()));
            Assert.Equal(expected, this.provider.ComputeGuid(Address));
            Assert.Equal(expected, this.provider.ComputeGuid("10.1.2.3"));
        }

        [Fact]
        public void ComputeGuidHashesNullAndBlankAsFourZeroBytesAndRejectsOtherText()
        {
            // null, a blank string and a null IPAddress must all hash like 16 zero bytes.
            var expected = new Guid(SaltedMd5(new byte[16]));

            Assert.Equal(expected, this.provider.ComputeGuid((string)null));
            Assert.Equal(expected, this.provider.ComputeGuid(" "));
            Assert.Equal(expected, this.provider.ComputeGuid((IPAddress)null));
            Assert.Throws<FormatException>(() => this.provider.ComputeGuid("no address"));
        }

        [Fact]
        public void EnsureHashedIpAddressKeepsLongValuesAndHashesFourBytes()
        {
            var hashed = this.provider.ComputeHash(Address);

            // A 16-byte MD5 digest counts as already hashed, while the 4-byte address does not.
            // Assert.Same requires the very same array back, not a copy.
            Assert.True(this.provider.IsIpAddressHashed(hashed));
            Assert.Same(hashed, this.provider.EnsureHashedIpAddress(hashed));
            Assert.False(this.provider.IsIpAddressHashed(Address.GetAddressBytes()));
            Assert.Equal(hashed, this.provider.EnsureHashedIpAddress(Address));
        }

        [Fact]
        public void ResolveIpAddressGivesTheAddressAndNullAsZeros()
        {
            Assert.Equal(Address, this.provider.ResolveIpAddress(Address.GetAddressBytes()));
            Assert.Equal(IPAddress.Any, this.provider.ResolveIpAddress(null));
        }
    }
}
