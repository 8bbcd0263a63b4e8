using MongoDB.Driver;
using RENRILIO.CoreLib.Data;
using RENRILIO.CoreLib.Services.Interfaces;

namespace RENRILIO.CoreLib.Services.Repositories
{
    /// <summary>
    /// The record store: collection Records of the RENRILIO database.
    /// </summary>
    public class RENRILIORecordsRepository : IEMCWriter, IEMCReader
    {
        private readonly IMongoCollection<RENRILIORecord> _records;

        public RENRILIORecordsRepository(string connectionString)
        {
            _records = new MongoClient(connectionString).GetDatabase("RENRILIO").GetCollection<RENRILIORecord>("Records");
        }

        /// <summary>
        /// A tree is written in one call; an empty tree writes nothing.
        /// </summary>
        public async Task AddRecordsTree(List<RENRILIORecord> records)
        {
            if (records.Count > 0)
                await _records.InsertManyAsync(records);
        }
    }
}
