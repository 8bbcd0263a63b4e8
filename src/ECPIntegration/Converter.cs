using ECPLib.Checkup.Models;
using ECPLib.Common.Checkup.Models;

namespace RENRILIO.ECPIntegration
{
    public static class Converter
    {
        /// <summary>
        /// Per alert its code and a warning; an alert without a code gives no warning.
        /// </summary>
        public static List<(string, Warning)> ProcessWarnings(List<Alert> alerts) =>
            alerts.Select(a => (a.Code, a.Code == null ? null : new Warning { value = a.Level, title = a.Title, message = a.Message }))
                .ToList();
    }
}
