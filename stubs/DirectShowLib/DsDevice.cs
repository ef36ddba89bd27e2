// Stand-in for DirectShowLib (DirectShow is a Windows host): the camera lookup that Camera calls.
using System;

namespace DirectShowLib
{
    public static class FilterCategory
    {
        public static readonly Guid VideoInputDevice = new Guid("860BB310-5D01-11d0-BD3B-00A0C911CE86");
    }

    public class DsDevice
    {
        public string DevicePath { get; private set; }

        public static DsDevice[] GetDevicesOfCat(Guid category)
        {
            return new DsDevice[0];
        }
    }
}
