// Stand-in for ElasticSearchTarget (package NLog.Targets.ElasticSearch, not served here).
// Only the members this program sets. There is no Elasticsearch server here, so the target
// accepts events and sends them nowhere.
using NLog.Layouts;

namespace NLog.Targets.ElasticSearch
{
    [Target("ElasticSearch")]
    public class ElasticSearchTarget : TargetWithLayout
    {
        public Layout Uri { get; set; }
        public Layout Index { get; set; }
        public bool DisablePing { get; set; }
        public bool IncludeAllProperties { get; set; }
        public bool EnableJsonLayout { get; set; }
        public bool DisableCertificateValidation { get; set; }
        public Layout Username { get; set; }
        public Layout Password { get; set; }
        public Layout ApiKey { get; set; }
        public Layout ApiKeyId { get; set; }
        public Layout CloudId { get; set; }
        public bool DisableAutomaticProxyDetection { get; set; }
        public string ExcludedProperties { get; set; }
        public int MaxRecursionLimit { get; set; }
        public Layout Pipeline { get; set; }
        public Layout ProxyAddress { get; set; }
        public Layout ProxyUserName { get; set; }
        public Layout ProxyPassword { get; set; }
        public Layout DocumentType { get; set; }
        public bool OpCodeCreate { get; set; }

        protected override void Write(LogEventInfo logEvent)
        {
        }
    }
}
