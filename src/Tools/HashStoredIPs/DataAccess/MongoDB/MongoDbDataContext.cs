/*
 * Connects the hashing tool to a MongoDB analytics database, checks that the interaction, GeoIP
 * and classification-map collections exist, counts documents by state and rewrites stored IP data.
 * CreateConnection must run first, because it creates the MongoClient that every other operation
 * reads, and the database name is read lazily from the connection string. HashIpAddresses runs
 * three passes in order. Interactions get their Ip overwritten with the four-zero-byte value,
 * GeoIP documents with a string _id are re-keyed by a salted Guid, and classification maps have
 * short GeoIp entries replaced by the same kind of Guid.
 */
namespace Sitecore.Tools.HashStoredIPs.DataAccess.MongoDB
{
  using System;
  using System.Data;
  using System.Linq;
  using global::MongoDB.Bson;
  using global::MongoDB.Driver;
  using Sitecore.Analytics.Lookups;

  internal class MongoDbDataContext : DataContext
  {
    /// Byte data for a empty/uninitialized IP address.
    private static readonly byte[] EmptyIpAddress = new byte[4];
    /// <summary>
    /// Set by CreateConnection and read by VerifyDatabaseSchema, ResolveDatabaseStatus and
    /// HashIpAddresses, none of which can work until it is set.
    /// </summary>
    private MongoClient mongoClient;
    /// <summary>
    /// Cached by ResolveDatabaseName; an empty value means it has not been resolved yet.
    /// </summary>
    private string databaseName;

    public MongoDbDataContext(string connectionString, string salt)
      : base(connectionString, salt)
    {
    }

    /// <summary>
    /// Gets the name of the MongoDB database.
    /// </summary>
    public string DatabaseName
    {
      get
      {
        // Resolved on first read. ResolveDatabaseName throws rather than leave the cache empty, so
        // a read that returns always gives a non-empty name.
        if (string.IsNullOrEmpty(databaseName))
        {
          this.ResolveDatabaseName();
        }

        return databaseName;
      }
    }

    private void ResolveDatabaseName()
    {
      if (string.IsNullOrEmpty(this.ConnectionString))
      {
        throw new Exception(Messages.ConnectionStringError);
      }

      MongoUrl mongoUrl = MongoUrl.Create(this.ConnectionString);
      databaseName = mongoUrl.DatabaseName;

      if (string.IsNullOrEmpty(databaseName))
      {
        throw new Exception(Messages.FailedToResolveDatabaseName);
      }
    }

    public override void VerifyDatabaseSchema()
    {
      MessageOutput.Write(Messages.VerifyingDatabaseSchema + this.TimeStamp);

      IMongoDatabase mongoDatabase;
      try
      {
        mongoDatabase = this.mongoClient.GetDatabase(this.DatabaseName);

        BsonValue name = null;
        string result = string.Empty;

        // Only collection entries that carry a name field are kept. ToList fetches once, and each
        // Any below re-runs the lazy Where and Select over that list.
        var collections =
            mongoDatabase.ListCollections().ToList().Where(doc => doc.TryGetValue("name", out name))
                .Select(doc => doc.GetValue("name").AsString);

        // Names are compared ignoring case, and every missing name is appended to one
        // comma-separated list, so a single error names all missing collections.
        if (!collections.Any(col => col.Equals(Queries.InteractionCollectionName, StringComparison.OrdinalIgnoreCase)))
        {
          result += Queries.InteractionCollectionName;
        }

        if (!collections.Any(col => col.Equals(Queries.GeoIpsCollectionName, StringComparison.OrdinalIgnoreCase)))
        {
          result += string.IsNullOrEmpty(result)
            ? Queries.GeoIpsCollectionName
            : ", " + Queries.GeoIpsCollectionName;
        }

        if (!collections.Any(col => col.Equals(Queries.ClassificationsMapCollectionName, StringComparison.OrdinalIgnoreCase)))
        {
          result += string.IsNullOrEmpty(result)
            ? Queries.ClassificationsMapCollectionName
            : ", " + Queries.ClassificationsMapCollectionName;
        }

        if (string.IsNullOrEmpty(result))
        {
          MessageOutput.WriteLine("{0,16}", Messages.Check);
        }
        else
        {
          // Caught just below and wrapped, like any exception in this block, so callers see
          // InvalidOperationException with this message as the inner exception.
          throw new Exception(string.Format(Queries.CollectionsAreMissingFmt, result));
        }
      }
      catch (Exception ex)
      {
        throw new InvalidOperationException(Messages.FailedToValidateDatabase, ex);
      }
    }

