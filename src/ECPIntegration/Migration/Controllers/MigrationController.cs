/*
 * Exposes GET actions that start and watch a background conversion through the injected Migrator,
 * convert one patient, and copy all records from a MongoDB collection into Tarantool in batches.
 * The conversion task and the reload counters are static, so all requests share them even though
 * each request gets a new controller.
 */
using System;
using System.Collections.Generic;
using Microsoft.AspNetCore.Mvc;
using System.Threading.Tasks;
using System.Linq;
using RENRILIO.CoreLib.Data;
using RENRILIO.CoreLib.Services.Repositories;
using RENRILIO.ECPIntegration.Migration.Lib;
using MongoDB.Bson;
using MongoDB.Driver;
using Newtonsoft.Json.Linq;

namespace RENRILIO.ECPIntegration.Migration.Controllers
{
    public class Diff
    {
        public List<string> ExistInTarantoolNonExistInMongo { get; set; }
        public List<string> ExistInMongoNonExistInTarantool { get; set; }
    }
    [Route("[controller]/[action]")]
    [ApiController]
    public class MigrationController : ControllerBase
    {
        private readonly Migrator _migrator;
        /// <summary>
        /// Static, so reload counters persist across requests; nothing here resets them, so
        /// repeated reloads add to the same totals.
        /// </summary>
        private static readonly MigrationState reloadState = new MigrationState();
        static Task worker;
        static readonly object workerLock = new object();
        public MigrationController(Migrator migrator)
        {
            _migrator = migrator;
        }

        [HttpGet]
        public async Task<string> Run([FromQuery] string st)
        {
            try
            {
                // The lock makes the check and the start one step, so two simultaneous requests
                // cannot both start a conversion.
                lock (workerLock)
                {
                    if (worker == null || worker.IsCompleted)
                    {
                        // An st longer than three characters is used as the MongoDB connection
                        // string, otherwise a built-in one; e.g. "abc" falls back. Waiting inside
                        // the task keeps it alive until Convert ends, so IsCompleted tracks the
                        // conversion.
                        worker = Task.Factory.StartNew(() => { _migrator.Convert(st.Length>3 ? st : "mongodb://mongodb.dbhost.example:27027/?readPreference=primary&directConnection=true&ssl=false").Wait(); });
                        return "конвертация запущена!";
                    }
                    else
                    {
                        // While a conversion runs, a repeat call reports the task status, such as
                        // Running, instead of starting another.
                        return worker.Status.ToString();
                    }
                }
            }
            catch(Exception ee)
            {
                return ee.Message;
            }
        }
        [HttpGet]
        public async Task<MigrationState> state()
        {
            // The Migrator's own progress, separate from the static reloadState.
            return _migrator.state;
        }
        [HttpGet]
        public async Task<string> RunPatient([FromQuery] string c, [FromQuery] ulong id)
        {
            await _migrator.ConvertPatient(c, id);
            return "ok";
        }
        [HttpGet]
        public async Task ReloadDataFromMongo([FromQuery]string mongoConnectionString, [FromQuery]string tntConnectionString)
        {
            var client = new MongoClient(mongoConnectionString);
            using var tnt = new TarantoolWriter( tntConnectionString);
            var database = client.GetDatabase("RENRILIO");
            var collection = database.GetCollection<RENRILIORecord>("Records");
            var options = new FindOptions { BatchSize = 100 };
            var filter = Builders<RENRILIORecord>.Filter.Empty;
            // The empty filter matches every record, read up to 100 per batch.
            var cursor = await collection.Find(filter, options).ToCursorAsync();
            while (cursor.MoveNext())
            {
                try
                {
                    var batch = cursor.Current.ToList();
                    await tnt.AddRecords(batch);
                    reloadState.TotalRecordsSaved += batch.Count;
                }
                catch (Exception ee)
                {
                    // A failed batch counts as one error whatever its size, its records are not
                    // added to the saved total, and the loop goes on.
                    Console.WriteLine(ee.Message);
                    reloadState.TotalErrors++;
                }
            }
        }
        [HttpGet]
        public async Task<int> ReloadState()
        {
         
           return  reloadState.TotalRecordsSaved;
        }
    }
}
