// An in-memory stand-in for a MongoDB server, for HashStoredIPs and its tests only. It listens on
// 127.0.0.1, answers the driver's handshake (OP_QUERY / OP_REPLY) and then OP_MSG, and does the
// real work of only the commands that the tool and its tests send, on BsonDocuments kept in
// memory per database and collection. It starts empty and keeps nothing once it stops.
// MongoDB.Bson does all BSON reading and writing.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using MongoDB.Bson;
using MongoDB.Bson.Serialization;

namespace MongoServer
{
    public sealed class Server
    {
        private const int OpReply = 1;
        private const int OpQuery = 2004;
        private const int OpMsg = 2013;

        // Keyed by "database.collection".
        private readonly Dictionary<string, List<BsonDocument>> collections = new Dictionary<string, List<BsonDocument>>();
        private readonly TcpListener listener;

        public Server(int port)
        {
            this.listener = new TcpListener(IPAddress.Loopback, port);
            this.listener.Start();
            Task.Run(this.AcceptAsync);
        }

        public int Port => ((IPEndPoint)this.listener.LocalEndpoint).Port;

        public static void Main(string[] args)
        {
            var server = new Server(args.Length > 0 ? int.Parse(args[0]) : 27017);
            Console.WriteLine("MongoDB stand-in listening on 127.0.0.1:" + server.Port);
            Thread.Sleep(Timeout.Infinite);
        }

        private async Task AcceptAsync()
        {
            while (true)
            {
                var client = await this.listener.AcceptTcpClientAsync();
                _ = Task.Run(() => this.ServeAsync(client));
            }
        }

        private async Task ServeAsync(TcpClient client)
        {
            using (client)
            using (var stream = client.GetStream())
            {
                try
                {
                    var header = new byte[16];
                    while (true)
                    {
                        await stream.ReadExactlyAsync(header);
                        var message = new byte[BitConverter.ToInt32(header, 0) - header.Length];
                        await stream.ReadExactlyAsync(message);
                        var requestId = BitConverter.ToInt32(header, 4);
                        var opCode = BitConverter.ToInt32(header, 12);
                        if (opCode != OpQuery && opCode != OpMsg)
                        {
                            return;
                        }

                        var reply = opCode == OpQuery ? this.AnswerQuery(message) : this.AnswerMessage(message);
                        await stream.WriteAsync(Frame(requestId, opCode == OpQuery ? OpReply : OpMsg, reply));
                    }
                }
                catch (IOException)
                {
                    // The client closed the connection.
                }
            }
        }

        // OP_QUERY: flags, "database.$cmd", skip, return count, command. Answered with OP_REPLY:
        // flags, cursor id, starting from, number returned, document.
        private byte[] AnswerQuery(byte[] message)
        {
            var position = 4;
            var collectionName = ReadCString(message, ref position);
            position += 8;
            var command = ReadDocument(message, ref position);
            command["$db"] = collectionName.Substring(0, collectionName.IndexOf('.'));
            var reply = new MemoryStream();
            reply.Write(new byte[16]);
            reply.Write(BitConverter.GetBytes(1));
            reply.Write(this.Execute(command));
            return reply.ToArray();
        }

        // OP_MSG: flag bits, then sections: kind 0 is the command, kind 1 a sequence of documents
        // that belongs to the command under its identifier. Answered with flag bits and a kind 0 section.
        private byte[] AnswerMessage(byte[] message)
        {
            var end = (BitConverter.ToInt32(message, 0) & 1) == 1 ? message.Length - 4 : message.Length;
            var position = 4;
            BsonDocument command = null;
            var sequences = new List<BsonElement>();
            while (position < end)
            {
                if (message[position++] == 0)
                {
                    command = ReadDocument(message, ref position);
                    continue;
                }

                var sequenceEnd = position + BitConverter.ToInt32(message, position);
                position += 4;
                var identifier = ReadCString(message, ref position);
                var documents = new BsonArray();
                while (position < sequenceEnd)
                {
                    documents.Add(ReadDocument(message, ref position));
                }

                sequences.Add(new BsonElement(identifier, documents));
            }

            command.AddRange(sequences);
            var reply = new MemoryStream();
            reply.Write(new byte[5]);
            reply.Write(this.Execute(command));
            return reply.ToArray();
        }

