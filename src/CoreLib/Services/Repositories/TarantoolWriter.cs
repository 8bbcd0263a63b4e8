/*
 * Sends RENRILIO records to a Tarantool stored function and reports any errors it returns. The
 * constructor opens one Box connection, held for the writer's lifetime. AddRecords filters the
 * records, converts each to a nested tuple, and passes them all as a single call argument. It then
 * reads back a list of error rows. Any failure, including those error rows, goes to
 * MongoDBException.ProcessException instead of escaping the method directly.
 */
using RENRILIO.CoreLib.Data;
using RENRILIO.CoreLib.Exceptions;
using Enums = RENRILIO.CoreLib.Data.Enums;
using Newtonsoft.Json;
using ProGaudi.Tarantool.Client;
using ProGaudi.Tarantool.Client.Model;
using ProGaudi.Tarantool.Client.Model.Responses;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace RENRILIO.CoreLib.Services.Repositories
{
    /// <summary>
    /// Writes RENRILIO records to Tarantool through the renrilio_save_records stored function. Connects in
    /// the constructor and blocks until the connection is open; Dispose closes it.
    /// </summary>
    public class TarantoolWriter : IDisposable
    {
        private readonly Box _box;

        public TarantoolWriter(string connectionString)
        {
            _box = new Box(new ClientOptions(connectionString));
            // Wait() blocks the calling thread, so a failed connect throws from the constructor,
            // wrapped in an AggregateException.
            _box.Connect().Wait();
        }

        public void Dispose() => _box.Dispose();

        public async Task AddRecords(IEnumerable<RENRILIORecord> records)
        {
            try
            {
                // This relies on enum ordering: only types whose value is at most Allergy are
                // sent, and the rest are dropped silently. An empty input still makes the call
                // with an empty array.
                var data = records.Where(r => r.Type <= Enums.RENRILIODataType.Allergy).Select(item => item.GetTarantoolTuple()).ToArray();
                var args = TarantoolTuple.Create(data);
                // The first type argument gives the shape of args and must match what
                // GetTarantoolTuple produces. The second reads each response row as a single
                // string.
                var result = await _box.Call<TarantoolTuple<TarantoolTuple<
                                                                TarantoolTuple<byte[], byte[], byte[], byte[], byte[], byte[]>,
                                                                TarantoolTuple<ulong, ulong?, ulong?, ulong?, double, double, double>,
                                                                TarantoolTuple<long, long>,
                                                                TarantoolTuple<long, byte[], long>,
                                                                TarantoolTuple<ulong?, double?, double?, double?, double?, byte[]>>[]>,
                                                            TarantoolTuple<string>[]>(Enums.AddDataFuncNames.renrilio_save_records.ToString(), args);
                // Проверяем на ошибки выполнения хранимки
                if (result.Data[0].Length != 0)
                {
                    // For example, errors "a" and "b" produce the message "a; b; ".
                    var builder = new StringBuilder();
                    foreach (var item in result.Data[0])
                    {
                        builder.Append(item.Item1 + "; ");
                    }
                    throw new Exception(builder.ToString());
                }
            }
            catch (Exception ex)
            {
                // The second argument is true. The method itself does not rethrow, so what the
                // caller sees depends on ProcessException.
                MongoDBException.ProcessException(ex, true);
            }
        }
    }
}
