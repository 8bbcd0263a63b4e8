/*
 * Models one node of a patient's record tree. The repository stores these nodes as they are in
 * MongoDB, and GetTarantoolTuple flattens one into the five nested tuples the Tarantool function
 * takes. The parameterless constructor makes a record that heads its own tree. Every other
 * constructor takes its parent and header from the caller and may also set a BSON body or a
 * creation time. Id defaults to a new Guid and CreationTime to the UTC time of construction, and
 * only the widest constructor replaces both.
 */
using MongoDB.Bson;
using RENRILIO.CoreLib.Data.Enums;
using ProGaudi.Tarantool.Client.Model;

namespace RENRILIO.CoreLib.Data
{
    /// <summary>
    /// One node of a patient's record tree. A record built without a header heads its own tree.
    /// </summary>
    public class RENRILIORecord
    {
        public RENRILIORecord()
        {
            // Property initializers run before this body, so Id already holds its new Guid and the
            // header points at the record itself. If Id is set later, HeaderId keeps the first
            // Guid.
            HeaderId = Id;
        }

        /// <summary>
        /// This constructor does not chain to the parameterless one, so the record's own Id is its
        /// header only if the caller passes it.
        /// </summary>
        public RENRILIORecord(RENRILIOId? parent, RENRILIOId header)
        {
            ParentId = parent;
            HeaderId = header;
        }

        public RENRILIORecord(RENRILIOId? parent, RENRILIOId header, BsonDocument bson) : this(parent, header)
        {
            BsonValue = bson;
        }

        public RENRILIORecord(RENRILIOId? parent, RENRILIOId header, DateTime creationTime) : this(parent, header)
        {
            CreationTime = creationTime;
        }

        /// <summary>
        /// Chains to the parameterless constructor, so the record heads its own tree even though it
        /// has a parent.
        /// </summary>
        public RENRILIORecord(BsonDocument bson, RENRILIOId? parent) : this()
        {
            ParentId = parent;
            BsonValue = bson;
        }

        public RENRILIORecord(RENRILIOId id, RENRILIOId? parent, RENRILIOId header, DateTime creationTime, BsonDocument bson)
            : this(parent, header, bson)
        {
            // These run after the chained constructors, so the given id and time replace the
            // default Guid and the construction time.
            Id = id;
            CreationTime = creationTime;
        }

        public RENRILIOId Id { get; set; } = new RENRILIOId(Guid.NewGuid());
        public RENRILIOId HeaderId { get; set; }
        public RENRILIOId? ParentId { get; set; }
        public RENRILIOId? RootId { get; set; }
        public RENRILIOId? StartId { get; set; }
        /// <summary>
        /// Holds a numeric concept or drug id, such as IdConverter.ConvertBigIdToUlongId returns.
        /// </summary>
        public ulong EndId { get; set; }
        public int Level { get; set; }
        public RENRILIODataType Type { get; set; }
        public RENRILIODataStatus Status { get; set; }
        public ulong PatientId { get; set; }
        public ulong? DoctorId { get; set; }
        public ulong? ClinicId { get; set; }
        public ulong? DepartmentId { get; set; }
        /// <summary>
        /// GetTarantoolTuple counts milliseconds from DateTime.UnixEpoch without looking at Kind,
        /// so every value is treated as UTC.
        /// </summary>
        public DateTime CreationTime { get; set; } = DateTime.UtcNow;
        /// <summary>
        /// If this is never set, it keeps DateTime.MinValue, which GetTarantoolTuple sends as
        /// -62135596800000 ms.
        /// </summary>
        public DateTime CancellationTime { get; set; }
        public double? ValueA { get; set; }
        public double? ValueB { get; set; }
        public double? ValueC { get; set; }
        public double? ValueD { get; set; }
        public byte[] Value { get; set; }
        public BsonDocument BsonValue { get; set; }
        public ParsingPromt ParsingPromt { get; set; }

        /// <summary>
        /// The record as renrilio_save_records takes it:
        /// (Id, HeaderId, ParentId, RootId, StartId as 16 Guid bytes or null, BsonValue as BSON bytes)
        /// (PatientId, DoctorId, ClinicId, DepartmentId, Level, Type, Status)
        /// (CreationTime, CancellationTime as Unix milliseconds)
        /// (ParsingPromt's contentA, Value, contentB)
        /// (EndId, ValueA, ValueB, ValueC, ValueD, ParsingPromt's four aContent values as bytes).
        /// </summary>
        public TarantoolTuple<TarantoolTuple<byte[], byte[], byte[], byte[], byte[], byte[]>,
            TarantoolTuple<ulong, ulong?, ulong?, ulong?, double, double, double>,
            TarantoolTuple<long, long>,
            TarantoolTuple<long, byte[], long>,
            TarantoolTuple<ulong?, double?, double?, double?, double?, byte[]>> GetTarantoolTuple()
        {
            // A null ParsingPromt sends 0 for both content types, which means String and Document,
            // and null for the byte array. Type and Status go out as their enum numbers in
            // doubles, so Allergy becomes 4.0.
            var p = ParsingPromt;
            return new(
                new(Id.Guid.ToByteArray(), HeaderId.Guid.ToByteArray(), ParentId?.Guid.ToByteArray(), RootId?.Guid.ToByteArray(),
                    StartId?.Guid.ToByteArray(), BsonValue?.ToBson()),
                new(PatientId, DoctorId, ClinicId, DepartmentId, Level, (double)Type, (double)Status),
                new((long)(CreationTime - DateTime.UnixEpoch).TotalMilliseconds, (long)(CancellationTime - DateTime.UnixEpoch).TotalMilliseconds),
                new((long)(p?.ContentA ?? 0), Value, (long)(p?.ContentB ?? 0)),
                new(EndId, ValueA, ValueB, ValueC, ValueD,
                    p == null ? null : [(byte)p.AContentA, (byte)p.AContentB, (byte)p.AContentC, (byte)p.AContentD]));
        }
    }
}