        private static byte[] Frame(int responseTo, int opCode, byte[] body)
        {
            var frame = new byte[16 + body.Length];
            BitConverter.GetBytes(frame.Length).CopyTo(frame, 0);
            BitConverter.GetBytes(responseTo).CopyTo(frame, 8);
            BitConverter.GetBytes(opCode).CopyTo(frame, 12);
            body.CopyTo(frame, 16);
            return frame;
        }

        private static string ReadCString(byte[] message, ref int position)
        {
            var end = Array.IndexOf(message, (byte)0, position);
            var text = System.Text.Encoding.UTF8.GetString(message, position, end - position);
            position = end + 1;
            return text;
        }

        private static BsonDocument ReadDocument(byte[] message, ref int position)
        {
            var length = BitConverter.ToInt32(message, position);
            var document = BsonSerializer.Deserialize<BsonDocument>(new MemoryStream(message, position, length));
            position += length;
            return document;
        }

        private byte[] Execute(BsonDocument command)
        {
            lock (this.collections)
            {
                try
                {
                    return this.Run(command.GetElement(0).Name, command, command["$db"].AsString).ToBson();
                }
                catch (Exception exception)
                {
                    return new BsonDocument { { "ok", 0.0 }, { "errmsg", exception.Message } }.ToBson();
                }
            }
        }

        private BsonDocument Run(string name, BsonDocument command, string database)
        {
            var ok = new BsonDocument("ok", 1.0);
            switch (name)
            {
                case "hello":
                case "isMaster":
                case "ismaster":
                    return new BsonDocument
                    {
                        { "helloOk", true }, { "ismaster", true }, { "isWritablePrimary", true },
                        { "maxBsonObjectSize", 16 * 1024 * 1024 }, { "maxMessageSizeBytes", 48000000 },
                        { "maxWriteBatchSize", 100000 }, { "localTime", DateTime.UtcNow },
                        { "minWireVersion", 0 }, { "maxWireVersion", 13 }, { "ok", 1.0 },
                    };
                case "ping":
                case "endSessions":
                    return ok;
                case "listCollections":
                    var prefix = database + ".";
                    var filter = command.GetValue("filter", new BsonDocument()).AsBsonDocument;
                    var names = this.collections.Keys.Where(key => key.StartsWith(prefix, StringComparison.Ordinal))
                        .Select(key => new BsonDocument { { "name", key.Substring(prefix.Length) }, { "type", "collection" }, { "options", new BsonDocument() } })
                        .Where(collection => Matches(collection, filter));
                    return Cursor(database + ".$cmd.listCollections", names).AddRange(ok);
                case "find":
                    // find applies only the filter here; sort, projection, skip and limit are
                    // ignored, whereas MongoDB applies them.
                    return Cursor(database + "." + command[name].AsString, this.Select(command, database, "filter")).AddRange(ok);
                case "count":
                    return new BsonDocument("n", this.Select(command, database, "query").Count()).AddRange(ok);
                case "insert":
                    var documents = command["documents"].AsBsonArray.Select(document => document.AsBsonDocument).ToList();
                    // No _id is added and duplicate _id values are stored as is, whereas MongoDB
                    // adds a missing _id and rejects a duplicate with a duplicate key error.
                    this.Collection(database, command[name].AsString, true).AddRange(documents);
                    return new BsonDocument("n", documents.Count).AddRange(ok);
                case "update":
                    // update applies only $set and throws on any other operator, and it ignores
                    // upsert. MongoDB supports the other operators and inserts when upsert matches
                    // nothing.
                    return this.Update(command, database).AddRange(ok);
                case "delete":
                    return new BsonDocument("n", this.Delete(command, database)).AddRange(ok);
                default:
                    throw new NotSupportedException("no such command: '" + name + "'");
            }
        }

        private List<BsonDocument> Collection(string database, string name, bool create = false)
        {
            var key = database + "." + name;
            if (!this.collections.TryGetValue(key, out var documents))
            {
                documents = new List<BsonDocument>();
                if (create)
                {
                    this.collections.Add(key, documents);
                }
            }

            return documents;
        }

        private IEnumerable<BsonDocument> Select(BsonDocument command, string database, string filterName)
        {
            return Matching(this.Collection(database, command.GetElement(0).Value.AsString), command.GetValue(filterName, new BsonDocument()), true);
        }

