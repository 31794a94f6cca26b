/*
 * Base for database back ends that replace stored IP addresses with salted hashes. It requires a
 * connection string and a salt at construction, and its tunable settings fall back to defaults
 * while unset. Create returns the MongoDB implementation. Subclasses supply connections, schema
 * checks, status counting, the hashing pass and the test for transient errors. Progress text goes
 * to MessageOutput, which is the console unless replaced.
 */
using System;
using System.Data;
using Sitecore.Tools.HashStoredIPs.DataAccess.MongoDB;

namespace Sitecore.Tools.HashStoredIPs.DataAccess
{
    internal abstract class DataContext
    {
        /// <summary>
        /// Seconds, as IDbCommand.CommandTimeout uses; 3600 is one hour.
        /// </summary>
        private const int DefaultCommandTimeout = 3600;
        private const int DefaultDatabaseOperationAttempts = 3;
        private const int DefaultLimitUpdateCount = 0;

        private readonly string connectionString;
        private readonly string salt;

        /// <summary>
        /// Nullable fields let a getter tell "never set" from "set", so the defaults apply only
        /// while the value stays unset.
        /// </summary>
        private int? commandTimeout;
        private int? databaseOperationAttempts;
        private int? limitUpdateCount;
        private System.IO.TextWriter messageOutput;

        protected DataContext(string connectionString, string salt)
        {
            // A null or an empty value both throw ArgumentNullException.
            if (string.IsNullOrEmpty(connectionString))
            {
                throw new ArgumentNullException("connectionString");
            }
            if (string.IsNullOrEmpty(salt))
            {
                throw new ArgumentNullException("salt");
            }
            this.connectionString = connectionString;
            this.salt = salt;
        }

        public int CommandTimeout
        {
            get
            {
                return commandTimeout.GetValueOrDefault(DefaultCommandTimeout);
            }
            set
            {
                commandTimeout = value;
            }
        }

        public int DatabaseOperationAttempts
        {
            get
            {
                return databaseOperationAttempts.GetValueOrDefault(DefaultDatabaseOperationAttempts);
            }
            set
            {
                databaseOperationAttempts = value;
            }
        }

        public System.IO.TextWriter MessageOutput
        {
            get
            {
                // Caches Console.Out on first read, so a later Console.SetOut does not reach this
                // writer.
                return messageOutput ?? (messageOutput = Console.Out);
            }
            set
            {
                messageOutput = value;
            }
        }

        protected string TimeStamp
        {
            get
            {
                return Messages.Time + DateTime.Now.ToLongTimeString();
            }
        }

        public int LimitUpdateCount
        {
            get
            {
                return limitUpdateCount.GetValueOrDefault(DefaultLimitUpdateCount);
            }
            set
            {
                limitUpdateCount = value;
            }
        }

        protected string ConnectionString
        {
            get
            {
                return connectionString;
            }
        }

        protected string Salt
        {
            get
            {
                return salt;
            }
        }

        public static DataContext Create(string connectionString, string salt)
        {
            return new MongoDbDataContext(connectionString, salt);
        }

        public virtual void VerifyConnection()
        {
            // The line stays open, and "Check" is appended right-aligned in 16 characters only
            // after a connection opens; if CreateConnection throws, the line stays incomplete and
            // the exception propagates.
            this.MessageOutput.Write(Messages.VerifyingDatabaseConnection + this.TimeStamp);
            using (this.CreateConnection())
            {
                this.MessageOutput.WriteLine("{0,16}", Messages.Check);
            }
        }

        protected byte[] ResolveHashedIpAddress(byte[] ipAddress)
        {
            // A new provider is built from the salt on each call.
            var provider = new Analytics.Lookups.IpHashProvider(Salt);
            return provider.ComputeHash(ipAddress);
        }

        public abstract void VerifyDatabaseSchema();
        internal abstract bool IsTemporaryErrorCondition(Exception exception);
        internal static IDbCommand CreateCommand(IDbConnection connection, string text)
        {
            // Same as the overload below, with no transaction.
            return CreateCommand(connection, null, text);
        }

        internal static IDbCommand CreateCommand(IDbConnection connection, IDbTransaction transaction, string query)
        {
            var result = connection.CreateCommand();
            result.CommandText = query;
            result.CommandType = CommandType.Text;
            // Being static, this sets the fixed 3600 seconds and not the instance's CommandTimeout
            // value.
            result.CommandTimeout = DefaultCommandTimeout;
            result.Connection = connection;
            result.Transaction = transaction;
            return result;
        }
        internal abstract DatabaseStatus ResolveDatabaseStatus();
        internal abstract UpdateStatus HashIpAddresses();
        internal abstract IDbConnection CreateConnection();
    }
}
