// Stand-in for DirectShowLib (DirectShow is a Windows host): the camera lookup that Camera calls.
// The video input category lists one device, the stand-in camera of BevelComponents, while the
// folder named by FENVOTRO_CAMERA_IMAGES exists.
using System;
using System.IO;

namespace DirectShowLib
{
    public static class FilterCategory
    {
        public static readonly Guid VideoInputDevice = new Guid("860BB310-5D01-11d0-BD3B-00A0C911CE86");
    }

    public class DsDevice
    {
        /// <summary>
        /// The device interface path of a USB video device under the capture interface class.
        /// </summary>
        private const string StandInCameraPath =
            @"@device:pnp:\\?\usb#vid_fe00&pid_0001&mi_00#6&1a2b3c4d&0&0000#{65e8773d-8f56-11d0-a3b9-00a0c9223196}\global";

        public string DevicePath { get; private set; }

        public static DsDevice[] GetDevicesOfCat(Guid category)
        {
            string folder = Environment.GetEnvironmentVariable("FENVOTRO_CAMERA_IMAGES");
            if (category != FilterCategory.VideoInputDevice || string.IsNullOrEmpty(folder) || !Directory.Exists(folder))
            {
                return new DsDevice[0];
            }
            return new[] { new DsDevice { DevicePath = StandInCameraPath } };
        }
    }
}
