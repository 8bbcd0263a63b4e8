// Stand-in for a Tarantool server (none can be had here): answers the ProGaudi.Tarantool.Client
// replacement's JSON lines on 127.0.0.1 and holds the one stored function the service calls,
// renrilio_save_records, over records kept in memory.
using System.Net.Sockets;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace StandIns;

public class TarantoolStandIn
{
    /// <summary>The saved record tuples, keyed by the hex of their 16-byte Id.</summary>
    public readonly Dictionary<string, JArray> Records = new();

    /// <summary>Listens on the port (0: a free one) and returns the port.</summary>
    public int Start(int port) => Loopback.Listen(port, Serve);

    private async Task Serve(TcpClient client)
    {
        using var _ = client;
        using var reader = new StreamReader(client.GetStream());
        using var writer = new StreamWriter(client.GetStream()) { AutoFlush = true };
        while (await reader.ReadLineAsync() is { } line)
        {
            var request = JObject.Parse(line);
            JObject answer;
            lock (Records)
                answer = (string)request["function"] == "renrilio_save_records"
                    ? new JObject { ["data"] = new JArray { SaveRecords((JArray)request["args"][0]) } }
                    : new JObject { ["error"] = $"Procedure '{request["function"]}' is not defined" };
            await writer.WriteLineAsync(answer.ToString(Formatting.None));
        }
    }

    /// <summary>
    /// Saves each record under its Id; one without a 16-byte Id, or with an Id already held, is
    /// refused with an error tuple naming it. Returns the error tuples.
    /// </summary>
    private JArray SaveRecords(JArray records)
    {
        var errors = new JArray();
        foreach (JArray record in records)
        {
            var id = record[0][0].Type == JTokenType.String ? Convert.FromBase64String((string)record[0][0]) : [];
            var key = Convert.ToHexString(id);
            if (id.Length != 16)
                errors.Add(new JArray($"record without a 16-byte id: {record[0][0]}"));
            else if (!Records.TryAdd(key, record))
                errors.Add(new JArray($"duplicate record id {key}"));
        }
        Console.WriteLine($"renrilio_save_records: saved {records.Count - errors.Count}, refused {errors.Count}, held {Records.Count}");
        return errors;
    }
}
