namespace NanoCAD.Contracts;

/// <summary>
/// The "type" names a contract class is read under, where they are not its own name in snake_case
/// without its number and its Spec or Edit suffix.
/// </summary>
[AttributeUsage(AttributeTargets.Class, Inherited = false)]
public sealed class WireTypeAttribute(params string[] names) : Attribute
{
    public string[] Names { get; } = names;
}
