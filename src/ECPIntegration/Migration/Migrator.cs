/*
 * Migrates medical protocol data from a MongoDB source into RENRILIO records, which it writes
 * through the injected writer. Convert runs the stages in a fixed order. ConvertPatients writes
 * each patient's current data. GetData groups checklogs by patient id and sorts them.
 * WriteDisiseasesHistory turns each change in a patient's disease list into time-bounded diagnosis
 * records and logs protocol-to-diagnosis links in MigrationLogs. LoadCollections converts every
 * protocol again, attaching the logged diagnosis and any warning records. The shared
 * MigrationState field exposes stage names and counters while the run proceeds, and both protocol
 * passes read collections in the year-month order from SortCollectionNames.
 */
using ECPLib.Common.Checkup.Models;
using ECPLib.Checkup.Models;
using ECPLib.Common.General.Models;
using ECPLib.Common.Patient.Models;
using RENRILIO.CoreLib.Data;
using RENRILIO.CoreLib.Data.Enums;
using RENRILIO.CoreLib.Services.Interfaces;
using RENRILIO.CoreLib.Services.Repositories;
using RENRILIO.ECPIntegration.Constants;
using RENRILIO.ECPIntegration.Migration.Lib;
using RENRILIO.ECPIntegration.Storage;
using MongoDB.Bson;
using MongoDB.Bson.Serialization;
using MongoDB.Driver;
using Newtonsoft.Json;
using SM.Measurer.Services;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using UMKBCoreAPI.Api;
using UMKBCoreAPI.Api.Keys;
using UMKBCryptography;

namespace RENRILIO.ECPIntegration.Migration
{
    public class Migrator
    {
        /// <summary>
        /// Key for every Encryptor built here; ConvertPatients and ConvertPatient use it to decrypt
        /// patient data through Cipher.DecryptPatient.
        /// </summary>
        internal const string Password = "<encryption-password>";

        private readonly IEMCWriter _writer;
        /// <summary>
        /// Resolves warning codes to record ids for LoadCollections; Convert reports the keys of
        /// its failedCodes at the end of a run.
        /// </summary>
        private readonly WarningsRepo _wr;
        private readonly IEMCReader _reader;
        private readonly IECPRepository _eCPRepository;
        private readonly RENRILIORecordsRepository _repository;

        /// <summary>
        /// The reference is readonly but the object is not: every stage updates its Stage text,
        /// counters and ProcessedCollections queue, so callers can poll progress during a run.
        /// </summary>
        public readonly MigrationState state = new MigrationState();

        /// <summary>
        /// Runs once per AppDomain before the first use of Migrator; the IsClassMapRegistered
        /// checks matter because the BSON serializer rejects a second registration of the same
        /// class map.
        /// </summary>
        static Migrator()
        {
            if (!BsonClassMap.IsClassMapRegistered(typeof(Alert)))
            {
                BsonClassMap.RegisterClassMap<Alert>(cm =>
                {
                    cm.AutoMap();
                    // Alert members are read from lowercase element names in the source documents,
                    // and extra elements are ignored so unknown fields do not fail
                    // deserialization.
                    cm.MapMember(p => p.Code).SetElementName("code");
                    cm.MapMember(p => p.Level).SetElementName("level");
                    cm.MapMember(p => p.Sticky).SetElementName("sticky");
                    cm.MapMember(p => p.Message).SetElementName("message");
                    cm.MapMember(p => p.Title).SetElementName("title");
                    cm.SetIgnoreExtraElements(true);
                });
            }

            // CheckLog keeps its automatic member mapping and only tolerates extra elements.
            if (!BsonClassMap.IsClassMapRegistered(typeof(CheckLog)))
            {
                BsonClassMap.RegisterClassMap<CheckLog>(cm =>
                {
                    cm.AutoMap();
                    cm.SetIgnoreExtraElements(true);
                });
            }
        }

