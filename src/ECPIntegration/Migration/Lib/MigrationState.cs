/*
 * Holds migration progress counters that worker threads update while HTTP requests read them. Each
 * property's getter and setter run under a lock, and some counters share a lock object. Newtonsoft
 * serializes this object to JSON for the status endpoints.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using RENRILIO.CoreLib.Data;
using Newtonsoft.Json;

namespace RENRILIO.ECPIntegration.Migration.Lib
{
    public class MigrationState
    {
        private readonly object locker1 = new object();
        private readonly object locker2 = new object();
        private readonly object locker3 = new object();
        private readonly object locker4 = new object();
        /// <summary>
        /// The queue is hidden from JSON; ProcessedColections serializes its contents instead.
        /// </summary>
        [JsonIgnore]
        internal ConcurrentQueue<string> ProcessedCollections { get; set; } = new ConcurrentQueue<string>();
        /// <summary>
        /// A copy of the queue, in enqueue order, taken at the moment of reading.
        /// </summary>
        public List<string> ProcessedColections => ProcessedCollections.ToList() ;
        private int _totalProtocolsProcessed = 0;
        /// <summary>
        /// Backed by _totalProtocolsProcessed and shares locker1 with TotalRecordsCreated.
        /// </summary>
        public int TotalECPProtocolsReaded { get { lock (locker1) { return _totalProtocolsProcessed; } } set { lock (locker1) { _totalProtocolsProcessed = value; } } }
        /// <summary>
        /// Reported until a stage is set.
        /// </summary>
        private string _stage = "No started";
        public string Stage { get { lock (locker4) { return _stage; } } set { lock (locker4) { _stage = value; } } }
        private int _totalProtocolsConverted = 0;
        /// <summary>
        /// locker2 also guards the diagnosis, error and fail-buffer counters, so reading one of
        /// them waits on writes to any of the others.
        /// </summary>
        public int TotalProtocolsConverted { get { lock (locker2) { return _totalProtocolsConverted; } } set { lock (locker2) { _totalProtocolsConverted = value; } } }
        private int _totalProtocolsConvertedWithDiagnos = 0;
        public int TotalProtocolsConvertedWithDiagnos { get { lock (locker2) { return _totalProtocolsConvertedWithDiagnos; } } set { lock (locker2) { _totalProtocolsConvertedWithDiagnos = value; } } }
        private int _totalRecordsCreated = 0;
        public int TotalRecordsCreated { get { lock (locker1) { return _totalRecordsCreated; } } set { lock (locker1) { _totalRecordsCreated = value; } } }
        private int _totalRecordsSaved = 0;
        public int TotalRecordsSaved { get { lock (locker3) { return _totalRecordsSaved; } } set { lock (locker3) { _totalRecordsSaved = value; } } }
        private int _totalErrors = 0;
        public int TotalErrors { get { lock (locker2) { return _totalErrors; } } set { lock (locker2) { _totalErrors = value; } } }
        private int _failBufferSize = 0;
        public int FailBufferSize { get { lock (locker2) { return _failBufferSize; } } set { lock (locker2) { _failBufferSize = value; } } }
    }
}
