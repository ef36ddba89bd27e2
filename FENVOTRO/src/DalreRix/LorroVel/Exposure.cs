namespace DalreRix.LorroVel
{
    /// <summary>
    /// The camera exposure a calibration capture was taken with.
    /// </summary>
    public struct Exposure
    {
    }
}