        /// <summary>
        /// The writer and reader are injected, while the warnings repo and ECP repository are built
        /// here against the terminology API, whose URL comes from UMKB_API_URL or a built-in
        /// default.
        /// </summary>
        public Migrator(IEMCWriter writer, IEMCReader reader, RENRILIORecordsRepository repository)
        {
            _writer = writer;
            _reader = reader;
            _wr = new WarningsRepo(new UmkbApiWeb(new MainKeys() { Umkb = new KeysUmkb()
            {
                GetBelWhere = "<umkb-api-key>"
            }}, Environment.GetEnvironmentVariable("UMKB_API_URL") ?? "https://terminology.api.example"));
            _eCPRepository = new ECPRepository(
                reader, writer,
                new EntitiesRepository(new UmkbApiWeb(Environment.GetEnvironmentVariable("UMKB_API_URL") ?? "https://terminology.api.example"), new ErsatzMeasurerProvider()),
                new ErsatzMeasurerProvider(),
                _wr
            );
            _repository = repository;
        }
        /// <summary>
        /// Captures one UTC bound at the start, so patient records and the still-open diagnosis
        /// records from this run share the same time value.
        /// </summary>
        public async Task Convert(string connectionString)
        {
            DateTime bound = DateTime.UtcNow;
            this.state.Stage = "started";
            await ConvertPatients(connectionString, bound);
            this.state.Stage = "patients current info done";
            // Holds every parsed protocol in memory, grouped by patient, until
            // WriteDisiseasesHistory consumes and empties it.
            Dictionary<ulong, List<CheckLog2>> data = await GetData(connectionString);
            this.state.Stage = "checklogs readed";
            await WriteDisiseasesHistory(data, bound);
            this.state.Stage = "diseseasesd processed";
            // GetData has already counted protocols, so the counter is reset before
            // LoadCollections counts every collection again.
            this.state.TotalECPProtocolsReaded = 0;
            // Marker that separates collection names queued by GetData from those queued by
            // LoadCollections.
            this.state.ProcessedCollections.Enqueue("next processing");
            await LoadCollections(connectionString);
            this.state.Stage = "finished";
            // Replaces "finished" with a JSON array of the warning codes the warnings repo could
            // not resolve.
            this.state.Stage = $"Finished. Failed warnings codes: {JsonConvert.SerializeObject(_wr.failedCodes.Keys.ToList())}";
        }

