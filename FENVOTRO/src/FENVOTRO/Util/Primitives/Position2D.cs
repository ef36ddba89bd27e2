namespace FENVOTRO.Util.Primitives
{
    /// <summary>
    /// A point in an image, with the colour of its pixel (black unless given).
    /// </summary>
    public class Position2D
    {
        public Position2D(float x, float y)
        {
            X = x;
            Y = y;
            Color = new byte[3];
        }

        public Position2D(float x, float y, int row, byte r, byte g, byte b, bool subPixel, int frame, int slice, LaserChoice laser)
            : this(x, y)
        {
            Color = new byte[] { r, g, b };
        }

        public float X { get; set; }
        public float Y { get; set; }
        public byte[] Color { get; }
    }
}
