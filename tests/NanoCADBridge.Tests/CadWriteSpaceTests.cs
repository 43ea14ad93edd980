/*
 * Checks that CadWriteSpace.Resolve hands back a block table record only for the space now active.
 * In a new drawing "model" resolves to the model space record and "paper" throws a DomainException
 * with code OUT_OF_SCOPE. Once the current layout is set to Layout1, the two swap, and the paper
 * record is a layout block.
 */
using NanoCAD.Contracts;
using Teigha.DatabaseServices;
using Xunit;

namespace NanoCADBridge.Tests;

public sealed class CadWriteSpaceTests
{
    [Fact]
    public void ResolvesOnlyTheActiveSpace()
    {
        using var drawing = new Drawing();
        var db = drawing.Database;
        using var tr = db.TransactionManager.StartTransaction();
        var model = ((BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead))[BlockTableRecord.ModelSpace];

        Assert.Equal(model, CadWriteSpace.Resolve(db, tr, "model"));
        Assert.Equal("OUT_OF_SCOPE", Assert.Throws<DomainException>(() => CadWriteSpace.Resolve(db, tr, "paper")).Error.code);

        // The active space is switched through the static LayoutManager.Current, not through the
        // transaction, and Resolve reads the change in the same transaction tr.
        LayoutManager.Current.CurrentLayout = "Layout1";
        var paper = CadWriteSpace.Resolve(db, tr, "paper");
        Assert.NotEqual(model, paper);
        Assert.True(((BlockTableRecord)tr.GetObject(paper, OpenMode.ForRead)).IsLayout);
        Assert.Equal("OUT_OF_SCOPE", Assert.Throws<DomainException>(() => CadWriteSpace.Resolve(db, tr, "model")).Error.code);
    }
}