        private static List<BsonDocument> Matching(List<BsonDocument> documents, BsonValue filter, bool all)
        {
            var targets = documents.Where(document => Matches(document, filter.AsBsonDocument));
            return (all ? targets : targets.Take(1)).ToList();
        }

        // The whole result goes out in the first batch, so no cursor stays open.
        private static BsonDocument Cursor(string ns, IEnumerable<BsonDocument> documents)
        {
            return new BsonDocument("cursor", new BsonDocument { { "firstBatch", new BsonArray(documents) }, { "id", 0L }, { "ns", ns } });
        }

        private BsonDocument Update(BsonDocument command, string database)
        {
            long matched = 0, modified = 0;
            var documents = this.Collection(database, command["update"].AsString);
            foreach (BsonDocument statement in command["updates"].AsBsonArray)
            {
                foreach (var document in Matching(documents, statement["q"], statement.GetValue("multi", false).ToBoolean()))
                {
                    var changed = false;
                    foreach (var change in statement["u"].AsBsonDocument)
                    {
                        if (change.Name != "$set")
                        {
                            throw new NotSupportedException("unsupported update operator: " + change.Name);
                        }

                        foreach (var field in change.Value.AsBsonDocument)
                        {
                            changed |= Set(document, field.Name, field.Value);
                        }
                    }

                    matched++;
                    modified += changed ? 1 : 0;
                }
            }

            return new BsonDocument { { "n", matched }, { "nModified", modified } };
        }

        private long Delete(BsonDocument command, string database)
        {
            long deleted = 0;
            var documents = this.Collection(database, command["delete"].AsString);
            foreach (BsonDocument statement in command["deletes"].AsBsonArray)
            {
                foreach (var document in Matching(documents, statement["q"], statement["limit"].ToInt32() != 1))
                {
                    documents.Remove(document);
                    deleted++;
                }
            }

            return deleted;
        }

        private static bool Matches(BsonDocument document, BsonDocument filter)
        {
            return filter.All(condition => Matches(Lookup(document, condition.Name), condition.Value));
        }

        // value is null where the field is missing.
        private static bool Matches(BsonValue value, BsonValue condition)
        {
            if (!(condition is BsonDocument operators && operators.ElementCount > 0 && operators.GetElement(0).Name.StartsWith("$")))
            {
                // A plain condition compares the whole field value, while MongoDB also matches an
                // array field when any one element equals the condition.
                return AreEqual(value, condition);
            }

            // Only $eq, $ne, $type and $exists are known here, and others such as $in or $gt
            // throw, while MongoDB supports them.
            return operators.All(op => op.Name switch
            {
                "$eq" => AreEqual(value, op.Value),
                "$ne" => !AreEqual(value, op.Value),
                "$type" => value != null && value.BsonType == (op.Value.IsString ? Enum.Parse<BsonType>(op.Value.AsString, true) : (BsonType)op.Value.ToInt32()),
                "$exists" => (value != null) == op.Value.ToBoolean(),
                _ => throw new NotSupportedException("unknown operator: " + op.Name),
            });
        }

        private static bool AreEqual(BsonValue value, BsonValue expected)
        {
            return value == null ? expected.IsBsonNull : value.Equals(expected);
        }

        // Follows a dotted path through documents and array indexes; null where it leads nowhere.
        private static BsonValue Lookup(BsonValue value, string path)
        {
            foreach (var part in path.Split('.'))
            {
                value = value switch
                {
                    BsonDocument document => document.GetValue(part, null),
                    BsonArray array when int.TryParse(part, out var index) && index < array.Count => array[index],
                    _ => null,
                };
            }

            return value;
        }

        // Sets a dotted path, creating the documents on the way; false where the value was already there.
        private static bool Set(BsonDocument document, string path, BsonValue value)
        {
            var parts = path.Split('.');
            BsonValue parent = document;
            foreach (var part in parts.Take(parts.Length - 1))
            {
                var next = Lookup(parent, part);
                if (next == null)
                {
                    next = new BsonDocument();
                    parent.AsBsonDocument[part] = next;
                }

                parent = next;
            }

            var last = parts[parts.Length - 1];
            var old = Lookup(parent, last);
            if (old != null && AreEqual(old, value))
            {
                return false;
            }

            if (parent is BsonArray array)
            {
                array[int.Parse(last)] = value;
            }
            else
            {
                parent.AsBsonDocument[last] = value;
            }

            return true;
        }
    }
}
