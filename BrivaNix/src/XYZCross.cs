/*
 * Builds an axis marker: three 30-unit lines from the origin along X, Y and Z, colored red, green
 * and blue at full alpha.
 */
using OpenTK;

namespace BrivaNix
{
    public class XYZCross : Lines
    {
        public XYZCross() : base(true)
        {
            float lineLength = 30.0f;
            AddLine(new Vector3(0, 0, 0), new Vector3(lineLength, 0, 0), new Vector4(1, 0, 0, 1)); //X
            AddLine(new Vector3(0, 0, 0), new Vector3(0, lineLength, 0), new Vector4(0, 1, 0, 1)); //Y
            AddLine(new Vector3(0, 0, 0), new Vector3(0, 0, lineLength), new Vector4(0, 0, 1, 1)); //Z
        }
    }
}
