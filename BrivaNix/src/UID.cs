/*
 * Wraps a ulong identifier. Implicit conversions in both directions let UID and ulong be used
 * interchangeably, and ToString prints the number. A default UID holds zero.
 */
namespace BrivaNix
{
    public struct UID
    {
        private ulong uid;
        private UID(ulong value)
        {
            this.uid = value;
        }
        public static implicit operator UID(ulong value)
        {
            return new UID(value);
        }
        public static implicit operator ulong(UID uid)
        {
            return uid.uid;
        }
        public override string ToString()
        {
            return uid.ToString();
        }
    }
}
