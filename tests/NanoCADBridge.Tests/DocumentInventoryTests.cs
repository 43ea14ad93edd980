using System.Text.Json;
using NanoCAD.Contracts;
using Teigha.DatabaseServices;
using Xunit;

namespace NanoCADBridge.Tests;

public sealed class DocumentInventoryTests
{
    static JsonElement Fingerprint(Drawing drawing)
    {
        using var tr = drawing.Database.TransactionManager.StartTransaction();
        var model = (BlockTableRecord)tr.GetObject(((BlockTable)tr.GetObject(drawing.Database.BlockTableId, OpenMode.ForRead))[BlockTableRecord.ModelSpace], OpenMode.ForRead);
        return Wire.Element(DocumentInventory.Fingerprint(model));
    }

    [Fact]
    public void FingerprintCountsLiveObjectsAndFollowsTheirOrder()
    {
        using var drawing = new Drawing();
        var empty = Fingerprint(drawing);
        Assert.Equal(0, empty.GetProperty("count").GetInt64());

        var first = drawing.Line(0);
        var second = drawing.Line(20);
        var both = Fingerprint(drawing);
        Assert.Equal(2, both.GetProperty("count").GetInt64());
        Assert.Matches("^[0-9A-F]{64}$", both.GetProperty("sha256").GetString());

        // The same handles hashed in the other order give another digest.
        var reversed = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(
            new[] { second, first }.SelectMany(id => BitConverter.GetBytes(id.Handle.Value)).ToArray()));
        Assert.NotEqual(reversed, both.GetProperty("sha256").GetString());
        var inOrder = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(
            new[] { first, second }.SelectMany(id => BitConverter.GetBytes(id.Handle.Value)).ToArray()));
        Assert.Equal(inOrder, both.GetProperty("sha256").GetString());

        using (var tr = drawing.Database.TransactionManager.StartTransaction())
        {
            tr.GetObject(second, OpenMode.ForWrite).Erase();
            tr.Commit();
        }
        var afterErase = Fingerprint(drawing);
        Assert.Equal(1, afterErase.GetProperty("count").GetInt64());
    }
}
