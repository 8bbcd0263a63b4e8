using System.Text;
using ECPLib.Common.Drugs.Models;
using RENRILIO.CoreLib.Data.Enums;

namespace RENRILIO.ECPIntegration.Extensions
{
    public static class ConverterExtensions
    {
        /// <summary>
        /// Throws the collected errors, if any.
        /// </summary>
        public static void ThrowIfNeed(this StringBuilder errorLog)
        {
            if (errorLog.Length > 0)
                throw new Exception(errorLog.ToString());
        }

        /// <summary>
        /// A drug can be converted only with a numeric id.
        /// </summary>
        public static bool Check(this Drug drug, StringBuilder errorLog)
        {
            if (ulong.TryParse(drug.id, out _))
                return true;
            errorLog.AppendLine($"Drug id is not a number: {drug.id}");
            return false;
        }

        /// <summary>
        /// A repealed drug is marked to delete at the check log's time; a drug that ended by then is
        /// deleted at its end; an open drug stays valid to the year 3000.
        /// </summary>
        public static (DateTime cancellationTime, RENRILIODataStatus status) GetCancellationTimeAndStatus(this Drug drug, DateTime checkLogTime)
        {
            if (drug.repeal)
                return (checkLogTime, RENRILIODataStatus.MarkedToDelete);
            if (drug.end_date == 0)
                return (new DateTime(3000, 1, 1, 0, 0, 0, DateTimeKind.Utc), RENRILIODataStatus.Valid);
            var end = DateTime.UnixEpoch.AddMilliseconds(drug.end_date);
            return (end, end <= checkLogTime ? RENRILIODataStatus.Deleted : RENRILIODataStatus.Valid);
        }
    }
}