    internal override bool IsTemporaryErrorCondition(Exception exception)
    {
      // Returning false makes the retry loops in ResolveDatabaseStatus and HashIpAddresses rethrow
      // the first exception, so each runs its body once.
      return false;
    }

    internal override DatabaseStatus ResolveDatabaseStatus()
    {
      DatabaseStatus result = new DatabaseStatus();

      int retries = 0;
      bool success = false;
      DateTime start = DateTime.Now;

      MessageOutput.Write(Messages.ResolvingDatabaseStatus + this.TimeStamp);

      // The condition allows up to DatabaseOperationAttempts + 1 passes, e.g. 3 allows passes with
      // retries 0 through 3. The finally block increments retries whether a pass succeeds or
      // fails.
      while ((!success) && (retries <= this.DatabaseOperationAttempts))
      {
        try
        {
          IMongoDatabase mongoDatabase = this.mongoClient.GetDatabase(this.DatabaseName);

          // Interactions
          ResolveInteractionStatus(mongoDatabase, result);
          ResolveGeoIpStatus(mongoDatabase, result);

          success = true;

          MessageOutput.WriteLine("{0,16}", Messages.Check);
        }
        catch (Exception ex)
        {
          if (!IsTemporaryErrorCondition(ex))
          {
            throw;
          }

          if (retries >= this.DatabaseOperationAttempts)
          {
            throw;
          }
        }
        finally
        {
          retries++;
        }
      }

      // The time spans every pass, including console output.
      result.ProcessingTime = DateTime.Now.Subtract(start);

      return result;
    }

    private void ResolveGeoIpStatus(IMongoDatabase mongoDatabase, DatabaseStatus databaseStatus)
    {
      long hashed = 0;
      long notHashed = 0;

      var collection = mongoDatabase.GetCollection<GeoIp>(Queries.GeoIpsCollectionName);

      // Every GeoIP document is read and classified in memory, so the cost grows with the
      // collection size.
      var results = collection.Find(g => true);
      foreach (var record in results.ToEnumerable())
      {
        // The object-typed Id deserializes as string for unconverted records and as Guid for
        // re-keyed ones. Ids of any other type fall in neither count, so TotalCount can be lower
        // than the number of documents.
        if (record.Id is string)
        {
          notHashed++;
        }
        else if (record.Id is Guid)
        {
          hashed++;
        }
      }

      databaseStatus[Queries.GeoIpsCollectionName].Hashed = hashed;
      databaseStatus[Queries.GeoIpsCollectionName].NotHashed = notHashed;
      databaseStatus[Queries.GeoIpsCollectionName].TotalCount = hashed + notHashed;
    }

    /// <summary>
    /// Resolves the database table interaction status.
    /// </summary>
    /// <param name="mongoDatabase">
    /// The mongo database.
    /// </param>
    /// <param name="databaseStatus">
    /// The database status.
    /// </param>
    private static void ResolveInteractionStatus(IMongoDatabase mongoDatabase, DatabaseStatus databaseStatus)
    {
      // Hashed here means the Ip already equals the value UpdateInteractionCollection writes. The
      // Eq and Ne filters are complements, since Ne also matches documents without Ip, so both
      // counts add up to the collection size.
      FilterDefinition<Interaction> ipHashed = Builders<Interaction>.Filter.Eq(interaction => interaction.Ip, EmptyIpAddress);
      FilterDefinition<Interaction> ipNotHashed = Builders<Interaction>.Filter.Ne(interaction => interaction.Ip, EmptyIpAddress);

      databaseStatus[Queries.InteractionCollectionName].Hashed = mongoDatabase.GetCollection<Interaction>(
        Queries.InteractionCollectionName).Count(ipHashed);

      databaseStatus[Queries.InteractionCollectionName].NotHashed = mongoDatabase.GetCollection<Interaction>(
        Queries.InteractionCollectionName).Count(ipNotHashed);

      databaseStatus[Queries.InteractionCollectionName].TotalCount
        = databaseStatus[Queries.InteractionCollectionName].Hashed
            + databaseStatus[Queries.InteractionCollectionName].NotHashed;
    }

