namespace Definer
{
    /// <summary>
    /// One atlas cell (Col, Row) shown for Delay ms, with the sides it blocks.
    /// </summary>
    public class Frame
    {
        public int Row { get; set; }
        public int Col { get; set; }
        public int Delay { get; set; } = 200;
        public bool BlockL { get; set; }
        public bool BlockR { get; set; }
        public bool BlockB { get; set; }
        public bool BlockT { get; set; }
    }
}
