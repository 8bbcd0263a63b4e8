// Stand-in for a MongoDB server (none can be had here): speaks MongoDB's wire protocol on 127.0.0.1
// to the real MongoDB.Driver and keeps the collections in memory. It answers the commands the
// service uses (hello/isMaster, ping, listCollections, find, getMore, killCursors, insert); any
// other is CommandNotFound. With a data folder it loads DIR/<database>/<collection>.json (an array
// in extended JSON) at start and writes a collection's file back after each insert.
using System.Net.Sockets;
using System.Text;
using MongoDB.Bson;
using MongoDB.Bson.IO;
using MongoDB.Bson.Serialization;

namespace StandIns;

public class MongoStandIn
{
    private readonly Dictionary<string, Dictionary<string, List<BsonDocument>>> _dbs = new();
    private readonly Dictionary<long, (string ns, Queue<BsonValue> rest)> _cursors = new();
    private readonly string _dataDir;
    private long _lastCursor;

    public MongoStandIn(string dataDir = null)
    {
        _dataDir = dataDir;
        if (dataDir == null)
            return;
        foreach (var file in Directory.GetDirectories(dataDir).SelectMany(d => Directory.GetFiles(d, "*.json")))
            Collection(Path.GetFileName(Path.GetDirectoryName(file)), Path.GetFileNameWithoutExtension(file))
                .AddRange(BsonSerializer.Deserialize<BsonArray>(File.ReadAllText(file)).Select(d => d.AsBsonDocument));
    }

    /// <summary>Listens on the port (0: a free one) and returns the port.</summary>
    public int Start(int port) => Loopback.Listen(port, Serve);

    private async Task Serve(TcpClient client)
    {
        using var _ = client;
        var stream = client.GetStream();
        var header = new byte[16];
        try
        {
            while (true)
            {
                await stream.ReadExactlyAsync(header);
                var body = new byte[BitConverter.ToInt32(header, 0) - 16];
                await stream.ReadExactlyAsync(body);
                var requestId = BitConverter.ToInt32(header, 4);
                var opCode = BitConverter.ToInt32(header, 12);
                byte[] reply;
                if (opCode == 2004)
                {
                    // OP_QUERY: flags, collection name, skip, count, then the command; OP_REPLY back.
                    var p = Array.IndexOf(body, (byte)0, 4) + 9;
                    var answer = Run(ReadDocument(body, p)).ToBson();
                    reply = [.. new byte[4], .. BitConverter.GetBytes(0L), .. BitConverter.GetBytes(0), .. BitConverter.GetBytes(1), .. answer];
                    opCode = 1;
                }
                else
                {
                    // OP_MSG: flags, then sections: kind 0 is the command, kind 1 a named document list.
                    BsonDocument command = null;
                    var lists = new List<BsonElement>();
                    for (var p = 4; p < body.Length;)
                    {
                        var kind = body[p++];
                        var size = BitConverter.ToInt32(body, p);
                        if (kind == 0)
                            command = ReadDocument(body, p);
                        else
                        {
                            var q = Array.IndexOf(body, (byte)0, p + 4);
                            var name = Encoding.UTF8.GetString(body, p + 4, q - p - 4);
                            var docs = new BsonArray();
                            for (q++; q < p + size; q += BitConverter.ToInt32(body, q))
                                docs.Add(ReadDocument(body, q));
                            lists.Add(new BsonElement(name, docs));
                        }
                        p += size;
                    }
                    command.AddRange(lists);
                    reply = [.. new byte[5], .. Run(command).ToBson()];
                }
                await stream.WriteAsync((byte[])[.. BitConverter.GetBytes(reply.Length + 16), .. BitConverter.GetBytes(0),
                    .. BitConverter.GetBytes(requestId), .. BitConverter.GetBytes(opCode), .. reply]);
            }
        }
        catch (EndOfStreamException)
        {
        }
        catch (IOException)
        {
        }
    }

    private static BsonDocument ReadDocument(byte[] body, int offset) =>
        BsonSerializer.Deserialize<BsonDocument>(body.AsSpan(offset, BitConverter.ToInt32(body, offset)).ToArray());

    private List<BsonDocument> Collection(string db, string name)
    {
        if (!_dbs.TryGetValue(db, out var collections))
            _dbs[db] = collections = new();
        if (!collections.TryGetValue(name, out var docs))
            collections[name] = docs = new();
        return docs;
    }

