using System;
using System.Diagnostics;
using System.Globalization;
using System.Linq;

namespace FENVOTRO.Util {
  /// <summary>
  /// An angle value.
  /// </summary>
  [DebuggerDisplay("{_degrees}°")]
  public struct Angle : IEquatable<Angle>, IComparable<Angle> {
    /// <summary>
    /// Stored in degrees only. Radians are recomputed on every read, so FromRadians followed by
    /// Radians may differ in the last bits.
    /// </summary>
    private double _degrees;

    /// <summary>
    /// Get angle from raw data.
    /// </summary>
    Angle(double degrees) {
      _degrees = degrees;
    }

    /// <summary>
    /// Zero angle.
    /// </summary>
    public static readonly Angle Zero = Angle.FromDegrees(0.0);

    /// <summary>
    /// Full angle (360°).
    /// </summary>
    public static readonly Angle Full = Angle.FromDegrees(360.0);

    /// <summary>
    /// Half angle (180°).
    /// </summary>
    public static readonly Angle Half = Angle.FromDegrees(180.0);

    /// <summary>
    /// Quarter angle (90°).
    /// </summary>
    public static readonly Angle Quarter = Angle.FromDegrees(90.0);

    /// <summary>
    /// Eighth angle (45°).
    /// </summary>
    public static readonly Angle Eighth = Angle.FromDegrees(45.0);

    /// <summary>
    /// Minimum angle. This is a very small angle.
    /// </summary>
    public static readonly Angle MinValue = Angle.FromDegrees(double.MinValue);

    /// <summary>
    /// Maximum angle. This is a very large angle.
    /// </summary>
    public static readonly Angle MaxValue = Angle.FromDegrees(double.MaxValue);

    /// <summary>
    /// Get value in degrees.
    /// </summary>
    public double Degrees {
      get { return _degrees; }
    }

    /// <summary>
    /// Get value in radians.
    /// </summary>
    public double Radians {
      // Example: 180 degrees gives Math.PI.
      get { return Deg2Rad(_degrees); }
    }

    /// <summary>
    /// Create angle value in degrees.
    /// </summary>
    public static Angle FromDegrees(double degrees) {
      return new Angle(degrees);
    }

    /// <summary>
    /// Create angle value in radians.
    /// </summary>
    public static Angle FromRadians(double radians) {
      return new Angle(Rad2Deg(radians));
    }

    /// <summary>
    /// Convert radians to degrees.
    /// </summary>
    public static double Rad2Deg(double radians) {
      return radians * 180.0 / Math.PI;
    }

    /// <summary>
    /// Convert degrees to radians.
    /// </summary>
    public static double Deg2Rad(double degrees) {
      return degrees * Math.PI / 180.0;
    }

    /// <summary>
    /// Returns true if this angle is zero.
    /// </summary>
    public bool IsZero {
      // Equality goes through double.CompareTo, so -0.0 also counts as zero.
      get { return this == Angle.Zero; }
    }

    /// <summary>
    /// Returns this angle's absolute value.
    /// </summary>
    public Angle Abs {
      get { return Angle.FromDegrees(Math.Abs(_degrees)); }
    }

    /// <summary>
    /// Return this angle, wrapped to [0, 360).
    /// </summary>
    public Angle Wrapped {
      // The first % keeps the sign of the input, so 360 is added and % is applied again. Example:
      // -30 gives (-30 + 360) % 360 = 330, and 725 gives (5 + 360) % 360 = 5.
      get { return Angle.FromDegrees((_degrees % 360.0 + 360.0) % 360.0); }
    }

    /// <summary>
    /// Returns the sign of this angle.
    /// </summary>
    public int Sign {
      get { return Math.Sign(_degrees); }
    }

    /// <summary>
    /// Return this angle's dffference from the provided.
    /// </summary>
    public Angle AbsDiff(Angle other) {
      // No wrapping is done: 350 and 10 give 340, not 20.
      return Angle.FromDegrees(Math.Abs(other.Degrees - _degrees));
    }

    /// <summary>
    /// Get the maximum of the provided angles.
    /// </summary>
    public static Angle Max(params Angle[] angles) {
      // Uses this type's IComparable. An empty array throws InvalidOperationException.
      return angles.Max();
    }

    /// <summary>
    /// Get the minimum of the provided angles.
    /// </summary>
    public static Angle Min(params Angle[] angles) {
      return angles.Min();
    }

