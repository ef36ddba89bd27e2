using FENVOTRO.Scanner;
using FENVOTRO.Util;
using Microsoft.Win32;
using OpenCvSharp;
using System;
using System.Collections.Concurrent;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using DirectShowLib;
using System.Linq;
using System.Management;
using OpenCvSharp.Flann;
using System.Runtime.InteropServices.ComTypes;
using System.Runtime.InteropServices.WindowsRuntime;

using Size = OpenCvSharp.Size;
using Point = OpenCvSharp.Point;

namespace FENVOTRO.Scanner
{
    /// <summary>
    /// Enables an <see cref="int"/>-value-queue where ready-requests are thread-safely stored and iterated through, and can be queried by status without freezing the main thread.
    /// </summary>
    public class SemaphoreQueue
    {
        private SemaphoreSlim SemaphoreControl;
        private ConcurrentQueue<TaskCompletionSource<bool>> Requests = new ConcurrentQueue<TaskCompletionSource<bool>>();

        public SemaphoreQueue(int initialCount) { SemaphoreControl = new SemaphoreSlim(initialCount); }
        public SemaphoreQueue(int initialCount, int maxCount) { SemaphoreControl = new SemaphoreSlim(initialCount, maxCount); }

        public int CurrentCount => SemaphoreControl.CurrentCount;
        public void Wait()
        {
            // add a TaskCompletionSource representing this request to the end of the queue
            var request = new TaskCompletionSource<bool>();
            // The request is enqueued before waiting, so the queue holds one entry per caller
            // still blocked or just admitted.
            Requests.Enqueue(request);

            // wait until it is our turn
            SemaphoreControl.Wait();

            // make sure to remove ourselves from the queue (manual queue management is necessary because SemaphoreSlim does not guarantee FIFO order)
            if (Requests.TryDequeue(out var next))
                next.SetResult(true);
        }

        public void Release()
        {
            try
            {
                // A release beyond the semaphore's maximum count throws SemaphoreFullException; it
                // is logged and reported so callers are not interrupted.
                SemaphoreControl.Release(); // noticed semaphore fulls exception at one point, but doesnt seem to occurr always
            }
            catch (SemaphoreFullException ex)
            {
                Logger.LogAndReport(ex, LogLevel.Error);
            }
        }

        public void Clear()
        {
            while (Requests.Count > 0)
            {
                if (Requests.TryDequeue(out var request))
                {
                    // Cancelling completes the pending task sources so anything awaiting them does
                    // not hang.
                    request.SetCanceled();
                }
            }
            // One slot is given back after the queue is emptied, and goes through the same
            // full-semaphore handling as any other release.
            Release();
        }// end clear function
    }// end class semaphore queue


    /// <summary>
    /// Represents the driver, camera selected for use in the computer through WMI.
    /// </summary>
    public enum CameraDriver
    {
        Logitech2012,
        Logitech2022,
        WindowsUsb,
        Unknown
    }


    /// <summary>
    /// 'Enables a range assignment' for a property w/in a scanner, notably exposure.
    /// </summary>
    public struct SettingRange
    {
        /// <summary>
        /// Min and Max bound a camera setting, and Step is the increment between allowed values.
        /// </summary>
        public int         Min { get ; set; }
        public int         Max { get ; set; }
        public int        Step { get ; set; }
    }


    /// <summary>
    /// Methods to identify the camera and the driver being used.
    /// </summary>
    public static class UsbDriverDetection
    {
        private static readonly Guid WinUSBGuid     = new Guid("77ab959f-4acb-420b-b1d0-573bed7bb0df");
        //Logitech 2022 (RainstormUSB_Win.inf)
        private static readonly Guid RainStormGuid = new Guid("02710f30-2f3b-c009-ee51-8b55b4a803ba");
        


