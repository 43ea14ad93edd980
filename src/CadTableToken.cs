using NanoCAD.Contracts;
using Teigha.DatabaseServices;

namespace NanoCADBridge;

/// <summary>The table token a client quotes to edit a table it has read.</summary>
internal static class CadTableToken
{
    internal static void Require(Table table, CadTableEditingReader.Snapshot current, string token, string operation, Action cancel)
    {
        cancel();
        if (!string.Equals(token, current.Token, StringComparison.OrdinalIgnoreCase))
            throw new DomainException("STALE_TOPOLOGY", "The table changed since its token was read; read the table again.", false,
                new { handle = table.Handle.ToString(), operation });
    }
}