        /// <summary>
        /// Second pass over all protocol collections. Each document is converted into a record tree
        /// with the diagnosis link from MigrationLogs, if any, plus one warning record per
        /// resolvable warning code. The tree is then written in a single AddRecordsTree call.
        /// </summary>
        public async Task LoadCollections(string connectionString)
        {
            Encryptor encryptor = new Encryptor(Password);
            string storeConnectionString = Environment.GetEnvironmentVariable("MONGO_DB_CNNSTR");
            MongoClient storeClient = new MongoClient(storeConnectionString);
            IMongoDatabase mapperDb = storeClient.GetDatabase("RENRILIO");
            IMongoCollection<ProtDiaLink> mapper = mapperDb.GetCollection<ProtDiaLink>("MigrationLogs");
            // Every link is loaded into memory up front, so this pass only sees links already
            // written by WriteDisiseasesHistory.
            List<ProtDiaLink> links = await mapper.Find(Builders<ProtDiaLink>.Filter.Empty).ToListAsync();
            Dictionary<string, ProtDiaLink> indexed = new Dictionary<string, ProtDiaLink>();
            try
            {
                // ToDictionary throws on a duplicate id; the catch then leaves indexed empty, and
                // every protocol in this pass is converted without a diagnosis.
                indexed = links.ToDictionary(l => l.id);
            }
            catch
            {
            }
            List<string> stopList = new List<string>();
            MongoClient mongoClient = new MongoClient(connectionString);
            IMongoDatabase db = mongoClient.GetDatabase("ECP_Protocols");
            List<string> names = await db.ListCollectionNames().ToListAsync();
            names = this.SortCollectionNames(names);
            bool brea = false;
            foreach (string name in names)
            {
                // A whole collection is loaded at once, and the read counter grows by its full
                // size, including documents that later fail to convert.
                List<BsonDocument> docs = await db.GetCollection<BsonDocument>(name).Find(Builders<BsonDocument>.Filter.Empty).ToListAsync();
                this.state.TotalECPProtocolsReaded += docs.Count;
                if (brea)
                {
                    break;
                }
                foreach (BsonDocument bson in docs)
                {
                    try
                    {
                        CheckLog checkLog = BsonSerializer.Deserialize<CheckLog>(bson);
                        if (!stopList.Contains(checkLog.patientid))
                        {
                            Guid? diag = null;
                            List<string> disiseas = new List<string>();
                            ProtDiaLink pdl;
                            // A link supplies the diagnosis guid and the disease ids that were
                            // open when that protocol was processed; without one, diag stays null
                            // and the disease list stays empty.
                            if (indexed.TryGetValue(checkLog.id, out pdl))
                            {
                                diag = pdl.Diagnosis;
                                disiseas = pdl.disiseas;
                                this.state.TotalProtocolsConvertedWithDiagnos++;
                            }
                            List<RENRILIORecord> res;
                            // res[0] is treated as the protocol's header record; the warning
                            // records below copy its owner, status and times from it.
                            ConverterMigration.ConvertWithDiagnosis(checkLog, true, diag, disiseas, out res);
                            List<RENRILIORecord> recs;
                            ConverterMigration.GetPatientsDiseseases(checkLog.patient, res[0].PatientId, res[0].DoctorId, res[0].ClinicId, res[0].DepartmentId, res[0].Status, res[0].CancellationTime, res[0].CreationTime, out recs);
                            if (res.Any())
                            {
                                if (checkLog.warnings != null)
                                {
                                    // ProcessWarnings yields code/Warning pairs; pairs whose
                                    // Warning is null produce no record.
                                    List<(string, Warning)> warnings = Converter.ProcessWarnings(checkLog.warnings);
                                    foreach ((string, Warning) w in warnings)
                                    {
                                        if (w.Item2 != null)
                                        {
                                            try
                                            {
                                                // A null id from the warnings repo means the code is
                                                // not resolved, and that warning is dropped without
                                                // counting an error.
                                                ulong? wid = await _wr.Get(w.Item1);
                                                if (wid != null)
                                                {
                                                    // The warning record hangs under the protocol header
                                                    // (StartId is the header id) and points at the
                                                    // resolved warning id through EndId, carrying the
                                                    // warning's value and its full BSON form.
                                                    RENRILIORecord record = new RENRILIORecord()
                                                    {
                                                        PatientId = res[0].PatientId,
                                                        DoctorId = res[0].DoctorId,
                                                        ClinicId = res[0].ClinicId,
                                                        DepartmentId = res[0].DepartmentId,
                                                        CreationTime = res[0].CreationTime,
                                                        CancellationTime = res[0].CancellationTime,
                                                        Status = res[0].Status,
                                                        HeaderId = res[0].HeaderId,
                                                        RootId = res[0].RootId,
                                                        Type = RENRILIODataType.Warning,
                                                        EndId = wid.Value,
                                                        Level = 0xFD,
                                                        StartId = res[0].HeaderId,
                                                        ValueA = w.Item2.value,
                                                        BsonValue = w.Item2.ToBsonDocument(),
                                                    };
                                                    res.Add(record);
                                                }
                                            } catch (Exception ex)
                                            {
                                                Console.WriteLine(ex.Message);
                                            }
                                        }
                                    }
                                }
                            }
                            this.state.TotalProtocolsConverted++;
                            this.state.TotalRecordsCreated += res.Count;
                            // The protocol's header, content and warning records are written in
                            // one call; on failure the outer catch counts one error and the loop
                            // moves on.
                            await this._writer.AddRecordsTree(res);
                            this.state.TotalRecordsSaved += res.Count;
                        }
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine(ex.Message);
                        this.state.TotalErrors++;
                    }
                }
                // A collection name is queued only after all its documents are processed, so the
                // queue's tail shows how far this pass has got.
                this.state.ProcessedCollections.Enqueue(name);
            }
        }
        /// <summary>
        /// First pass over the protocol collections: every document is deserialized as CheckLog2
        /// and appended to its patient's list, keyed by the numeric patient id.
        /// </summary>
        public async Task<Dictionary<ulong, List<CheckLog2>>> GetData(string connectionString)
        {
            // Delay(0) is already complete, and the driver calls below are synchronous, so the
            // whole method runs on the caller's thread.
            await Task.Delay(0);
            string storeConnectionString = Environment.GetEnvironmentVariable("MONGO_DB_CNNSTR");
            MongoClient storeClient = new MongoClient(storeConnectionString);
            Encryptor encryptor = new Encryptor(Password);
            List<RENRILIORecord> buffer = new List<RENRILIORecord>();
            CheckLogComparer comparer = new CheckLogComparer();
            Dictionary<ulong, List<CheckLog2>> data = new Dictionary<ulong, List<CheckLog2>>();
            List<Patient> patientList = new List<Patient>();
            MongoClient mongoClient = new MongoClient(connectionString);
            IMongoDatabase db = mongoClient.GetDatabase("ECP_Protocols");
            bool brea = false;
            List<string> names = db.ListCollectionNames().ToList();
            names = this.SortCollectionNames(names);
            foreach (string name in names)
            {
                Console.WriteLine();
                Console.WriteLine(name);
                // Here the name is queued before its documents are read, unlike in
                // LoadCollections.
                this.state.ProcessedCollections.Enqueue(name);
                List<BsonDocument> cur = new List<BsonDocument>();
                if (brea)
                {
                    break;
                }
                IFindFluent<BsonDocument, BsonDocument> find = db.GetCollection<BsonDocument>(name).Find(Builders<BsonDocument>.Filter.Empty);
                using IAsyncCursor<BsonDocument> cursor = find.ToCursor();
                while (cursor.MoveNext())
                {
                    foreach (BsonDocument bcd in cursor.Current)
                    {
                        cur.Add(bcd);
                    }
                }
                foreach (BsonDocument bson in cur)
                {
                    try
                    {
                        CheckLog2 checkLog = BsonSerializer.Deserialize<CheckLog2>(bson);
                        ulong pid;
                        // Documents without a patient, or whose patient id is not a ulong, are
                        // skipped silently and counted neither as read nor as errors.
                        if (checkLog.patient is not null && ulong.TryParse(checkLog.patient.id, out pid))
                        {
                            if (!data.ContainsKey(pid))
                            {
                                data.TryAdd(pid, new());
                            }
                            data[pid].Add(checkLog);

                            this.state.TotalECPProtocolsReaded++;
                        }
                    }
                    catch (Exception ex)
                    {
                        this.state.TotalErrors++;
                        Console.WriteLine(ex.Message);
                    }
                }    
            }
            // Each patient's list is sorted with CheckLogComparer; WriteDisiseasesHistory walks
            // the lists in this order and closes each disease period at the next change.
            foreach(List<CheckLog2> logs in data.Values)
                logs.Sort(comparer);

            return data;
        }

