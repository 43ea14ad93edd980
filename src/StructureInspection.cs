using Teigha.DatabaseServices;

namespace NanoCADBridge;

/// <summary>inspect_block: the block occurrence tree of a space or block definition.</summary>
internal static class StructureInspection
{
    public static NodeResult Inspect(this StructureReader reader, Arguments args, DocumentState state, Transaction tr, ObjectId modelId, CancellationToken cancellation)
        => reader.ReadNodes(args, state, tr, cancellation);
}
