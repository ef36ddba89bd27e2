/*
 * Brush modes: None, Add or Substract.
 */
using OpenTK;

namespace BrivaNix
{
    public enum BrushMode
    {
        None,
        Add,
        Substract
    }
}