        /// <summary>
        /// For each patient, the buffer holds the records of the disease list currently open. When
        /// a protocol brings a different list, the buffer's CancellationTime is set to the new
        /// records' CreationTime and the buffer is written. The new records then become the buffer.
        /// Example: protocols A{x}, B{x}, C{x,y} open a period at A, link B to it, and at C close
        /// it and open a second one.
        /// </summary>
        public async Task WriteDisiseasesHistory(Dictionary<ulong, List<CheckLog2>> data, DateTime bound)
        {
            Encryptor encryptor = new Encryptor(Password);

            string storeConnectionString = Environment.GetEnvironmentVariable("MONGO_DB_CNNSTR");
            MongoClient storeClient = new MongoClient(storeConnectionString);
            IMongoDatabase mapperDb = storeClient.GetDatabase("RENRILIO");
            IMongoCollection<ProtDiaLink> mapper = mapperDb.GetCollection<ProtDiaLink>("MigrationLogs");

            List<string> stopListProtocols = new List<string>();

            // Each patient is isolated: a failure is counted and the next key follows, and the
            // removal at the end of the loop still runs.
            foreach (ulong key in data.Keys)
            {
                try
                {
                    List<RENRILIORecord> buffer = new List<RENRILIORecord>();
                    var docs = data[key];
                    Guid? lastDiagnosis = null;
                    List<Concept> PatientDiseases = new List<Concept>();
                    // An exception in one protocol is counted as an error and the loop moves on to
                    // the next protocol, keeping the current buffer and diagnosis.
                    for (int j = 0; j < docs.Count; j++)
                    {
                        try
                        {
                            CheckLog2 doc = docs[j];
                            
                            var cur = doc.patient.disease;
                            if(cur != null && cur.Count > 0)
                            {
                                bool update = false;
                                // The two loops compare the lists as sets of ids in both
                                // directions, so {1,2} against {2,1} is no change, while {1}
                                // against {1,2} in either order is a change.
                                foreach (Concept c in cur)
                                {
                                    if (PatientDiseases.FirstOrDefault(d => d.id == c.id) == null)
                                        update = true;
                                }
                                foreach (Concept c in PatientDiseases)
                                {
                                    if (cur.FirstOrDefault(d => d.id == c.id) == null)
                                        update = true;
                                }

                                if (update)
                                {
                                    
                                    // The protocol's own conversion is used only to take doctor,
                                    // clinic, department and creation time from its first record.
                                    ConverterMigration.Convert(doc, true, out List<RENRILIORecord> res);
                                    // New disease records get System status and are cancelled at
                                    // the run's bound, so the last period stays open until the
                                    // run's start time unless a later protocol closes it.
                                    ConverterMigration.GetPatientsDiseseases(doc.patient, key, res[0].DoctorId, res[0].ClinicId, res[0].DepartmentId,
                                        RENRILIODataStatus.System, bound,
                                        res[0].CreationTime, out List<RENRILIORecord> recs);
                                    this.state.TotalRecordsCreated += recs.Count;
                                    PatientDiseases = cur;
                                    // The first disease record's id becomes the diagnosis guid
                                    // linked to this protocol and to each later protocol with the
                                    // same disease list.
                                    lastDiagnosis = recs[0].Id.Guid;
                                    foreach (RENRILIORecord rec in buffer)
                                    {
                                        rec.CancellationTime = recs[0].CreationTime;
                                    }
                                    if (buffer.Any())
                                    {
                                        await this._writer.AddRecordsTree(buffer);
                                        this.state.TotalRecordsSaved += buffer.Count;
                                        buffer.Clear();
                                    }
                                    // The new records are not written yet; they wait until the
                                    // next change, the next empty protocol or the end of the
                                    // patient, so their cancellation time can still be set.
                                    buffer = recs;
                                }
                            }
                            else
                            {
                                // A protocol without diseases ends the open period at its creation
                                // time and resets the state, so the next non-empty list always
                                // counts as a change.
                                ConverterMigration.Convert(doc, true, out List<RENRILIORecord> res);
                                // список записей, которые надо закрыть датой текущей анкеты. то есть, появился новый список болезней в таблице [additional]. здесь нет текущей болезни.
                                foreach (RENRILIORecord rec in buffer)
                                {
                                    rec.CancellationTime = res[0].CreationTime;
                                }
                                if (buffer.Any())
                                {
                                    await this._writer.AddRecordsTree(buffer);
                                    this.state.TotalRecordsSaved += buffer.Count;
                                    buffer.Clear();
                                }
                                lastDiagnosis = null;
                                PatientDiseases = [];
                            }
                            // A link is stored only while a period is open, so protocols after an
                            // empty one get no diagnosis in LoadCollections until a new list
                            // appears.
                            if(lastDiagnosis != null)
                                await mapper.InsertOneAsync(new ProtDiaLink
                                {
                                    id = doc.id,
                                    Diagnosis = lastDiagnosis.Value,
                                    disiseas = PatientDiseases.Select(d => d.id).ToList()
                                });
                            // Stores the diagnosis on the in-memory protocol as well;
                            // LoadCollections reads only the MigrationLogs links.
                            doc.Diagnosis = lastDiagnosis;
                        }
                        catch (Exception e)
                        {
                            Console.WriteLine(e.Message);
                            this.state.TotalErrors++;
                        }
                    }
                    // Flushes the last open period, whose records keep the bound as their
                    // cancellation time.
                    if (buffer.Any())
                    {
                        await this._writer.AddRecordsTree(buffer);
                        this.state.TotalRecordsSaved += buffer.Count;
                        buffer.Clear();
                    }
                    lastDiagnosis = default;
                }
                catch (Exception e)
                {
                    Console.WriteLine(e.Message);
                    this.state.TotalErrors++;
                }
                // Each patient's list is removed and cleared after processing, so memory is
                // released as the loop goes and data is empty when the method returns.
                data.Remove(key, out List<CheckLog2> d);
                d.Clear();
            }
        }

