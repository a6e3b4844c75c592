namespace CommandServer
{
    public class ClientInfo
    {
        public string ClientVersion { get; set; }
        public string UserId { get; set; }
        public string OsName { get; set; }
        public string OsVersion { get; set; }
    }
}
