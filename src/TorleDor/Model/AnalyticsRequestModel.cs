namespace CommandServer
{
    public class AnalyticsRequest
    {
        public string UserId { get; set; }
        public string Key { get; set; }
        public string Value { get; set; }
    }
}
