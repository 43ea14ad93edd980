/*
 * Checks how the per-document state object from DocumentRegistry counts change. Its Revision
 * advances on committed edits, on finished commands (failed ones included) and on context changes
 * such as opening another drawing or setting DBMOD to a nonzero value. SelectionRevision advances
 * only when the selection changes. Every assertion compares against a snapshot taken just before,
 * so only change versus no change is tested, never a specific value. Disposing a state stops its
 * counting, and the registry gives one state per open document until the host closes it.
 */
using HostMgd.ApplicationServices;
using Teigha.DatabaseServices;
using Xunit;

namespace NanoCADBridge.Tests;

public sealed class DocumentStateTests
{
    [Fact]
    public void EditsAdvanceTheRevisionAndSelectionOnlyTheSelectionRevision()
    {
        // The drawing is declared before the registry, so the registry is disposed before the
        // drawing is closed.
        using var drawing = new Drawing();
        using var registry = new DocumentRegistry();
        var state = registry.Get(drawing.Document);
        var (revision, selection) = (state.Revision, state.SelectionRevision);

        var line = drawing.Line();
        Assert.NotEqual(revision, state.Revision);
        Assert.Equal(selection, state.SelectionRevision);

        revision = state.Revision;
        // Revision was captured again just above, so this checks that a selection change leaves it
        // alone while the selection counter moves.
        drawing.Document.Editor.SetImpliedSelection(new[] { line });
        Assert.Equal(revision, state.Revision);
        Assert.NotEqual(selection, state.SelectionRevision);

        // A command that fails still counts as a finished command.
        Assert.Throws<InvalidOperationException>(() => drawing.Document.RunCommand("MOVE", () => throw new InvalidOperationException()));
        Assert.NotEqual(revision, state.Revision);

        // An edit rolled back leaves the revision alone; the same edit committed advances it.
        revision = state.Revision;
        // The transaction is disposed without Commit, so the colour change is rolled back and
        // Revision must not move.
        using (var tr = drawing.Database.TransactionManager.StartTransaction())
            ((Entity)tr.GetObject(line, OpenMode.ForWrite)).ColorIndex = 1;
        Assert.Equal(revision, state.Revision);
        using (var tr = drawing.Database.TransactionManager.StartTransaction())
        {
            ((Entity)tr.GetObject(line, OpenMode.ForWrite)).ColorIndex = 1;
            tr.Commit();
        }
        Assert.NotEqual(revision, state.Revision);
    }

    [Fact]
    public void ContextChangesAdvanceEveryRevision()
    {
        using var first = new Drawing();
        using var registry = new DocumentRegistry();
        var state = registry.Get(first.Document);
        var revision = state.Revision;
        // Opening a second drawing moves the first drawing's Revision even though nothing in the
        // first drawing was edited.
        using var second = new Drawing();
        Assert.NotEqual(revision, state.Revision);

        revision = state.Revision;
        // Clearing DBMOD does not move Revision but setting it to 1 does; the last call clears it
        // again so the flag is left at 0.
        Application.SetSystemVariable("DBMOD", (short)0);
        Assert.Equal(revision, state.Revision);
        Application.SetSystemVariable("DBMOD", (short)1);
        Assert.NotEqual(revision, state.Revision);
        Application.SetSystemVariable("DBMOD", (short)0);
    }

    [Fact]
    public void DisposedStateStopsCounting()
    {
        using var drawing = new Drawing();
        // The state is built directly with its own ContextEpoch rather than through a registry,
        // then disposed before any change is made.
        var state = new DocumentState(drawing.Document, new ContextEpoch());
        state.Dispose();
        var revision = state.Revision;
        drawing.Line();
        drawing.Document.Editor.SetImpliedSelection(Array.Empty<ObjectId>());
        Assert.Equal(revision, state.Revision);
    }

    [Fact]
    public void RegistryKeepsOneStatePerDocumentUntilTheHostClosesIt()
    {
        // There is no using here, because the test closes the drawing partway through to see the
        // registry report it closed.
        var drawing = new Drawing();
        using var registry = new DocumentRegistry();
        var state = registry.Get(drawing.Document);
        Assert.Same(state, registry.Get(drawing.Document));
        Assert.True(registry.IsOpen(state.Id));

        drawing.Dispose();
        Assert.False(registry.IsOpen(state.Id));
        using var other = new Drawing();
        // A document opened after the close gets a different Id, and its state is reported open.
        Assert.NotEqual(state.Id, registry.Get(other.Document).Id);
        Assert.True(registry.IsOpen(registry.Get(other.Document).Id));
    }
}
