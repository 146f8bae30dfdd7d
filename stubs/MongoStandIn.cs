/*
 * Stand-in for a MongoDB server: a small wire-protocol server on 127.0.0.1 that holds databases
 * and collections loaded from an Extended JSON file. It answers only what MongoDB.Driver sends for
 * this project's calls: the handshake (legacy isMaster over OP_QUERY, hello or isMaster over
 * OP_MSG), find with a filter, an excluding projection and a limit, aggregate with $match and
 * $limit, and plain ok answers for ping, endSessions and killCursors. Filters match for real:
 * equality on fields and dotted paths through arrays of sub-documents, and $and.
 */
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using MongoDB.Bson;
using MongoDB.Bson.Serialization;

namespace obvoVio.ReportingServices.Plugin.Stubs;

public class MongoStandIn
{
    private const int OpReply = 1;
    private const int OpQuery = 2004;
    private const int OpMsg = 2013;

    private readonly Dictionary<string, Dictionary<string, List<BsonDocument>>> _databases = new();
    private readonly TcpListener _listener;
    private readonly ILogger _logger;
    private int _requestId;

    public MongoStandIn(string dataFile, int port, ILogger logger)
    {
        // The file holds { "database": { "collection": [ documents ] } }.
        var data = BsonSerializer.Deserialize<BsonDocument>(File.ReadAllText(dataFile));
        foreach (var database in data)
        {
            _databases[database.Name] = database.Value.AsBsonDocument
                .ToDictionary(c => c.Name, c => c.Value.AsBsonArray.Select(d => d.AsBsonDocument).ToList());
        }
        _listener = new TcpListener(IPAddress.Loopback, port);
        _logger = logger;
    }

    public void Start()
    {
        _listener.Start();
        _ = AcceptAsync();
    }

    private async Task AcceptAsync()
    {
        while (true)
        {
            TcpClient client;
            try
            {
                client = await _listener.AcceptTcpClientAsync();
            }
            catch (ObjectDisposedException)
            {
                return;
            }
            catch (SocketException)
            {
                return;
            }
            _ = ServeAsync(client);
        }
    }

    private async Task ServeAsync(TcpClient client)
    {
        using (client)
        {
            var stream = client.GetStream();
            var header = new byte[16];
            try
            {
                while (true)
                {
                    await stream.ReadExactlyAsync(header);
                    var length = BinaryPrimitives.ReadInt32LittleEndian(header);
                    var requestId = BinaryPrimitives.ReadInt32LittleEndian(header.AsSpan(4));
                    var opCode = BinaryPrimitives.ReadInt32LittleEndian(header.AsSpan(12));
                    var body = new byte[length - 16];
                    await stream.ReadExactlyAsync(body);

                    byte[] reply;
                    if (opCode == OpQuery)
                    {
                        // The namespace in the legacy query is skipped, and the query is always
                        // run against "admin". A real server would use the database named in the
                        // full collection name.
                        reply = BuildReply(requestId, OpReply, ToReplyBody(Execute(ReadQuery(body), "admin")));
                    }
                    else if (opCode == OpMsg)
                    {
                        reply = BuildReply(requestId, OpMsg, ToMsgBody(Execute(ReadMsg(body), null)));
                    }
                    else
                    {
                        _logger.LogWarning("mongo: unsupported opcode {OpCode}", opCode);
                        return;
                    }
                    await stream.WriteAsync(reply);
                }
            }
            catch (Exception e) when (e is EndOfStreamException or IOException)
            {
                // The driver closed the connection.
            }
        }
    }

    private static BsonDocument ReadQuery(byte[] body)
    {
        // flags, full collection name (cstring), numberToSkip, numberToReturn, query document.
        var offset = 4;
        while (body[offset] != 0)
        {
            offset++;
        }
        offset += 1 + 8;
        return BsonSerializer.Deserialize<BsonDocument>(body.AsSpan(offset).ToArray());
    }