    internal override DataAccess.UpdateStatus HashIpAddresses()
    {
      DataAccess.UpdateStatus result = new DataAccess.UpdateStatus();

      int retries = 0;
      bool success = false;
      long geoIpsUpdated = 0;
      long interactionsUpdated = 0;
      long classificationsMapUpdated = 0;
      DateTime start = DateTime.Now;

      MessageOutput.WriteLine(Messages.UpdatingDatabase, this.TimeStamp);
      MessageOutput.WriteLine(Messages.SeparatorLine);

      // The three update passes run in order and each commits its own writes, so if a later pass
      // throws, the changes of earlier passes stay applied.
      while ((!success) && (retries <= this.DatabaseOperationAttempts))
      {
        try
        {
          IMongoDatabase mongoDatabase = this.mongoClient.GetDatabase(this.DatabaseName);

          // Interactions
          interactionsUpdated = this.UpdateInteractionCollection(mongoDatabase);

          // Geo IPs
          geoIpsUpdated = this.UpdateGeoIpCollection(mongoDatabase);

          // Classifications Maps
          classificationsMapUpdated = this.UpdateClassificationsMapCollection(mongoDatabase);

          // A zero total prints NotDone and a note instead of Check, and EntitiesUpdated is still
          // set, to 0.
          if (interactionsUpdated + geoIpsUpdated + classificationsMapUpdated == 0)
          {
            MessageOutput.WriteLine(Messages.UpdatingDatabase + this.TimeStamp + "{0,24}", Messages.NotDone);
            MessageOutput.WriteLine(Messages.NothingToUpdate);
          }
          else
          {
            MessageOutput.WriteLine(Messages.UpdatingDatabase + this.TimeStamp + "{0,24}", Messages.Check);
          }

          result.EntitiesUpdated = geoIpsUpdated + interactionsUpdated + classificationsMapUpdated;

          success = true;
        }
        catch (Exception ex)
        {
          if (!IsTemporaryErrorCondition(ex))
          {
            throw;
          }

          if (retries >= this.DatabaseOperationAttempts)
          {
            throw;
          }
        }
        finally
        {
          retries++;
        }
      }

      result.ProcessingTime = DateTime.Now.Subtract(start);

      return result;
    }

    private long UpdateInteractionCollection(IMongoDatabase mongoDatabase)
    {
      MessageOutput.WriteLine(Messages.UpdatingInteractions + this.TimeStamp);

      // Documents already holding the empty address are skipped, so a rerun modifies nothing and
      // ModifiedCount counts only changed documents.
      FilterDefinition<Interaction> ipNotHashed = Builders<Interaction>.Filter.Ne(interaction => interaction.Ip, EmptyIpAddress);
      UpdateDefinition<Interaction> setIpToEmpty = Builders<Interaction>.Update.Set(interaction => interaction.Ip, EmptyIpAddress);

      UpdateResult updateResult = mongoDatabase.GetCollection<Interaction>(
              Queries.InteractionCollectionName).UpdateMany(ipNotHashed, setIpToEmpty);

      MessageOutput.WriteLine(Messages.UpdatingInteractions + this.TimeStamp + "{0,16}", Messages.Check);
      MessageOutput.WriteLine(Messages.RowsAffectedForm, updateResult.ModifiedCount);
      MessageOutput.WriteLine(Messages.SeparatorLine);

      return updateResult.ModifiedCount;
    }

