using System.Net.Http.Json;
using System.Reflection;
using ECPLib.Common.General.Models;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;
using MongoDB.Bson;
using MongoDB.Driver;
using RENRILIO.CoreLib.Data;
using RENRILIO.CoreLib.Data.Enums;
using RENRILIO.CoreLib.Services.Repositories;
using RENRILIO.ECPIntegration.Constants;
using RENRILIO.ECPIntegration.Migration;
using RENRILIO.ECPIntegration.Migration.Controllers;
using RENRILIO.ECPIntegration.Migration.Lib;
using StandIns;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// The jobs through the service's own start, against the stand-ins on free ports.
/// </summary>
public class MigrationJobTests : IDisposable
{
    /// <summary>
    /// Epoch milliseconds for the first of four months. The tests compare them with times through
    /// DateTime.UnixEpoch.AddMilliseconds.
    /// </summary>
    private const long Jan = 1704067200000, Feb = 1706745600000, Mar = 1709251200000, Apr = 1711929600000;
    private readonly string _mongo;
    private readonly WebApplicationFactory<Program> _service;
    private readonly HttpClient _client;

    public MigrationJobTests()
    {
        // xUnit builds a new instance per test, so each test gets its own MongoStandIn on a port
        // the system picks (0).
        _mongo = $"mongodb://127.0.0.1:{new MongoStandIn().Start(0)}";
        Environment.SetEnvironmentVariable("MONGO_DB_CNNSTR", _mongo);
        Environment.SetEnvironmentVariable("UMKB_API_URL",
            UmkbStandIn.Start(0, new() { ["W-KNOWN"] = [9001] }).Result);
        _service = new WebApplicationFactory<Program>();
        _client = _service.CreateClient();
    }

    public void Dispose() => _service.Dispose();

    /// <summary>
    /// A new MongoClient per call; the tests use it only for seeding and reading back.
    /// </summary>
    private IMongoCollection<T> Collection<T>(string db, string name) => new MongoClient(_mongo).GetDatabase(db).GetCollection<T>(name);

    private List<RENRILIORecord> Records() => Collection<RENRILIORecord>("RENRILIO", "Records").Find(_ => true).ToList();

    private List<ProtDiaLink> Links() => Collection<ProtDiaLink>("RENRILIO", "MigrationLogs").Find(_ => true).ToList();

    /// <summary>
    /// Raw string with doubled braces, so single braces stay literal JSON and {{ }} marks the
    /// interpolated values. NumberLong keeps dates as 64-bit. dep_id "9" is the department later
    /// checked on every non-User record.
    /// </summary>
    private static string Protocol(string id, int patient, long date, string diseases, string warnings = "") =>
        $$"""
        { _id: "{{id}}", patientid: "{{patient}}", doctor_id: "7", clinic_id: "8", dep_id: "9", date: NumberLong({{date}}), repeal: false,
          patient: { _id: "{{patient}}", disease: [{{diseases}}] },
          drugs: [{ _id: "300", key: "Aspirin", date: NumberLong(0), end_date: NumberLong(0), repeal: false }],
          liquids: [], warnings: [{{warnings}}] }
        """;

    /// <summary>
    /// Builds protocols for patient 7 with no drugs, where only the date and the disease set vary.
    /// </summary>
    private static CheckLog2 Log(string id, long date, params string[] diseases) =>
        new()
        {
            id = id, patientid = "7", date = date, drugs = [], liquids = [],
            patient = new() { id = "7", disease = diseases.Select(d => new Concept { id = d }).ToList() },
        };

