/*
 * Visit count and first-visit Unix-seconds stamp, persisted as JSON between runs.
 */
namespace Evnelor.Translator.Services
{
    public class PiwikData        
    {
        public long VisitCount { get; set; }
        public long FirstVisitStamp { get; set; }
    }
}
