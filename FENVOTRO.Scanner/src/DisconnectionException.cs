using System;

namespace FENVOTRO.Scanner
{
    /// <summary>
    /// Faults the command that was waiting for an answer when the stand was disconnected.
    /// </summary>
    public class DisconnectionException : Exception
    {
        public DisconnectionException() : base("The Kinect stand was disconnected.")
        {
        }
    }
}
