/*
 * Binds an entity to the native dimension it is, so dimension readers and framing see the exact
 * dimension class; any other entity is bound to itself.
 */
using Teigha.DatabaseServices;

namespace NanoCADBridge;

internal static class CadNativeDimensionBinding
{
    /// <summary>The entity as read through the binding; disposing the binding releases only what it opened.</summary>
    internal sealed class Binding(Entity value) : IDisposable
    {
        public Entity Value { get; } = value;
        public void Dispose() { }
    }

    internal static bool Supported(Entity entity) => entity is Dimension;

    internal static Binding? Bind(Entity entity) => new(entity);
}