    private static BsonDocument ReadMsg(byte[] body)
    {
        var flags = BinaryPrimitives.ReadUInt32LittleEndian(body);
        // When the checksum flag is set, the last four bytes are only cut off. A real server would
        // also verify them.
        var end = (flags & 1) != 0 ? body.Length - 4 : body.Length;
        var offset = 4;
        BsonDocument? command = null;
        var sequences = new List<(string, BsonArray)>();
        while (offset < end)
        {
            var kind = body[offset++];
            var size = BinaryPrimitives.ReadInt32LittleEndian(body.AsSpan(offset));
            if (kind == 0)
            {
                command = BsonSerializer.Deserialize<BsonDocument>(body.AsSpan(offset, size).ToArray());
            }
            else
            {
                // A document sequence: size, identifier (cstring), then documents.
                var position = offset + 4;
                var nameEnd = Array.IndexOf(body, (byte)0, position);
                var identifier = System.Text.Encoding.UTF8.GetString(body, position, nameEnd - position);
                var documents = new BsonArray();
                for (position = nameEnd + 1; position < offset + size;)
                {
                    var documentSize = BinaryPrimitives.ReadInt32LittleEndian(body.AsSpan(position));
                    documents.Add(BsonSerializer.Deserialize<BsonDocument>(body.AsSpan(position, documentSize).ToArray()));
                    position += documentSize;
                }
                sequences.Add((identifier, documents));
            }
            offset += size;
        }
        command ??= new BsonDocument();
        foreach (var (identifier, documents) in sequences)
        {
            command[identifier] = documents;
        }
        return command;
    }

    private byte[] BuildReply(int responseTo, int opCode, byte[] body)
    {
        var reply = new byte[16 + body.Length];
        BinaryPrimitives.WriteInt32LittleEndian(reply, reply.Length);
        BinaryPrimitives.WriteInt32LittleEndian(reply.AsSpan(4), Interlocked.Increment(ref _requestId));
        BinaryPrimitives.WriteInt32LittleEndian(reply.AsSpan(8), responseTo);
        BinaryPrimitives.WriteInt32LittleEndian(reply.AsSpan(12), opCode);
        body.CopyTo(reply, 16);
        return reply;
    }

    private static byte[] ToReplyBody(BsonDocument document)
    {
        // responseFlags, cursorID, startingFrom, numberReturned, then the one document.
        var bson = document.ToBson();
        var body = new byte[20 + bson.Length];
        BinaryPrimitives.WriteInt32LittleEndian(body.AsSpan(16), 1);
        bson.CopyTo(body, 20);
        return body;
    }

    private static byte[] ToMsgBody(BsonDocument document)
    {
        // flagBits, then one section of kind 0 holding the body.
        var bson = document.ToBson();
        var body = new byte[5 + bson.Length];
        bson.CopyTo(body, 5);
        return body;
    }

    private BsonDocument Execute(BsonDocument command, string? database)
    {
        var name = command.ElementCount > 0 ? command.GetElement(0).Name : "";
        database ??= command.GetValue("$db", "admin").AsString;
        switch (name.ToLowerInvariant())
        {
            case "ismaster":
            case "hello":
                // This answer is fixed and ignores what the request holds. The stub always reports
                // itself as a writable standalone primary with the same limits and wire-version
                // range.
                return new BsonDocument
                {
                    { "helloOk", true },
                    { "ismaster", true },
                    { "isWritablePrimary", true },
                    { "maxBsonObjectSize", 16 * 1024 * 1024 },
                    { "maxMessageSizeBytes", 48000000 },
                    { "maxWriteBatchSize", 100000 },
                    { "localTime", DateTime.UtcNow },
                    { "logicalSessionTimeoutMinutes", 30 },
                    { "connectionId", 1 },
                    { "minWireVersion", 0 },
                    { "maxWireVersion", 21 },
                    { "readOnly", false },
                    { "ok", 1.0 }
                };
            case "find":
                return Find(database, command);
            case "aggregate":
                return Aggregate(database, command);
            case "ping":
            case "endsessions":
            case "killcursors":
                return new BsonDocument("ok", 1.0);
            default:
                _logger.LogWarning("mongo: unsupported command {Command}", name);
                return new BsonDocument { { "ok", 0.0 }, { "errmsg", $"no such command: '{name}'" }, { "code", 59 } };
        }
    }

