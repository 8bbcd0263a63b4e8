using MongoDB.Bson;

namespace RENRILIO.CoreLib.Data
{
    /// <summary>
    /// Identifier of a RENRILIO record: a Guid.
    /// </summary>
    public class RENRILIOId
    {
        public RENRILIOId(Guid guid)
        {
            Guid = guid;
        }

        /// <summary>
        /// The 12 bytes of the ObjectId become the first 12 bytes of the Guid; the last 4 are zero.
        /// </summary>
        public RENRILIOId(ObjectId objectId) : this(new Guid([.. objectId.ToByteArray(), 0, 0, 0, 0]))
        {
        }

        public Guid Guid { get; }
    }
}
