/*
 * States a point can be in: default, selected in one of three ways, or cleaned.
 */
namespace BrivaNix
{
    public enum PointStatus
    {
        Default,
        Selected_Brush,
        Selected_Cropped,
        Selected_Noisy,
        Cleaned
    }
}
