using System;

namespace BrivaNix
{
    /// <summary>
    /// Names the property of a graphic that changed.
    /// </summary>
    public class ObservablePropertyEventArgs : EventArgs
    {
        public ObservablePropertyEventArgs(ObservableProperty property)
        {
            Property = property;
        }

        public ObservableProperty Property { get; }
    }
}
