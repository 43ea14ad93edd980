// Stands in for nanoCAD's managed API (Teigha.Runtime): nanoCAD is not on these machines.
namespace Teigha.Runtime
{
    public enum ErrorStatus { OK, NullObjectId, InvalidInput, WasErased, NotOpenForWrite, KeyNotFound, DuplicateKey, LockViolation, WrongObjectType, NotApplicable, InvalidIndex, GeneralModelingFailure, NotInDatabase, OnLockedLayer }

    public class Exception : System.Exception
    {
        public Exception(ErrorStatus status) : base(status.ToString()) { ErrorStatus = status; }
        public Exception(ErrorStatus status, string message) : base(message) { ErrorStatus = status; }
        public ErrorStatus ErrorStatus { get; }
    }

    /// <summary>Runtime class of a database object: its managed name and its DXF name.</summary>
    public sealed class RXClass
    {
        internal RXClass(Type type) { Name = type.Name; DxfName = DatabaseServices.DBObject.DxfNameOf(type); }
        public string Name { get; }
        public string DxfName { get; }
        public static RXClass GetClass(Type type) => new(type);
    }

    public abstract class DisposableWrapper : IDisposable
    {
        public IntPtr UnmanagedObject { get; private set; } = new(Interlocked.Increment(ref _next));
        internal void NewPointer() => UnmanagedObject = new(Interlocked.Increment(ref _next));
        static long _next;
        public bool IsDisposed { get; private set; }
        public virtual void Dispose() { IsDisposed = true; GC.SuppressFinalize(this); }
    }
}

namespace Teigha.Runtime
{
    /// <summary>A plug-in's entry point: the host calls Initialize after loading it and Terminate before unloading.</summary>
    public interface IExtensionApplication
    {
        void Initialize();
        void Terminate();
    }

    /// <summary>Names the plug-in assembly's IExtensionApplication type.</summary>
    [AttributeUsage(AttributeTargets.Assembly)]
    public sealed class ExtensionApplicationAttribute : Attribute
    {
        public ExtensionApplicationAttribute(Type type) { Type = type; }
        public Type Type { get; }
    }
}
