namespace CommandServer
{
    public class SystemInfo
    {
        public string TorleDorId { get; set; }
        public string AlnotixClientId { get; set; }
        public string TorleDorVersion { get; set; }
        public string AlnotixClientVersion { get; set; }
        public string ClientOsName { get; set; }
        public string ClientOsVersion { get; set; }
        public string ServerPcType { get; set; }
        public string ServerOsVersion { get; set; }
        public string ServerOsArchitecture { get; set; }
        public string ServerProcessor { get; set; }
        public string ServerNumberOfProcessors { get; set; }
        public string ServerNumberOfLogicalProcessors { get; set; }
        public string ServerTotalPhysicalMemory { get; set; }
        public string ServerVideoCard { get; set; }
        public string ServerActiveWindow { get; set; }        
    }
}
