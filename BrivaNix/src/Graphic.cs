/*
 * Wraps a native graphic object held in _object, forwarding its identity, visibility, name,
 * transform and draw calls to native functions. It also turns native property notifications into a
 * .NET event: the first handler added subscribes one callback with the native observer under a
 * per-object Guid, later handlers only join the multicast delegate, and removing the last one
 * unsubscribes. Notifications are raised on the dispatcher captured when the first Graphic was
 * built, while a Deletion notice ends the subscription instead of being raised. Dispose ends only
 * that subscription.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows.Threading;

namespace BrivaNix
{
    public abstract class Graphic: SharedObject, IDisposable
    {
        [DllImport("BevelComponents.dll")]
        private static extern UID Graphic_GetUID(IntPtr graphic);

        [DllImport("BevelComponents.dll")]
        private static extern bool Graphic_GetVisible(IntPtr graphic);

        [DllImport("BevelComponents.dll")]
        private static extern void Graphic_SetVisible(IntPtr graphic, bool visible, bool canUndo);

        [DllImport("BevelComponents.dll", CharSet = CharSet.Unicode)]
        [return: MarshalAs(UnmanagedType.BStr)]
        private static extern string Graphic_GetName(IntPtr Graphic);

        [DllImport("BevelComponents.dll", CharSet = CharSet.Unicode)]
        private static extern void Graphic_SetName(IntPtr Graphic, string name);

        [DllImport("BevelComponents.dll")]
        private static unsafe extern float* Graphic_GetTransformData(IntPtr graphic);

        [DllImport("BevelComponents.dll")]
        private static unsafe extern void Graphic_SetTransformData(IntPtr graphic, float* data);

        [DllImport("BevelComponents.dll")]
        private static extern void Graphic_Translate(IntPtr graphicPtr, float x, float y, float z);

        [DllImport("BevelComponents.dll")]
        private static extern void Graphic_SetPosition(IntPtr graphicPtr, float x, float y, float z);

        [DllImport("BevelComponents.dll")]
        private static extern bool Graphic_IsAligned(IntPtr Graphic);

        [DllImport("BevelComponents.dll")]
        private static extern int Graphic_Bind(IntPtr Graphic);

        [DllImport("BevelComponents.dll")]
        private static extern void Graphic_Draw(IntPtr Graphic);

        [DllImport("BevelComponents.dll")]
        private static extern int Graphic_UnBind(IntPtr Graphic);

        [DllImport("BevelComponents.dll")]
        private static extern void Graphic_TransformChangeStart(IntPtr Graphic);

        [DllImport("BevelComponents.dll")]
        private static extern void Graphic_TransformChangeStop(IntPtr Graphic);

        [DllImport("BevelComponents.dll", CharSet = CharSet.Unicode)]
        private static extern bool Graphic_IsNameValid(string name);

        [DllImport("BevelComponents.dll")]
        private static extern IntPtr Graphic_GetGraphicObserver(IntPtr graphic);

        /// <summary>
        /// Multicast list behind OnPropertyChanged; only Observer raises it.
        /// </summary>
        private System.EventHandler<ObservablePropertyEventArgs> _OnPropertyChanged;

        /// <summary>
        /// Created on the first subscription and reused afterwards, so every Subscribe and
        /// Unsubscribe for this object names the same Guid.
        /// </summary>
        private Guid observerGuid = Guid.Empty;
        /// <summary>
        /// Handlers attached through the add accessor; a handler added twice counts twice, and
        /// reaching zero triggers the native unsubscribe.
        /// </summary>
        private int numEventObservers = 0;
        private bool observerSubscribed = false;
        /// <summary>
        /// Kept in a field so the delegate given to the native observer stays reachable as long as
        /// this Graphic is.
        /// </summary>
        private GraphicObserver.ObserverCallback observerCallback;
        /// <summary>
        /// Static: set by the first Graphic constructed and shared by all, so every event is raised
        /// on that thread's dispatcher.
        /// </summary>
        private static Dispatcher dispatcher;

        internal Graphic(IntPtr _object): base(_object)
        {
            if (dispatcher == null)
                dispatcher = Dispatcher.CurrentDispatcher;
        }

        public UID UID { get => Graphic_GetUID(_object); }
        public bool Visible { get => Graphic_GetVisible(_object); }
        public void SetVisible(bool visible, bool canUndo) => Graphic_SetVisible(_object, visible, canUndo);
        public string Name
        {
            get => Graphic_GetName(_object);
            set => Graphic_SetName(_object, value);
        }

        public int Bind() => Graphic_Bind(_object);
        public void Draw() => Graphic_Draw(_object);
        public int UnBind() => Graphic_UnBind(_object);
        public bool IsAligned { get => Graphic_IsAligned(_object); }
        public void TransformChangeStart() => Graphic_TransformChangeStart(_object);
        public void TransformChangeStop() => Graphic_TransformChangeStop(_object);
        public static bool IsNameValid(string name) => Graphic_IsNameValid(name);
        /// <summary>
        /// Equal only when both the native pointer and the UID match; null or a non-Graphic
        /// argument gives false.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (!(obj is Graphic graphic))
            {
                return false;
            }

            return _object == graphic._object &&
                   UID == graphic.UID;
        }

        public unsafe OpenTK.Matrix4 Transform
        {
            get
            {
                // Reads 16 floats from the native buffer; each run of four fills one column, e.g.
                // ptr[12..15] become M14, M24, M34, M44. The pointer must point at 16 or more
                // floats.
                float* ptr = Graphic_GetTransformData(_object);
                OpenTK.Matrix4 rv = OpenTK.Matrix4.Identity;
                rv.M11 = ptr[0]; rv.M21 = ptr[1]; rv.M31 = ptr[2]; rv.M41 = ptr[3];
                rv.M12 = ptr[4]; rv.M22 = ptr[5]; rv.M32 = ptr[6]; rv.M42 = ptr[7];
                rv.M13 = ptr[8]; rv.M23 = ptr[9]; rv.M33 = ptr[10]; rv.M43 = ptr[11];
                rv.M14 = ptr[12]; rv.M24 = ptr[13]; rv.M34 = ptr[14]; rv.M44 = ptr[15];
                return rv;
            }
        }


        public event EventHandler<ObservablePropertyEventArgs> OnPropertyChanged
        {
            add
            {
                // Only the first handler, or the first after all were removed, reaches the native
                // side; later ones only join the delegate and the count.
                if(!observerSubscribed)
                {
                    if(observerGuid == Guid.Empty)
                        observerGuid = Guid.NewGuid();

                    observerCallback = Observer;

                    GraphicObserver observer = new GraphicObserver(Graphic_GetGraphicObserver(_object));
                    observer.Subscribe(observerGuid, observerCallback);
                    observerSubscribed = true;
                }
                _OnPropertyChanged += value;
                numEventObservers++;
            }
            remove
            {
                // Removing a handler that was never attached leaves the delegate unchanged, which
                // the comparison below detects.
                EventHandler<ObservablePropertyEventArgs> before = _OnPropertyChanged;
                _OnPropertyChanged -= value;
                // Only a handler that was attached counts down.
                if (_OnPropertyChanged == before)
                    return;
                numEventObservers--;
                // The native subscription ends only when the count reaches zero; the Guid is kept
                // for a later resubscribe.
                if(numEventObservers == 0)
                {
                    if (observerSubscribed)
                    {
                        GraphicObserver observer = new GraphicObserver(Graphic_GetGraphicObserver(_object));
                        observer.Unsubscribe(observerGuid);
                        observerSubscribed = false;
                    }
                }
            }
        }

        private void Observer(ObservableProperty property)
        {
            // A Deletion notice drops the native subscription and is not passed to handlers;
            // clearing the flag keeps a later remove or Dispose from unsubscribing again.
            if(property == ObservableProperty.Deletion)
            {
                if (observerSubscribed)
                {
                    GraphicObserver observer = new GraphicObserver(Graphic_GetGraphicObserver(_object));
                    observer.Unsubscribe(observerGuid);
                    observerSubscribed = false;
                }
                return;
            }
            // Invoke is synchronous, so the notifying thread waits until handlers on the
            // dispatcher thread finish; the null check runs there, after the switch.
            dispatcher.Invoke(() =>
            {
                if (_OnPropertyChanged != null)
                    _OnPropertyChanged(this, new ObservablePropertyEventArgs(property));
            });
        }

        #region IDisposable Support
        // Logic behind implementing disposing (https://stackoverflow.com/questions/49166005/ienumerable-how-to-implement-dispose-to-free-unmanaged-resources)
        private bool disposedValue = false;

        /// <summary>
        /// Does the same for both values of disposing: ends the observer subscription at most once
        /// and leaves the native graphic to its owner.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if(observerSubscribed)
                {
                    GraphicObserver observer = new GraphicObserver(Graphic_GetGraphicObserver(_object));
                    observer.Unsubscribe(observerGuid);
                    observerSubscribed = false;
                }
                disposedValue = true;
            }
        }

        public void Dispose()
        {
            // Do not change this code. Put cleanup code in Dispose(bool disposing) above.
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        #endregion
    }
}
