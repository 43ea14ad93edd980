namespace NanoCADBridge;

/// <summary>Erases the named entities.</summary>
internal sealed class EraseSpec : EditSpec
{
    public EraseSpec() { }
    public EraseSpec(string[] handles) { Handles = handles; }
}
