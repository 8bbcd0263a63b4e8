// Starts one stand-in and keeps it running:
//   mongo PORT [--data DIR] | tarantool PORT | umkb PORT CODES.json (an object of code: [ids])
using Newtonsoft.Json;

namespace StandIns;

public static class Program
{
    public static async Task Main(string[] args)
    {
        var port = int.Parse(args[1]);
        switch (args[0])
        {
            case "mongo":
                new MongoStandIn(args.Length > 3 ? args[3] : null).Start(port);
                break;
            case "tarantool":
                new TarantoolStandIn().Start(port);
                break;
            case "umkb":
                await UmkbStandIn.Start(port, JsonConvert.DeserializeObject<Dictionary<string, ulong[]>>(File.ReadAllText(args[2])));
                break;
        }
        Console.WriteLine($"{args[0]} stand-in listens on 127.0.0.1:{port}");
        await Task.Delay(Timeout.Infinite);
    }
}
