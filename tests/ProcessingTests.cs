using System;
using System.Drawing;
using BrivaNix;
using FENVOTRO.Util.Primitives;
using Xunit;

public class ProcessingTests
{
    private static Bitmap Filled(Color colour)
    {
        var bitmap = new Bitmap(40, 30);
        using (var g = Graphics.FromImage(bitmap))
        {
            g.Clear(colour);
        }
        return bitmap;
    }

    /// <summary>
    /// Laser 1's points at (10, 10), laser 2's at (30, 20); which lasers show, and in which colour,
    /// follows the images given.
    /// </summary>
    [Theory]
    [InlineData(false, true, false, "FF0000", "808080")]
    [InlineData(true, false, false, "FF0000", "00FF00")]
    [InlineData(true, true, false, "FF00C8", "00FF00")]
    [InlineData(true, true, true, "FF00C8", "00FFC8")]
    public void LaserOverlayDrawsEachLaserFromItsImages(bool laserB, bool alternateA, bool alternateB, string atA, string atB)
    {
        Bitmap image = Filled(Color.Gray);
        var pointsA = new[] { new Position2D(10, 10), null, new Position2D(-5, 3) };
        var pointsB = new[] { new Position2D(30.2f, 19.8f) };
        LaserVisualizer.DrawPoints(image, pointsA, Filled(Color.Red), pointsB,
            laserB ? Filled(Color.Lime) : null, alternateA ? Filled(Color.FromArgb(0, 0, 200)) : null,
            alternateB ? Filled(Color.FromArgb(0, 0, 200)) : null);

        Func<int, int, string> at = (x, y) => (image.GetPixel(x, y).ToArgb() & 0xFFFFFF).ToString("X6");
        Assert.Equal(atA, at(10, 10));
        Assert.Equal(atA, at(11, 9));
        Assert.Equal(atB, at(30, 20));
        Assert.Equal("808080", at(12, 10));
        Assert.Equal("808080", at(0, 3));
    }
}
