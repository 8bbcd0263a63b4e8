namespace RENRILIO.CoreLib.Data.Enums.Promts
{
    /// <summary>
    /// How a record's Value bytes are read.
    /// </summary>
    public enum ValueContentType
    {
        String,
        Text,
    }

    /// <summary>
    /// How a record's BsonValue is read.
    /// </summary>
    public enum BsonContentType
    {
        Document,
    }

    public enum ValueAContentType
    {
        Double,
    }

    public enum ValueBContentType
    {
        Null,
    }

    public enum ValueCContentType
    {
        Null,
    }

    public enum ValueDContentType
    {
        Null,
    }
}
