/*
 * Callback signature that receives a single float for the cleaning slider.
 */
namespace BrivaNix
{
    public delegate void UpdateCleaningSlider(float value);
}
