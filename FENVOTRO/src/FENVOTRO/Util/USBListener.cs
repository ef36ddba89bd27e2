/*
 * Turns Windows port arrival and removal notifications into static events that carry the port
 * name. Listen creates one hidden, zero-size WPF window, which registers for port-type device
 * notifications on its handle and hooks its message loop. Each matching WM_DEVICECHANGE message is
 * parsed for the port name and raised through the window's private events, which forward to
 * DeviceArrived or DeviceRemoved. Unlisten detaches those forwarders and closes the window, and
 * closing the window unregisters the notification.
 */
using System;
using System.CodeDom.Compiler;
using System.Windows;
using System.Windows.Interop;
using System.Runtime.InteropServices;
using System.Runtime;

namespace FENVOTRO.Util {
    public static class USBListener {
        public delegate void DeviceEventHandler(string portName);
        public static event DeviceEventHandler DeviceArrived;
        public static event DeviceEventHandler DeviceRemoved;

        private static DeviceNotificationWindow watcherWindow;
        /// <summary>
        /// Guards Listen so that repeated calls create only one window. Unlisten dereferences
        /// watcherWindow directly, so Listen must have run first.
        /// </summary>
        private static bool listening;
        public static void Listen() {
            if(listening)
                return;
            watcherWindow = new DeviceNotificationWindow();
            watcherWindow.AddArrivedCallback(WatcherWindow_DeviceArrived);
            watcherWindow.AddRemovedCallback(WatcherWindow_DeviceRemoved);
            // Showing the window creates its native handle and triggers OnSourceInitialized, where
            // the registration actually happens.
            watcherWindow.Show();
            listening = true;
        }

        public static void Unlisten() {
            watcherWindow.RemoveArrivedCallback(WatcherWindow_DeviceArrived);
            watcherWindow.RemoveRemovedCallback(WatcherWindow_DeviceRemoved);
            watcherWindow.Close();
            listening = false;
        }

        private static void WatcherWindow_DeviceArrived(string portName)
            => DeviceArrived?.Invoke(portName);        
        private static void WatcherWindow_DeviceRemoved(string portName)
            => DeviceRemoved?.Invoke(portName);

        private sealed class DeviceNotificationWindow : Window
        {
            private const int DBT_DEVTYP_PORT = 3;

            public DeviceNotificationWindow() {
                // The window has zero size, is transparent and hidden, and is neither shown in the
                // taskbar nor activated, so it only receives messages and never appears.
                Width = 0.0; 
                Height = 0.0; 
                WindowStyle = WindowStyle.None; 
                AllowsTransparency = true;
                Visibility = Visibility.Hidden; 
                ShowInTaskbar = false; 
                ShowActivated = false;
                // FindResource throws if the key cannot be resolved from this window, so the style
                // must exist in reachable resources.
                Style = FindResource("DeviceChangeNotifierWindowStyle") as Style;
            }

            private IntPtr deviceNotificationHandle;
            private event DeviceNotificationHandler deviceArrived;
            private event DeviceNotificationHandler deviceRemoved;

            public delegate void DeviceNotificationHandler(string portName);
            public void AddArrivedCallback(DeviceNotificationHandler func) => deviceArrived += func;
            public void RemoveArrivedCallback(DeviceNotificationHandler func) => deviceArrived -= func;
            public void AddRemovedCallback(DeviceNotificationHandler func) => deviceRemoved += func;
            public void RemoveRemovedCallback(DeviceNotificationHandler func) => deviceRemoved -= func;

            [DllImport("user32.dll", CharSet = CharSet.Auto, SetLastError = true)]
            private static extern IntPtr RegisterDeviceNotification(IntPtr hRecipient, IntPtr notificationFilter, Int32 flags);

            [DllImport("user32.dll")]
            private static extern bool UnregisterDeviceNotification(IntPtr handle);

            /// <summary>
            /// Mirrors the Win32 broadcast header of size, device type and reserved; for port
            /// notifications the port name string follows immediately after it.
            /// </summary>
            [StructLayout(LayoutKind.Sequential)]
            internal struct DevBroadcastHeader
            {
                internal Int32 Size;
                internal Int32 DeviceType;
                internal Int32 Reserved;
            }

            [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
            internal struct DeviceInterfaceBroadcast
            {
                internal int DbccSize;
                internal int DeviceType;
                internal int Reserved;
                internal Guid ClassGuid;
                internal short NameChar;
            }

            protected override void OnSourceInitialized(EventArgs e) {
                base.OnSourceInitialized(e);

                var filter = new DevBroadcastHeader() {
                    DeviceType = DBT_DEVTYP_PORT,
                    Reserved = 0
                };
                // Size is filled in after construction because it is the marshaled size of the
                // struct, 12 bytes for three Int32 fields.
                filter.Size = Marshal.SizeOf(filter);

                var filterPtr = Marshal.AllocHGlobal(filter.Size);
                Marshal.StructureToPtr(filter, filterPtr, true);

                var hwnd = new WindowInteropHelper(this).Handle;
                
                // A flags value of 0 means the recipient is a window handle.
                deviceNotificationHandle = RegisterDeviceNotification(hwnd, filterPtr, 0);
                
                Marshal.FreeHGlobal(filterPtr);

                (PresentationSource.FromVisual(this) as HwndSource).AddHook(HandleWindowMessage);
            }

            protected override void OnClosed(EventArgs e) {
                base.OnClosed(e);
                // Unregisters the handle obtained in OnSourceInitialized once the window has
                // closed.
                UnregisterDeviceNotification(deviceNotificationHandle);
            }

            /// <summary>
            /// Every path returns IntPtr.Zero and leaves handled false, so WPF still processes
            /// every message normally.
            /// </summary>
            protected IntPtr HandleWindowMessage(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled) {
                const int WM_DEVICECHANGE = 0x0219;
                const int DBT_DEVICEARRIVAL = 0x8000;
                const int DBT_DEVICEREMOVECOMPLETE = 0x8004;

                if (msg != WM_DEVICECHANGE)
                    return IntPtr.Zero;
                // Some WM_DEVICECHANGE messages carry no broadcast data, and this check stops the
                // header from being read through a null pointer.
                if (lParam == IntPtr.Zero)
                    return IntPtr.Zero;
                var header = (DevBroadcastHeader)Marshal.PtrToStructure(lParam, typeof(DevBroadcastHeader));
                if (header.DeviceType != DBT_DEVTYP_PORT)
                    return IntPtr.Zero;

                // The port name starts right after the 12-byte header, at lParam + 12, and is read
                // up to its terminating null in the platform default character set.
                var locationPtr = lParam + Marshal.SizeOf(typeof(DevBroadcastHeader));
                var portName = Marshal.PtrToStringAuto(locationPtr);
                // Event codes other than arrival and remove-complete raise nothing.
                switch (wParam.ToInt32()) {
                    case DBT_DEVICEARRIVAL:
                        deviceArrived?.Invoke(portName);
                        break;
                    case DBT_DEVICEREMOVECOMPLETE:
                        deviceRemoved?.Invoke(portName);
                        break;
                }
                return IntPtr.Zero;
            }
        }

    }
}
