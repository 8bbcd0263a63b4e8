namespace RENRILIO.CoreLib.Utils
{
    public static class IdConverter
    {
        /// <summary>
        /// The record's EndId for a concept or drug id; a non-numeric id throws.
        /// </summary>
        public static ulong ConvertBigIdToUlongId(string id) => ulong.Parse(id);

        public static ulong ConvertBigIdToUlongId(ulong id) => id;
    }
}
