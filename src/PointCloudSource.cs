using System.Buffers.Binary;
using System.Globalization;
using System.Security.Cryptography;
using Teigha.Geometry;

namespace NanoCADBridge;

/// <summary>
/// The points of a cloud's source file and a digest that names a point sequence, so what a read
/// used can be compared with the entity and the file afterwards.
/// </summary>
internal static class PointCloudSource
{
    /// <summary>SHA-256 of the coordinates in order, as uppercase hexadecimal.</summary>
    public static string Digest(IReadOnlyList<Point3d> points)
    {
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        Span<byte> buffer = stackalloc byte[24];
        foreach (var p in points)
        {
            BinaryPrimitives.WriteDoubleLittleEndian(buffer, p.X);
            BinaryPrimitives.WriteDoubleLittleEndian(buffer[8..], p.Y);
            BinaryPrimitives.WriteDoubleLittleEndian(buffer[16..], p.Z);
            hash.AppendData(buffer);
        }
        return Convert.ToHexString(hash.GetHashAndReset());
    }

    /// <summary>The points of a plain points file (one "x y z" line per point, blank lines skipped), or null when a line is not three finite numbers.</summary>
    public static Point3d[]? ReadFile(string path)
    {
        var points = new List<Point3d>();
        foreach (var line in File.ReadLines(path))
        {
            var parts = line.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 0) continue;
            var xyz = parts.Select(part => double.TryParse(part, NumberStyles.Float, CultureInfo.InvariantCulture, out var value) ? value : double.NaN).ToArray();
            if (xyz.Length != 3 || !xyz.All(double.IsFinite)) return null;
            points.Add(new Point3d(xyz));
        }
        return points.ToArray();
    }
}