        /// <summary>
        /// Collection names must start with "year_month", for example "2023_05_x": the first two
        /// parts joined give 202305, which sorts chronologically. A name with fewer than two
        /// underscore parts or non-numeric parts throws here and aborts the whole sort. The names
        /// themselves are returned, suffix included, so each collection is read once.
        /// </summary>
        private List<string> SortCollectionNames(List<string> names)
        {
            // OrderBy is stable, so collections with the same year and month keep the order in
            // which the database listed them.
            return names.OrderBy(n =>
            {
                var cut = n.Split("_");
                return int.Parse(cut[0] + cut[1]);
            }
            ).ToList();
        }

        /// <summary>
        /// Reads every patient from ECP.Patients, decrypts each one and writes its current-state
        /// records under the system doctor and system LPU constants with User status. The bound
        /// defaults to the current UTC time when Convert does not pass one.
        /// </summary>
        public async Task ConvertPatients(string connectionString, DateTime? _bound = null)
        {
            List<string> stopList = new List<string> { };
            List<Patient> patients;
            DateTime bound = _bound ?? DateTime.UtcNow;
            Encryptor encryptor = new Encryptor(Password);
            MongoClient mongoClient = new MongoClient(connectionString);
            IMongoDatabase db = mongoClient.GetDatabase("ECP_Protocols");
            IMongoDatabase ecpDb = mongoClient.GetDatabase("ECP");
            IMongoCollection<Patient> pats = ecpDb.GetCollection<Patient>("Patients");
            patients = await pats.Find(Builders<Patient>.Filter.Empty).ToListAsync();
            DateTime date = new DateTime(1900, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            // Far-future time passed together with bound as the two time arguments of
            // ConvertPatient.
            DateTime end = new DateTime(3000, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            foreach (Patient pat in patients)
            {
                ulong id;
                // Patients whose id is not a ulong are skipped without counting an error, since
                // the numeric id keys their records.
                if (!stopList.Contains(pat.id) && ulong.TryParse(pat.id, out id))
                {
                    try
                    {
                        // A decryption failure is ignored, and the patient is converted with its
                        // fields as they were read.
                        Cipher.DecryptPatient(pat, encryptor);
                    }
                    catch (Exception ex)
                    {
                    }
                    // A conversion or write failure for one patient is counted in TotalErrors, and
                    // the next patient follows.
                    try
                    {
                        List<RENRILIORecord> records;
                        ConverterMigration.ConvertPatient(pat, id, ECPSystemConstants.SystemECPDoctor, ECPSystemConstants.SystemECPLPU, null, RENRILIODataStatus.User,  end, bound, out records);
                        this.state.TotalRecordsCreated += records.Count;
                        await this._writer.AddRecordsTree(records);
                        this.state.TotalRecordsSaved += records.Count;
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine(ex.Message);
                        this.state.TotalErrors++;
                    }
                }
            }
        }



        /// <summary>
        /// Single-patient form of ConvertPatients that uses the current UTC time as the bound.
        /// Apart from decryption, any failure propagates to the caller, and no state counters
        /// change.
        /// </summary>
        public async Task ConvertPatient(string connectionString, ulong id)
        {
            DateTime end = new DateTime(3000, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            
            Encryptor encryptor = new Encryptor(Password);
            MongoClient mongoClient = new MongoClient(connectionString);
            IMongoDatabase ecpDb = mongoClient.GetDatabase("ECP");
            IMongoCollection<Patient> pats = ecpDb.GetCollection<Patient>("Patients");
            // FirstOrDefaultAsync yields null when no patient document has this id string.
            Patient pat = await pats.Find(Builders<Patient>.Filter.Eq(p => p.id, id.ToString())).FirstOrDefaultAsync();
            try
            {
                Cipher.DecryptPatient(pat, encryptor);
            }
            catch
            {
            }
            List<RENRILIORecord> records;
            ConverterMigration.ConvertPatient(pat, id, ECPSystemConstants.SystemECPDoctor, ECPSystemConstants.SystemECPLPU, null, RENRILIODataStatus.User, end, DateTime.UtcNow, out records);
            await this._writer.AddRecordsTree(records);
        }
    }
}
