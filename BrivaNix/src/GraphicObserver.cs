using System;
using System.Runtime.InteropServices;

namespace BrivaNix
{
    /// <summary>
    /// Wraps a graphic's native observer, which calls each subscribed callback with the property
    /// that a change names. The caller keeps the callback delegate alive while it is subscribed.
    /// </summary>
    public class GraphicObserver : SharedObject
    {
        public delegate void ObserverCallback(ObservableProperty property);

        [DllImport("BevelComponents.dll")]
        private static extern void GraphicObserver_Subscribe(IntPtr observer, string id, ObserverCallback callback);

        [DllImport("BevelComponents.dll")]
        private static extern void GraphicObserver_Unsubscribe(IntPtr observer, string id);

        public GraphicObserver(IntPtr observer) : base(observer)
        {
        }

        public void Subscribe(Guid id, ObserverCallback callback) => GraphicObserver_Subscribe(_object, id.ToString(), callback);

        public void Unsubscribe(Guid id) => GraphicObserver_Unsubscribe(_object, id.ToString());
    }
}
