/*
 * Holds the visit count and first-visit Unix time persisted between runs.
 */
namespace Evnelor.Translator.Services
{
    public class PiwikData
    {
        public long VisitCount { get; set; }

        public long FirstVisitStamp { get; set; }
    }
}
