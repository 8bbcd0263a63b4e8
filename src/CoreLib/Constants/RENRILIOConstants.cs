namespace RENRILIO.CoreLib.Constants
{
    /// <summary>
    /// Ids used when the source names no patient, doctor or clinic.
    /// </summary>
    public static class RENRILIOConstants
    {
        public const ulong SystemPatient = 0;
        public const ulong SystemDoctor = 0;
        public const ulong SystemLPU = 0;
    }
}