    private BsonDocument Find(string database, BsonDocument command)
    {
        var collection = command["find"].AsString;
        var filter = command.GetValue("filter", new BsonDocument()).AsBsonDocument;
        var result = Documents(database, collection).Where(d => Matches(d, filter));
        var limit = Math.Abs(command.GetValue("limit", 0).ToInt32());
        if (limit > 0)
        {
            result = result.Take(limit);
        }
        var projection = command.GetValue("projection", new BsonDocument()).AsBsonDocument;
        // Only fields set to false or 0 are handled. Inclusion entries are ignored, so the whole
        // document comes back where a real server would keep only the included fields. A dotted
        // name removes only a top-level field with that exact name.
        var excluded = projection.Where(p => !p.Value.ToBoolean()).Select(p => p.Name).ToList();
        var batch = result.Select(d =>
        {
            var copy = d.DeepClone().AsBsonDocument;
            excluded.ForEach(field => copy.Remove(field));
            return copy;
        });
        _logger.LogInformation("mongo: find {Database}.{Collection} {Filter}", database, collection, filter);
        // Sort, skip and batchSize are never read. Every match comes back in firstBatch with
        // cursor id 0, so the driver never needs a getMore.
        return CursorReply(database, collection, batch);
    }

    private BsonDocument Aggregate(string database, BsonDocument command)
    {
        var collection = command["aggregate"].AsString;
        IEnumerable<BsonDocument> result = Documents(database, collection);
        foreach (var stage in command["pipeline"].AsBsonArray.Select(s => s.AsBsonDocument))
        {
            var stageName = stage.GetElement(0).Name;
            if (stageName == "$match")
            {
                var filter = stage[0].AsBsonDocument;
                result = result.Where(d => Matches(d, filter));
            }
            else if (stageName == "$limit")
            {
                result = result.Take(stage[0].ToInt32());
            }
            else
            {
                return new BsonDocument { { "ok", 0.0 }, { "errmsg", $"unsupported stage {stageName}" }, { "code", 40324 } };
            }
        }
        _logger.LogInformation("mongo: aggregate {Database}.{Collection} {Pipeline}", database, collection, command["pipeline"]);
        return CursorReply(database, collection, result);
    }

    private static BsonDocument CursorReply(string database, string collection, IEnumerable<BsonDocument> batch)
    {
        return new BsonDocument
        {
            { "cursor", new BsonDocument
                {
                    { "firstBatch", new BsonArray(batch) },
                    { "id", 0L },
                    { "ns", database + "." + collection }
                }
            },
            { "ok", 1.0 }
        };
    }

    private List<BsonDocument> Documents(string database, string collection)
    {
        if (_databases.TryGetValue(database, out var collections) && collections.TryGetValue(collection, out var documents))
        {
            return documents;
        }
        return new List<BsonDocument>();
    }

    private static bool Matches(BsonDocument document, BsonDocument filter)
    {
        // Every key other than $and is compared as a plain value. An operator document such as
        // {$in: [...]} must equal the stored value exactly, where a real server would evaluate it.
        // A null filter value also never matches a missing field, unlike on a real server.
        foreach (var element in filter)
        {
            if (element.Name == "$and")
            {
                if (!element.Value.AsBsonArray.All(f => Matches(document, f.AsBsonDocument)))
                {
                    return false;
                }
            }
            else if (!ValuesAt(document, element.Name.Split('.')).Any(v => v.Equals(element.Value)
                || (v.IsBsonArray && v.AsBsonArray.Any(e => e.Equals(element.Value)))))
            {
                return false;
            }
        }
        return true;
    }

    // The values at a dotted path; a path that meets an array goes on into each of its documents.
    private static IEnumerable<BsonValue> ValuesAt(BsonValue value, ArraySegment<string> path)
    {
        if (path.Count == 0)
        {
            return new[] { value };
        }
        if (value.IsBsonDocument)
        {
            return value.AsBsonDocument.TryGetValue(path[0], out var child) ? ValuesAt(child, path.Slice(1)) : Enumerable.Empty<BsonValue>();
        }
        if (value.IsBsonArray)
        {
            // Numeric path parts are not read as array positions, unlike on a real server, so a
            // path like "Plugins.0" matches nothing.
            return value.AsBsonArray.Where(e => e.IsBsonDocument).SelectMany(e => ValuesAt(e, path));
        }
        return Enumerable.Empty<BsonValue>();
    }
}