    /// <summary>
    /// Get the larger angle from the provided. The comparison is
    /// based on the angles' absolute values.
    /// </summary>
    public static Angle AbsMax(Angle a, Angle b) {
      // Keeps the sign of the winner, so AbsMax(-90, 45) returns -90. On equal magnitudes b is
      // returned.
      return a.Abs > b.Abs ? a : b;
    }

    /// <summary>
    /// Get the smaller angle from the provided. The comparison is
    /// based on the angles' absolute values.
    /// </summary>
    public static Angle AbsMin(Angle a, Angle b) {
      // Equal magnitudes also return b.
      return a.Abs < b.Abs ? a : b;
    }

    /// <summary>
    /// Compare to another angle.
    /// </summary>
    public int CompareTo(Angle other) {
      // double.CompareTo orders NaN below every number and equal to itself, so every operator here
      // treats NaN == NaN as true.
      return _degrees.CompareTo(other._degrees);
    }

    /// <summary>
    /// Format this value as degrees.
    /// </summary>
    public override string ToString() {
      return _degrees.ToString();
    }

    /// <summary>
    /// Format this value as degrees with the provided culture and format string.
    /// </summary>
    public string ToString(string formatString, CultureInfo cultureInfo) {
      return _degrees.ToString(formatString, cultureInfo);
    }

    /// <summary>
    /// Check for equality with the provided angle.
    /// </summary>
    public bool Equals(Angle other) {
      return CompareTo(other) == 0;
    }

    /// <summary>
    /// Check for equality with the provided object.
    /// </summary>
    public override bool Equals(object other) {
      // Boxed values of any other type, a plain double included, are never equal.
      if (other == null || GetType() != other.GetType()) return false;
      return CompareTo((Angle)other) == 0;
    }

    /// <summary>
    /// Returns the hash code of this value.
    /// </summary>
    public override int GetHashCode() {
      return _degrees.GetHashCode();
    }

    /// <summary>
    /// Check if the given values are equal.
    /// </summary>
    public static bool operator ==(Angle x, Angle y) {
      return x.CompareTo(y) == 0;
    }

    /// <summary>
    /// Check if the given values are not equal.
    /// </summary>
    public static bool operator !=(Angle x, Angle y) {
      return !(x == y);
    }

    /// <summary>
    /// Check if x is greater than y.
    /// </summary>
    public static bool operator >(Angle x, Angle y) {
      return x.CompareTo(y) == 1;
    }

    /// <summary>
    /// Check if x is less than y.
    /// </summary>
    public static bool operator <(Angle x, Angle y) {
      return x.CompareTo(y) == -1;
    }

    /// <summary>
    /// Check if x is greater than or equal to y.
    /// </summary>
    public static bool operator >=(Angle x, Angle y) {
      return x.CompareTo(y) >= 0;
    }

    /// <summary>
    /// Check if x is less than or equal to y.
    /// </summary>
    public static bool operator <=(Angle x, Angle y) {
      return x.CompareTo(y) <= 0;
    }

    /// <summary>
    /// Binary sum of two Angles.
    /// </summary>
    public static Angle operator +(Angle x, Angle y) {
      // Results are not wrapped. MaxValue + MaxValue gives positive infinity.
      return new Angle(x._degrees + y._degrees);
    }

    /// <summary>
    /// Binary subtraction of two Angles.
    /// </summary>
    public static Angle operator -(Angle x, Angle y) {
      return new Angle(x._degrees - y._degrees);
    }

    /// <summary>
    /// Unary negation
    /// </summary>
    public static Angle operator -(Angle a) {
      return new Angle(-a._degrees);
    }

    /// <summary>
    /// Multiply an Angle by a Double
    /// </summary>
    public static Angle operator *(Angle a, double x) {
      return new Angle(a._degrees * x);
    }

    /// <summary>
    /// Multiply an Angle by a Double
    /// </summary>
    public static Angle operator *(double x, Angle a) {
      return new Angle(a._degrees * x);
    }

    /// <summary>
    /// Divide an Angle by another
    /// </summary>
    public static double operator /(Angle x, Angle y) {
      // Returns a plain ratio, e.g. 90 / 45 = 2. Dividing by Zero gives infinity, or NaN for Zero
      // / Zero.
      return x._degrees / y._degrees;
    }

    /// <summary>
    /// Divide an Angle by a Double
    /// </summary>
    public static Angle operator /(Angle a, double x) {
      return new Angle(a._degrees / x);
    }
  }
}
