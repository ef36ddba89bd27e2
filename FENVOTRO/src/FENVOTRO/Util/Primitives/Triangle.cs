namespace FENVOTRO.Util.Primitives
{
    /// <summary>
    /// A face of three vertex indices, each corner with its own UV. A TextureIndex of -1 marks an
    /// untextured face.
    /// </summary>
    public class Triangle
    {
        public Triangle(int a, int b, int c)
        {
            A = new TriangleVertex(a);
            B = new TriangleVertex(b);
            C = new TriangleVertex(c);
        }

        public TriangleVertex A { get; }
        public TriangleVertex B { get; }
        public TriangleVertex C { get; }
        public short TextureIndex { get; set; } = -1;
    }

    public class TriangleVertex
    {
        public TriangleVertex(int index)
        {
            Index = index;
        }

        public int Index { get; }
        public float U { get; private set; }
        public float V { get; private set; }

        public void UpdateUV(float u, float v)
        {
            U = u;
            V = v;
        }
    }
}
