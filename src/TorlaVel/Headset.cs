namespace TorlaVel
{
    public class Headset
    {
        public string Type { get; set; }
        public string Name { get; set; }
        public float kx1 { get; set; }
        public float ky1 { get; set; }
        public float kx2 { get; set; }
        public float ky2 { get; set; }
        public int screenToLenseDistance { get; set; }
        public int fovOuter { get; set; }
        public int fovInner { get; set; }
        public int fovTop { get; set; }
        public int fovBottom { get; set; }
        public string verticalAlign { get; set; }
        public int trayToLensCenterDistance { get; set; }
    }
}