    private BsonDocument Run(BsonDocument command)
    {
        var name = command.GetElement(0).Name;
        var db = command.GetValue("$db", "admin").AsString;
        lock (_dbs)
        {
            switch (name.ToLowerInvariant())
            {
                case "hello":
                case "ismaster":
                    return new BsonDocument
                    {
                        { "ismaster", true }, { "isWritablePrimary", true }, { "helloOk", true },
                        { "minWireVersion", 0 }, { "maxWireVersion", 17 }, { "maxBsonObjectSize", 16 * 1024 * 1024 },
                        { "maxMessageSizeBytes", 48000000 }, { "maxWriteBatchSize", 100000 },
                        { "localTime", DateTime.UtcNow }, { "ok", 1 },
                    };
                case "ping":
                    return new BsonDocument("ok", 1);
                case "listcollections":
                    var names = _dbs.GetValueOrDefault(db)?.Keys.ToList() ?? [];
                    return Batch(db + ".$cmd.listCollections", new(names.Select(n => new BsonDocument { { "name", n }, { "type", "collection" } })),
                        0, false, "firstBatch");
                case "find":
                    var collection = command["find"].AsString;
                    var filter = command.GetValue("filter", new BsonDocument()).AsBsonDocument;
                    var found = (_dbs.GetValueOrDefault(db)?.GetValueOrDefault(collection) ?? [])
                        .Where(d => filter.All(e => d.TryGetValue(e.Name, out var v) && v.Equals(e.Value)));
                    var limit = Math.Abs(command.GetValue("limit", 0).ToInt32());
                    return Batch($"{db}.{collection}", new((limit > 0 ? found.Take(limit) : found).Cast<BsonValue>()),
                        command.GetValue("batchSize", 0).ToInt32(), command.GetValue("singleBatch", false).ToBoolean(), "firstBatch");
                case "getmore":
                    var id = command["getMore"].ToInt64();
                    if (!_cursors.Remove(id, out var cursor))
                        return Error(43, "CursorNotFound", $"cursor id {id} not found");
                    return Batch(cursor.ns, cursor.rest, command.GetValue("batchSize", 0).ToInt32(), false, "nextBatch");
                case "killcursors":
                    var killed = command["cursors"].AsBsonArray.Where(c => _cursors.Remove(c.ToInt64())).ToList();
                    return new BsonDocument { { "cursorsKilled", new BsonArray(killed) }, { "cursorsNotFound", new BsonArray() },
                        { "cursorsAlive", new BsonArray() }, { "cursorsUnknown", new BsonArray() }, { "ok", 1 } };
                case "insert":
                    return Insert(db, command["insert"].AsString, command["documents"].AsBsonArray, command.GetValue("ordered", true).ToBoolean());
                default:
                    return Error(59, "CommandNotFound", $"no such command: '{name}'");
            }
        }
    }

    private static BsonDocument Error(int code, string codeName, string message) =>
        new() { { "ok", 0 }, { "errmsg", message }, { "code", code }, { "codeName", codeName } };

    /// <summary>One batch of a cursor; what is left stays under a new cursor id, unless one batch is asked for.</summary>
    private BsonDocument Batch(string ns, Queue<BsonValue> docs, int batchSize, bool singleBatch, string field)
    {
        var batch = new BsonArray();
        while (docs.Count > 0 && (batchSize <= 0 || batch.Count < batchSize))
            batch.Add(docs.Dequeue());
        long id = 0;
        if (docs.Count > 0 && !singleBatch)
            _cursors[id = ++_lastCursor] = (ns, docs);
        return new BsonDocument { { "cursor", new BsonDocument { { field, batch }, { "id", new BsonInt64(id) }, { "ns", ns } } }, { "ok", 1 } };
    }

    private BsonDocument Insert(string db, string name, BsonArray documents, bool ordered)
    {
        var docs = Collection(db, name);
        var errors = new BsonArray();
        var n = 0;
        for (var i = 0; i < documents.Count; i++)
        {
            var doc = documents[i].AsBsonDocument;
            if (!doc.Contains("_id"))
                doc.InsertAt(0, new BsonElement("_id", ObjectId.GenerateNewId()));
            if (docs.Any(d => d["_id"].Equals(doc["_id"])))
            {
                errors.Add(new BsonDocument { { "index", i }, { "code", 11000 },
                    { "errmsg", $"E11000 duplicate key error collection: {db}.{name} index: _id_ dup key: {{ _id: {doc["_id"]} }}" } });
                if (ordered)
                    break;
                continue;
            }
            docs.Add(doc);
            n++;
        }
        if (_dataDir != null)
        {
            Directory.CreateDirectory(Path.Combine(_dataDir, db));
            File.WriteAllText(Path.Combine(_dataDir, db, name + ".json"),
                new BsonArray(docs).ToJson(new JsonWriterSettings { OutputMode = JsonOutputMode.RelaxedExtendedJson, Indent = true }));
        }
        var result = new BsonDocument { { "n", n }, { "ok", 1 } };
        if (errors.Count > 0)
            result["writeErrors"] = errors;
        return result;
    }
}