    private long UpdateGeoIpCollection(IMongoDatabase mongoDatabase)
    {
      MessageOutput.WriteLine(Messages.UpdatingGeoIps + this.TimeStamp);

      long count = 0;

      var collection = mongoDatabase.GetCollection<GeoIp>(Queries.GeoIpsCollectionName);
      var ipHashProvider = new IpHashProvider(Salt);

      // Only documents whose _id is still a BSON string are selected. Re-inserted documents carry
      // a Guid _id, so this cursor does not return them again and a rerun skips them.
      var filter = new FilterDefinitionBuilder<GeoIp>().Type("_id", BsonType.String);
      // NoCursorTimeout keeps the server cursor open through the long per-document loop, which an
      // idle-cursor timeout could otherwise cut short.
      var options = new FindOptions { NoCursorTimeout = true };

      var results = collection.Find(filter, options);

      foreach (var record in results.ToEnumerable())
      {
        // According to the MongoDB documentation, we need to delete the record before we update the _id property.
        var deleteFilter = Builders<GeoIp>.Filter.Eq(ge => ge.Id, record.Id);
        collection.DeleteOne(deleteFilter);

        // Parses the string as an IP address, zero-pads its bytes to 16, appends the UTF-8 salt
        // and MD5-hashes that, e.g. IPv4 gives 4 address bytes plus 12 zeros before the salt. A
        // string that does not parse throws here, after DeleteOne has already run.
        Guid newGuid = ipHashProvider.ComputeGuid(record.Id as string);
        deleteFilter = Builders<GeoIp>.Filter.Eq(ge => ge.Id, newGuid);
        // If a document with the new Guid already exists, the deleted record is not inserted again
        // and is not counted.
        if (collection.Count(deleteFilter) == 0)
        {
          MessageOutput.WriteLine("# {0}. GeoIp:{1}. Changed to: {2}. {3}", count, record.Id, newGuid, this.TimeStamp);
          record.Id = newGuid;
          collection.InsertOne(record);

          count++;
        }
        else
        {
          MessageOutput.WriteLine("GeoIp with Id:{0} not added. GeoIp with this _id exists.{1}", newGuid, this.TimeStamp);
        }
      }

      MessageOutput.WriteLine(Messages.UpdatingGeoIps + TimeStamp + "{0,16}", Messages.Check);
      MessageOutput.WriteLine(Messages.RowsAffectedForm, count);
      MessageOutput.WriteLine(Messages.SeparatorLine);

      return count;
    }

    private long UpdateClassificationsMapCollection(IMongoDatabase mongoDatabase)
    {
      MessageOutput.WriteLine(Messages.UpdatingClassificationsMaps + this.TimeStamp);

      long count = 0;

      var collection = mongoDatabase.GetCollection<BsonDocument>(Queries.ClassificationsMapCollectionName);

      var ipHashProvider = new IpHashProvider(Salt);
      // Matches documents whose Classificators.GeoIp array has an element at index 0, that is, a
      // non-empty array.
      var filter = Builders<BsonDocument>.Filter.Exists("Classificators.GeoIp.0", true);
      var options = new FindOptions { NoCursorTimeout = true };

      var results = collection.Find(filter, options);
      
      foreach (var record in results.ToEnumerable())
      {
        BsonElement id, geoIp;

        // Documents without _id are skipped, and AsGuid throws if _id is not a Guid.
        if (record.TryGetElement("_id", out id))
        {
          MessageOutput.WriteLine("Classification #{0}: {1}. {2}", count, id.Value.AsGuid, this.TimeStamp);

          if (record.TryGetElement("Classificators", out geoIp))
          {
            // geoIp is reused: it first holds the Classificators element, then the GeoIp array
            // inside it.
            if (geoIp.Value.AsBsonDocument.TryGetElement("GeoIp", out geoIp))
            {
              bool changed = false;

              // for each geo ip address, check if needs hashing and hash them
              for (int index = 0; index < geoIp.Value.AsBsonArray.Count; index++)
              {
                byte[] oldIpData = geoIp.Value.AsBsonArray[index].AsBsonBinaryData.Bytes;

                // Entries of exactly 16 bytes are taken as already converted and left as they are.
                // Others, such as 4-byte IPv4 values, become the salted Guid from ComputeGuid,
                // which zero-pads them to 16 bytes first. AsBsonBinaryData throws on a non-binary
                // entry.
                if (oldIpData.Length != 16)
                {
                  MessageOutput.WriteLine("Ip: {0}.", BitConverter.ToString(oldIpData));

                  geoIp.Value.AsBsonArray[index] = BsonValue.Create(ipHashProvider.ComputeGuid(oldIpData));

                  changed = true;
                }
              }

              if (changed)
              {
                var queryMap = Builders<BsonDocument>.Filter.Eq("_id", id.Value);
                // The whole changed array is written back in one update per document, and count
                // adds ModifiedCount, so it counts documents, not array entries.
                var updateMap = Builders<BsonDocument>.Update.Set("Classificators.GeoIp", geoIp.Value);
                count += collection.UpdateOne(queryMap, updateMap).ModifiedCount;
              }
            }
          }
        }
      }

      MessageOutput.WriteLine(Messages.UpdatingClassificationsMaps + TimeStamp + "{0,16}", Messages.Check);
      MessageOutput.WriteLine(Messages.RowsAffectedForm, count);
      MessageOutput.WriteLine(Messages.SeparatorLine);

      return count;
    }

