namespace Selmemex
{
    public class InputParams
    {
        public bool DrawingSheet { get; set; }
        public bool ThreeD { get; set; }
        public bool Detail { get; set; }
        public bool Elevation { get; set; }
        public bool FloorPlan { get; set; }
        public bool Section { get; set; }
        public bool Rendering { get; set; }
    }
}
