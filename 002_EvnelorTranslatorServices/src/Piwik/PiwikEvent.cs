/*
 * One stored analytics event. Entity Framework takes Id as the key by naming convention.
 */
using System;

namespace Evnelor.Translator.Services.Piwik
{
    public class PiwikEvent
    {
        public long Id { get; set; }
        public string Category { get; set; }
        public string Action { get; set; }
        public string Name { get; set; }
        public string Value { get; set; }
        public string PageName { get; set; }
    }
}