    internal override IDbConnection CreateConnection()
    {
      // Only the client is created here. MongoClient connects lazily, so an unreachable server
      // shows up on first use.
      this.mongoClient = new MongoClient(ConnectionString);

      // MongoDB does not have IDbConnection, only does the SQL version.
      return null;
    }

    #region Private Helper Classes

    /// <summary>
    /// Generic class Interaction.
    /// </summary>
    private abstract class Interaction
    {
      /// <summary>
      /// Being abstract, the class serves only as the type argument for the typed Ip filters and
      /// updates.
      /// </summary>
      public Guid Id { get; set; }

      public byte[] Ip { get; set; }
    }

    /// <summary>
    /// Generic class GeoIps.
    /// </summary>
    private class GeoIp
    {
      /// <summary>
      /// Backing fields start as empty strings, so string properties missing from a document read
      /// as empty rather than null.
      /// </summary>
      private string areaCode = string.Empty;

      private string businessName = string.Empty;

      private string city = string.Empty;

      private string country = string.Empty;

      private string ispName = string.Empty;

      private string metroCode = string.Empty;

      private string postalCode = string.Empty;

      private string region = string.Empty;

      /// <summary>
      /// Typed as object so one class can hold both the string ids of unconverted records and the
      /// Guid ids written by UpdateGeoIpCollection.
      /// </summary>
      public object Id { get; set; }

      public string _t { get; set; }

      public double? Latitude { get; set; }

      public double? Longitude { get; set; }

      public int Classification { get; set; }
      
      public byte Status { get; set; }
      
      public DateTime Fetched { get; set; }

      public string AreaCode
      {
        get
        {
          return this.areaCode;
        }

        set
        {
          this.areaCode = value;
        }
      }
      
      public string BusinessName
      {
        get
        {
          return this.businessName;
        }

        set
        {
          this.businessName = value;
        }
      }
      
      public string City
      {
        get
        {
          return this.city;
        }

        set
        {
          this.city = value;
        }
      }

      public string Country
      {
        get
        {
          return this.country;
        }

        set
        {
          this.country = value;
        }
      }

      public string IspName
      {
        get
        {
          return this.ispName;
        }

        set
        {
          this.ispName = value;
        }
      }

      public string MetroCode
      {
        get
        {
          return this.metroCode;
        }

        set
        {
          this.metroCode = value;
        }
      }

      public string PostalCode
      {
        get
        {
          return this.postalCode;
        }

        set
        {
          this.postalCode = value;
        }
      }

      public string Region
      {
        get
        {
          return this.region;
        }

        set
        {
          this.region = value;
        }
      }
    }

    #endregion
  }
}
