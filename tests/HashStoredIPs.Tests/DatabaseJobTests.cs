/*
 * Runs the HashStoredIPs console program against one shared in-memory server and checks its exit
 * code, its printed report and the documents it leaves behind. Each xUnit test gets a new instance
 * of this class, and so a connection string with a database name no other test uses. That keeps
 * the seeded collections of one test apart from another's. Tests seed data through the driver, run
 * Program.Main through ConsoleRun, then read the collections back. The expected hashed keys come
 * from IpHashProviderTests.SaltedMd5, so both files must agree on the hashing rule.
 */
using System;
using System.Linq;
using System.Net;
using MongoDB.Bson;
using MongoDB.Driver;
using Sitecore.Tools.HashStoredIPs.DataAccess.MongoDB;
using Xunit;

namespace Sitecore.Tools.HashStoredIPs.Tests
{
    /// <summary>
    /// Runs the tool against the MongoDB stand-in, each test in a database of its own.
    /// </summary>
    public class DatabaseJobTests
    {
        private const string Salt = "secret";

        private static readonly string NewLine = Environment.NewLine;

        /// <summary>
        /// One server for the whole class. Port 0 lets the OS pick a free port, and Port reads the
        /// port that was bound. The server is never stopped, so its collections last for the test
        /// run.
        /// </summary>
        private static readonly MongoServer.Server Server = new MongoServer.Server(0);

        /// <summary>
        /// Format "N" gives 32 hex digits without dashes, for example db3f2a…, so each instance's
        /// database name is fresh and starts with no collections.
        /// </summary>
        private readonly string connectionString = "mongodb://127.0.0.1:" + Server.Port + "/db" + Guid.NewGuid().ToString("N");

        private readonly IMongoDatabase database;

        public DatabaseJobTests()
        {
            this.database = new MongoClient(this.connectionString).GetDatabase(MongoUrl.Create(this.connectionString).DatabaseName);
        }

        private IMongoCollection<BsonDocument> Interactions => this.database.GetCollection<BsonDocument>(Queries.InteractionCollectionName);

        private IMongoCollection<BsonDocument> GeoIps => this.database.GetCollection<BsonDocument>(Queries.GeoIpsCollectionName);

        private IMongoCollection<BsonDocument> ClassificationsMap => this.database.GetCollection<BsonDocument>(Queries.ClassificationsMapCollectionName);

        private static byte[] Ip(string address) => IPAddress.Parse(address).GetAddressBytes();

        /// <summary>
        /// CSharpLegacy writes the Guid as BSON binary subtype 3 in .NET byte order. The tests
        /// later read these values back with AsGuid and compare them to SaltedGuid results.
        /// </summary>
        private static BsonBinaryData Key(Guid guid) => new BsonBinaryData(guid, GuidRepresentation.CSharpLegacy);

        private static Guid SaltedGuid(string address)
        {
            var padded = new byte[16];
            Ip(address).CopyTo(padded, 0);
            return new Guid(IpHashProviderTests.SaltedMd5(padded, Salt));
        }

        /// <summary>
        /// The widths line every number up to end at column 45. For example, "    Hashed IP
        /// addresses: " is 25 characters plus 20 for the number, and "    Total Items: " is 17 plus
        /// 28. The unhashed line also carries the "   &lt;--" marker. The total is hashed plus
        /// unhashed.
        /// </summary>
        private static string StatusBlock(string name, long hashed, long notHashed)
        {
            return string.Join(
                NewLine,
                string.Format("  {0}:", name),
                string.Format("    Hashed IP addresses: {0,20}", hashed),
                string.Format("    Unhashed IP addresses: {0,18}   <--", notHashed),
                string.Format("    Total Items: {0,28}", hashed + notHashed));
        }

        private void Seed()
        {
            this.Interactions.InsertMany(new[]
            {
                new BsonDocument { { "_id", Key(Guid.NewGuid()) }, { "Ip", Ip("10.0.0.1") } },
                new BsonDocument { { "_id", Key(Guid.NewGuid()) }, { "Ip", Ip("10.0.0.2") } },
                new BsonDocument { { "_id", Key(Guid.NewGuid()) }, { "Ip", new byte[4] } },
            });
            this.GeoIps.InsertMany(new[]
            {
                new BsonDocument { { "_id", "10.0.0.1" }, { "City", "Oslo" }, { "Latitude", 59.9 } },
                new BsonDocument { { "_id", "10.0.0.3" }, { "City", "Bergen" } },
                new BsonDocument { { "_id", Key(SaltedGuid("10.0.0.3")) }, { "City", "Stored" } },
            });
            this.ClassificationsMap.InsertOne(new BsonDocument
            {
                { "_id", Key(Guid.NewGuid()) },
                { "Classificators", new BsonDocument("GeoIp", new BsonArray { Ip("10.0.0.1"), new byte[16] }) },
            });
        }