        /// <summary>
        /// Returns the first driver record that matches, in WMI enumeration order, and Unknown when
        /// none does; every matched record that is not chosen is logged and reported.
        /// </summary>
        public static CameraDriver Driver()
        {
            string manufacturer, infName;
            using ManagementObjectSearcher searcher = new ManagementObjectSearcher("root\\CIMV2", "SELECT * FROM Win32_PnPSignedDriver");
            using ManagementObjectCollection drivers = searcher.Get();
            // Query WMI for the device manager driver.inf file that is currently being used.
            foreach (ManagementObject usb in drivers)
            {
                // Only records whose DeviceName contains "Win32USB" are examined; any other signed
                // driver, or one without a name, is skipped before its ClassGuid is read.
                if (!System.Convert.ToString(usb["DeviceName"]).Contains("Win32USB")) { continue; }
                // A ClassGuid that is missing or fails to parse leaves classGuid empty, and the record
                // then matches neither branch below.
                System.Guid.TryParse(System.Convert.ToString(usb["ClassGuid"]), out Guid classGuid);
                //Examine Microsoft's generic driver
                if(classGuid.Equals(WinUSBGuid))
                {
                    manufacturer = usb["Manufacturer"].ToString();
                    infName=usb["InfName"].ToString();
                    // VersionDate is read as a string whose first eight characters are yyyyMMdd,
                    // so "20220315…" gives 15 March 2022; only the year is used to choose a
                    // driver.
                    DateTime driverVersion = new DateTime(int.Parse(usb["VersionDate"].ToString().Substring(0,4)), int.Parse(usb["VersionDate"].ToString().Substring(4,2)), int.Parse(usb["VersionDate"].ToString().Substring(6,2)));
                    if(infName.Equals("oem3.inf"))
                    {
                        if (manufacturer.Substring(0,3).Equals("oem") && driverVersion.Year == 2012)
                        {
                            string msg = String.Format("\nDriver Selected: {0}, {1}, installed {2}.", infName, manufacturer, driverVersion.ToShortDateString());
                            Logger.Log(msg);
                            return CameraDriver.Logitech2012;
                        }
                    }
                    string msg2 = String.Format("\nDriver identified: {0}, {1}, installed {2}. Not selected", infName, manufacturer, driverVersion.ToShortDateString());
                    Logger.LogAndReport(msg2);
                    // A generic-driver record that is not chosen moves on to the next record
                    // instead of also being tested against the Logitech class.
                    continue;
                }
                //Examine the Logitech driver
                if (classGuid.Equals(RainStormGuid))
                {
                    infName = usb["InfName"].ToString();
                    manufacturer = usb["Manufacturer"].ToString();
                    // Parsed the same way as for the generic driver, so a shorter or non-numeric
                    // VersionDate throws here rather than skipping the record.
                    DateTime driverVersion = new DateTime(int.Parse(usb["VersionDate"].ToString().Substring(0,4)), int.Parse(usb["VersionDate"].ToString().Substring(4,2)), int.Parse(usb["VersionDate"].ToString().Substring(6,2)));
                    // All three checks must hold for the 2022 driver: the inf name, the exact
                    // manufacturer text and the year.
                    if (infName.Equals("oem3.inf") && manufacturer.Equals("Logitech") && driverVersion.Year == 2022) 
                    {
                        Logger.Log(String.Format("\nDriver Selected: {0}, {1}, installed {2}.", infName, manufacturer, driverVersion.ToShortDateString()));
                        return CameraDriver.Logitech2022; 
                    }
                    // Under the same device class this inf name is chosen on its name alone,
                    // whatever the manufacturer or date.
                    if (infName.Equals("WebC169.inf")) 
                    {
                        Logger.Log(String.Format("\nDriver Selected: {0}, {1}, installed {2}.", infName, manufacturer, driverVersion.ToShortDateString()));
                        return CameraDriver.WindowsUsb;
                    }
                    Logger.LogAndReport(String.Format("\nDriver identified: {0}, {1}, installed {2}. Not selected", infName, manufacturer, driverVersion.ToShortDateString()));

                }
            }
            // Reached when no record was selected, including when the query returns nothing.
            return CameraDriver.Unknown;
        }
    }

}
