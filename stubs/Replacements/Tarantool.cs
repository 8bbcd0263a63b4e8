// Replacement for ProGaudi.Tarantool.Client (not served): a Box that calls stored functions over a
// TCP connection, one JSON line {"function": name, "args": args} out and one line
// {"data": [...]} or {"error": "..."} back. Tuples travel as JSON arrays.
using System.Net.Sockets;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ProGaudi.Tarantool.Client.Model;
using ProGaudi.Tarantool.Client.Model.Responses;

namespace ProGaudi.Tarantool.Client
{
    /// <summary>
    /// This stub reads only "host:port": it splits the text on ':' and parses the second part as
    /// the port. A string with user and password, which ProGaudi's ClientOptions accepts, makes
    /// this stub throw.
    /// </summary>
    public class ClientOptions
    {
        public ClientOptions(string connectionString)
        {
            var parts = connectionString.Split(':');
            Host = parts[0];
            Port = int.Parse(parts[1]);
        }

        public string Host { get; }
        public int Port { get; }
    }

    /// <summary>
    /// ProGaudi's Box speaks Tarantool's binary MessagePack protocol, but this stub writes JSON
    /// text on a plain TCP stream and sends no login.
    /// </summary>
    public class Box : IDisposable
    {
        internal static readonly JsonSerializerSettings Json = new() { Converters = { new TupleConverter() } };
        private readonly ClientOptions _options;
        private TcpClient _client;
        private StreamReader _reader;
        private StreamWriter _writer;

        public Box(ClientOptions options)
        {
            _options = options;
        }

        public async Task Connect()
        {
            var client = _client = new TcpClient();
            await client.ConnectAsync(_options.Host, _options.Port);
            _reader = new StreamReader(client.GetStream());
            _writer = new StreamWriter(client.GetStream()) { AutoFlush = true };
        }

        public void Dispose() => _client?.Dispose();

        public async Task<DataResponse<TResult[]>> Call<TArgs, TResult>(string functionName, TArgs args)
        {
            await _writer.WriteLineAsync(JsonConvert.SerializeObject(new { function = functionName, args }, Json));
            var answer = JObject.Parse(await _reader.ReadLineAsync() ?? throw new IOException("Connection closed"));
            if (answer["error"] != null)
                throw new InvalidOperationException(answer.Value<string>("error"));
            return new DataResponse<TResult[]>(answer["data"].ToObject<TResult[]>(JsonSerializer.Create(Json)));
        }
    }

    internal class TupleConverter : JsonConverter
    {
        public override bool CanConvert(Type objectType) => typeof(TarantoolTuple).IsAssignableFrom(objectType);

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer) =>
            serializer.Serialize(writer, ((TarantoolTuple)value).Items);

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            var items = JArray.Load(reader);
            var types = objectType.GetGenericArguments();
            return Activator.CreateInstance(objectType, types.Select((t, i) => items[i].ToObject(t, serializer)).ToArray());
        }
    }
}

namespace ProGaudi.Tarantool.Client.Model.Responses
{
    public class DataResponse<T>
    {
        public DataResponse(T data)
        {
            Data = data;
        }

        public T Data { get; }
    }
}

namespace ProGaudi.Tarantool.Client.Model
{
    public abstract class TarantoolTuple
    {
        internal abstract object[] Items { get; }

        public static TarantoolTuple<T1> Create<T1>(T1 item1) => new(item1);
    }

    public class TarantoolTuple<T1>(T1 item1) : TarantoolTuple
    {
        public T1 Item1 { get; } = item1;
        internal override object[] Items => [Item1];
    }

    public class TarantoolTuple<T1, T2>(T1 item1, T2 item2) : TarantoolTuple
    {
        public T1 Item1 { get; } = item1;
        public T2 Item2 { get; } = item2;
        internal override object[] Items => [Item1, Item2];
    }

    public class TarantoolTuple<T1, T2, T3>(T1 item1, T2 item2, T3 item3) : TarantoolTuple
    {
        public T1 Item1 { get; } = item1;
        public T2 Item2 { get; } = item2;
        public T3 Item3 { get; } = item3;
        internal override object[] Items => [Item1, Item2, Item3];
    }

    public class TarantoolTuple<T1, T2, T3, T4, T5>(T1 item1, T2 item2, T3 item3, T4 item4, T5 item5) : TarantoolTuple
    {
        public T1 Item1 { get; } = item1;
        public T2 Item2 { get; } = item2;
        public T3 Item3 { get; } = item3;
        public T4 Item4 { get; } = item4;
        public T5 Item5 { get; } = item5;
        internal override object[] Items => [Item1, Item2, Item3, Item4, Item5];
    }

    public class TarantoolTuple<T1, T2, T3, T4, T5, T6>(T1 item1, T2 item2, T3 item3, T4 item4, T5 item5, T6 item6) : TarantoolTuple
    {
        public T1 Item1 { get; } = item1;
        public T2 Item2 { get; } = item2;
        public T3 Item3 { get; } = item3;
        public T4 Item4 { get; } = item4;
        public T5 Item5 { get; } = item5;
        public T6 Item6 { get; } = item6;
        internal override object[] Items => [Item1, Item2, Item3, Item4, Item5, Item6];
    }

    public class TarantoolTuple<T1, T2, T3, T4, T5, T6, T7>(T1 item1, T2 item2, T3 item3, T4 item4, T5 item5, T6 item6, T7 item7) : TarantoolTuple
    {
        public T1 Item1 { get; } = item1;
        public T2 Item2 { get; } = item2;
        public T3 Item3 { get; } = item3;
        public T4 Item4 { get; } = item4;
        public T5 Item5 { get; } = item5;
        public T6 Item6 { get; } = item6;
        public T7 Item7 { get; } = item7;
        internal override object[] Items => [Item1, Item2, Item3, Item4, Item5, Item6, Item7];
    }
}
