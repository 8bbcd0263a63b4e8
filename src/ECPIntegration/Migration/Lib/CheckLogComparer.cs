/*
 * Orders CheckLog entries by date, earliest first, for use in sorting.
 */
using ECPLib.Common.Patient.Models;
using System.Collections.Generic;

namespace RENRILIO.ECPIntegration.Migration.Lib
{
    public class CheckLogComparer : IComparer<CheckLog>
    {
        public int Compare(CheckLog x, CheckLog y)
        {
            if (x != null && y!=null)
            {
                if (x.date == y.date)
                    return 0;
                if (x.date < y.date)
                    return -1;
                return 1;
            }
            // If either argument is null, the pair counts as equal.
            return 0;
        }
    }
}
