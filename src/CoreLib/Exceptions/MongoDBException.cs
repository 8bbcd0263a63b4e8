namespace RENRILIO.CoreLib.Exceptions
{
    public class MongoDBException : Exception
    {
        public MongoDBException(Exception inner) : base(inner.Message, inner)
        {
        }

        /// <summary>
        /// Writes the failure to the console and, when asked, rethrows it wrapped.
        /// </summary>
        public static void ProcessException(Exception ex, bool rethrow)
        {
            Console.WriteLine(ex.Message);
            if (rethrow)
                throw new MongoDBException(ex);
        }
    }
}
