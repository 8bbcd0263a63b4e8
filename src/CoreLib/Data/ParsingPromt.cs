/*
 * Holds six content-type choices, fixed by the constructor, that tell a reader how to parse a
 * record's Value, BsonValue and ValueA to ValueD. RENRILIORecord.GetTarantoolTuple sends the first
 * two choices as longs and packs the other four into one byte each.
 */
using RENRILIO.CoreLib.Data.Enums.Promts;

namespace RENRILIO.CoreLib.Data
{
    /// <summary>
    /// Tells a reader how to parse the values of a record.
    /// </summary>
    public class ParsingPromt
    {
        public ParsingPromt(ValueContentType contentA, BsonContentType contentB, ValueAContentType aContentA,
            ValueBContentType aContentB, ValueCContentType aContentC, ValueDContentType aContentD)
        {
            ContentA = contentA;
            ContentB = contentB;
            AContentA = aContentA;
            AContentB = aContentB;
            AContentC = aContentC;
            AContentD = aContentD;
        }

        public ValueContentType ContentA { get; }
        public BsonContentType ContentB { get; }
        public ValueAContentType AContentA { get; }
        public ValueBContentType AContentB { get; }
        public ValueCContentType AContentC { get; }
        public ValueDContentType AContentD { get; }
    }
}