    [Fact]
    public async Task Run_MigratesPatientsDiseaseHistoryProtocolsAndWarnings()
    {
        // Patients 1 and 2 are expected to give one User-status AdditionalInformation record each.
        Collection<BsonDocument>("ECP", "Patients").InsertMany([
            BsonDocument.Parse("""{ _id: "1", sex: "m", weight: 80.0 }"""), BsonDocument.Parse("""{ _id: "2", sex: "f" }""")]);
        // Protocols sit in collections named by year and month. Of the two warnings, only W-KNOWN
        // has a UMKB concept.
        Collection<BsonDocument>("ECP_Protocols", "2024_01").InsertOne(
            BsonDocument.Parse(Protocol("65920000a1b2c3d4e5f60001", 1, Jan, """{ _id: "500" }""",
                """{ code: "W-KNOWN", level: 2, title: "t", message: "m" }, { code: "W-UNKNOWN", level: 1 }""")));
        // A second collection of the same month, its name with a suffix.
        Collection<BsonDocument>("ECP_Protocols", "2024_01_b").InsertOne(
            BsonDocument.Parse(Protocol("65920000a1b2c3d4e5f60003", 2, Jan, """{ _id: "600" }""")));
        Collection<BsonDocument>("ECP_Protocols", "2024_02").InsertOne(
            BsonDocument.Parse(Protocol("65bb0000a1b2c3d4e5f60002", 1, Feb, """{ _id: "500" }, { _id: "501" }""")));

        // Run answers at once with a fixed text and goes on in the background, so the test polls
        // the state afterwards.
        Assert.Equal("конвертация запущена!", await _client.GetStringAsync($"/Migration/Run?st={_mongo}"));
        MigrationState state = null;
        // Polls up to 100 times, 100 ms apart (about 10 s), until Stage starts with "Finished". A
        // null state keeps the loop going.
        for (var i = 0; i < 100 && state?.Stage.StartsWith("Finished") != true; i++, await Task.Delay(100))
            state = await _client.GetFromJsonAsync<MigrationState>("/Migration/state");
        Assert.Equal("Finished. Failed warnings codes: [\"W-UNKNOWN\"]", state.Stage);

        var records = Records();
        Assert.Equal(2, records.Count(r => r.EndId == ConverterConstants.AdditionalInformation && r.Status == RENRILIODataStatus.User));
        // Patient 1's disease set changes in February: two blocks, the first closed there.
        var blocks = records.Where(r => r.EndId == ConverterConstants.MainDiagnosisId && r.Status == RENRILIODataStatus.System)
            .OrderBy(r => r.PatientId).ThenBy(r => r.CreationTime).ToList();
        // Patient 1 has {500} in January and {500, 501} in February, which gives two blocks.
        // Patient 2 has one block, so there are three in all.
        Assert.Equal(3, blocks.Count);
        Assert.Equal(DateTime.UnixEpoch.AddMilliseconds(Feb), blocks[0].CancellationTime);
        // MigrationLogs maps each protocol id to the Guid of the diagnosis block it falls in. The
        // set of linked Guids must equal the block ids.
        var links = Links().ToDictionary(l => l.id, l => l.Diagnosis);
        Assert.Equal(blocks.Select(b => b.Id.Guid).Order(), links.Values.Order());
        // Every protocol tree hangs from the diagnosis of its link.
        var protocols = records.Where(r => r.EndId == ConverterConstants.Pharm).ToList();
        Assert.Equal(3, protocols.Count);
        Assert.All(protocols, p => Assert.Equal(links[ProtocolId(p)], p.StartId.Guid));
        // Every non-warning record under the first protocol carries that protocol's StartId as its
        // RootId.
        Assert.All(records.Where(r => r.Type != RENRILIODataType.Warning && r.HeaderId.Guid == protocols[0].Id.Guid),
            r => Assert.Equal(protocols[0].StartId.Guid, r.RootId.Guid));
        var warning = Assert.Single(records, r => r.Type == RENRILIODataType.Warning);
        // The warning takes its EndId from the UMKB answer and ValueA from its level 2. Level is
        // expected to be 0xFD.
        Assert.Equal((9001UL, 0xFD, 2.0), (warning.EndId, warning.Level, warning.ValueA));
        // The protocols' department reaches every record they give, disease concepts included.
        Assert.All(records.Where(r => r.Status != RENRILIODataStatus.User), r => Assert.Equal(9UL, r.DepartmentId));
        // The warning's StartId is the protocol it hangs under, that is, the Pharm record whose Id
        // is its HeaderId.
        Assert.Equal(records.Single(r => r.EndId == ConverterConstants.Pharm && r.Id.Guid == warning.HeaderId.Guid).Id.Guid, warning.StartId.Guid);
    }

    /// <summary>
    /// The protocol record keeps its source document, and the source _id is the key used in
    /// MigrationLogs.
    /// </summary>
    private static string ProtocolId(RENRILIORecord protocol) => protocol.BsonValue["_id"].AsString;

