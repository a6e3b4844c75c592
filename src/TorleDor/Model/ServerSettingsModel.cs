using System;

namespace CommandServer
{
    public class ServerSettings
    {
        public Guid InstanceId { get; set; }
        public Version Version { get; set; }
        public bool FullWidth { get; set; }
        public string PromoCode { get; set; }
    }
}