        [Fact]
        public void VerificationFailsOnMissingCollectionsAndOnAConnectionStringWithoutDatabase()
        {
            // Only Interactions is created, so the status run must name both missing collections,
            // in that order, and stop before printing the status block.
            this.Interactions.InsertOne(new BsonDocument("Ip", new byte[4]));

            var (exitCode, output) = ConsoleRun.Start("/cs:" + this.connectionString, "/salt:" + Salt, "/status");

            Assert.Equal(-1, exitCode);
            Assert.Contains(string.Format(Queries.CollectionsAreMissingFmt, "GeoIps, ClassificationsMap"), output);
            Assert.DoesNotContain("Database Status:", output);

            (exitCode, output) = ConsoleRun.Start("/cs:mongodb://127.0.0.1:" + Server.Port, "/salt:" + Salt, "/status");

            Assert.Equal(-1, exitCode);
            Assert.Contains(Messages.FailedToResolveDatabaseName, output);
        }

        [Fact]
        public void StatusCountsHashedAndUnhashedAddresses()
        {
            this.Seed();

            var (exitCode, output) = ConsoleRun.Start("/cs:" + this.connectionString, "/salt:" + Salt, "/status");

            Assert.Equal(0, exitCode);
            Assert.Contains("Database Status:", output);
            Assert.Contains(StatusBlock("Interactions", 1, 2), output);
            Assert.Contains(StatusBlock("GeoIps", 1, 2), output);
        }

        [Fact]
        public void UpdateReplacesEveryReadableAddressAndASecondRunFindsNothing()
        {
            this.Seed();

            var (exitCode, output) = ConsoleRun.Start("/cs:" + this.connectionString, "/salt:" + Salt, "/update");

            Assert.Equal(0, exitCode);
            Assert.All(this.Interactions.Find(FilterDefinition<BsonDocument>.Empty).ToList(), interaction => Assert.Equal(new byte[4], interaction["Ip"].AsByteArray));

            var geoIps = this.GeoIps.Find(FilterDefinition<BsonDocument>.Empty).ToList().ToDictionary(geoIp => geoIp["_id"].AsGuid);
            Assert.Equal(2, geoIps.Count);
            Assert.Equal("Oslo", geoIps[SaltedGuid("10.0.0.1")]["City"].AsString);
            Assert.Equal(59.9, geoIps[SaltedGuid("10.0.0.1")]["Latitude"].AsDouble);
            Assert.Equal("Stored", geoIps[SaltedGuid("10.0.0.3")]["City"].AsString);

            // A 4-byte address in the map becomes its salted Guid, while the 16 zero bytes stay as
            // they were.
            var map = this.ClassificationsMap.Find(FilterDefinition<BsonDocument>.Empty).Single()["Classificators"]["GeoIp"].AsBsonArray;
            Assert.Equal(SaltedGuid("10.0.0.1"), map[0].AsGuid);
            Assert.Equal(new byte[16], map[1].AsByteArray);

            // Formatting RowsAffectedForm with an empty string gives its fixed prefix, which picks
            // out every per-step line. Exactly three lines must appear, in order, with counts 2, 1
            // and 1, and they add up to the total of 4.
            var rowsAffected = output.Split(NewLine).Where(line => line.StartsWith(string.Format(Messages.RowsAffectedForm, string.Empty)));
            Assert.Equal(new[] { 2, 1, 1 }.Select(count => string.Format(Messages.RowsAffectedForm, count)), rowsAffected);
            Assert.Contains(string.Format("  Rows/documents affected: {0,18}", 4), output);

            (exitCode, output) = ConsoleRun.Start("/cs:" + this.connectionString, "/salt:" + Salt, "/update");

            Assert.Equal(0, exitCode);
            Assert.Contains(Messages.NothingToUpdate, output);
        }
    }
}