    [Fact]
    public async Task RunPatient_WritesThePatientsRecords()
    {
        // The disease id is stored encrypted, so the record with EndId 500 appears only if
        // RunPatient decrypts it.
        Collection<BsonDocument>("ECP", "Patients").InsertOne(new BsonDocument
        {
            { "_id", "3" }, { "sex", "m" }, { "disease", new BsonArray { new BsonDocument("_id", ConverterMigrationTests.Encrypt(500)) } },
        });

        Assert.Equal("ok", await _client.GetStringAsync($"/Migration/RunPatient?c={_mongo}&id=3"));

        var records = Records();
        // Records written by RunPatient all belong to patient 3 and carry User status.
        Assert.All(records, r => Assert.Equal((3UL, RENRILIODataStatus.User), (r.PatientId, r.Status)));
        Assert.Contains(records, r => r.EndId == 500);
        Assert.Contains(records, r => r.EndId == ConverterConstants.MaleSex);
    }

    [Fact]
    public async Task WriteDisiseasesHistory_BlocksAndLinks()
    {
        // Takes the Migrator from the service's own container, so it uses the Mongo address set in
        // the constructor.
        var migrator = _service.Services.GetRequiredService<Migrator>();
        var bound = new DateTime(2030, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        // Disease sets over the months are {500}, {}, {500}, {500, 501}. The empty February set
        // ends the first block and gets no link.
        var logs = new List<CheckLog2>
        {
            Log("65920000a1b2c3d4e5f60001", Jan, "500"), Log("65920000a1b2c3d4e5f60002", Feb),
            Log("65920000a1b2c3d4e5f60003", Mar, "500"), Log("65920000a1b2c3d4e5f60004", Apr, "500", "501"),
        };
        var ids = logs.Select(l => l.id).ToList();
        // The bound is the cancellation time given to the last, still open block.
        await migrator.WriteDisiseasesHistory(new() { [7] = logs }, bound);

        var blocks = Records().Where(r => r.EndId == ConverterConstants.MainDiagnosisId).OrderBy(r => r.CreationTime).ToList();
        // A protocol without diseases ends the block; a changed set closes it; the last stays open to the bound.
        Assert.Equal(new[] { Feb, Apr }.Select(t => DateTime.UnixEpoch.AddMilliseconds(t)).Append(bound), blocks.Select(b => b.CancellationTime));
        var links = Links().ToDictionary(l => l.id, l => l.Diagnosis);
        Assert.Equal(3, links.Count);
        Assert.False(links.ContainsKey(ids[1]));
        // Blocks in creation order must be the ones linked from the January, March and April logs.
        Assert.Equal(blocks.Select(b => b.Id.Guid), new[] { 0, 2, 3 }.Select(i => links[ids[i]]));
    }

    [Fact]
    public async Task ReloadDataFromMongo_SavesNonWarningRecordsInBatches_AndCountsRefusedBatches()
    {
        var tarantool = new TarantoolStandIn();
        var tnt = $"127.0.0.1:{tarantool.Start(0)}";
        // i % 12 == 0 marks 10 of the 120 records (0, 12, ..., 108) as warnings, so 110 should
        // reach Tarantool. BsonValue differs per record.
        var records = Enumerable.Range(0, 120).Select(i => new RENRILIORecord
        {
            Type = i % 12 == 0 ? RENRILIODataType.Warning : RENRILIODataType.Fact, BsonValue = new BsonDocument("i", i),
        }).ToList();
        // Seeds the 120 records into Mongo through the repository the reload reads from.
        await new RENRILIORecordsRepository(_mongo).AddRecordsTree(records);
        var reload = $"/Migration/ReloadDataFromMongo?mongoConnectionString={_mongo}&tntConnectionString={tnt}";
        // reloadState is a private static field, so it holds counts from earlier tests. The test
        // reads it by reflection and compares against the values before the run.
        var st = (MigrationState)typeof(MigrationController).GetField("reloadState", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
        var (read, errors) = (st.TotalRecordsSaved, st.TotalErrors);

        (await _client.GetAsync(reload)).EnsureSuccessStatusCode();
        // The assertions follow the response directly, so they rely on the reload having finished
        // by then.
        Assert.Equal(110, tarantool.Records.Count);
        // The count reported by ReloadState rises by 120, warnings included, while Tarantool holds
        // 110.
        Assert.Equal(read + 120, int.Parse(await _client.GetStringAsync("/Migration/ReloadState")));
        Assert.Equal(errors, st.TotalErrors);

        // The same records again: the function refuses them, and each of the two batches is an error.
        (await _client.GetAsync(reload)).EnsureSuccessStatusCode();
        Assert.Equal(110, tarantool.Records.Count);
        // TarantoolStandIn refuses ids it already holds, and each refused batch adds one error.
        // Two batches give +2.
        Assert.Equal(errors + 2, st.TotalErrors);
    }
}
