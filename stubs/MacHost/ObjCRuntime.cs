// Stand-in for the macOS runtime types (ObjCRuntime) that the generated registrar of part 006 names.
// These machines have no macOS runtime; this holds only the types the registrar uses.
using System;
using System.Collections.Generic;

namespace ObjCRuntime
{
    /// <summary>A native object pointer.</summary>
    public readonly struct NativeHandle : IEquatable<NativeHandle>
    {
        private readonly IntPtr _handle;

        public NativeHandle(IntPtr handle) { _handle = handle; }

        public static implicit operator NativeHandle(IntPtr handle) => new(handle);
        public static implicit operator IntPtr(NativeHandle handle) => handle._handle;

        public bool Equals(NativeHandle other) => _handle == other._handle;
        public override bool Equals(object? obj) => obj is NativeHandle other && Equals(other);
        public override int GetHashCode() => _handle.GetHashCode();
        public override string ToString() => "0x" + _handle.ToString("x");
    }

    /// <summary>A managed wrapper of a native object.</summary>
    public interface INativeObject
    {
        NativeHandle Handle { get; }
    }

    /// <summary>The common base of the Eto.Mac stand-in types: keeps the native handle it wraps.</summary>
    public abstract class NativeObjectBase : INativeObject
    {
        protected NativeObjectBase(NativeHandle handle = default) { Handle = handle; }

        public NativeHandle Handle { get; }
    }

    /// <summary>What the runtime asks of an application's generated registrar.</summary>
    public interface IManagedRegistrar
    {
        nint LookupUnmanagedFunction(string symbol, int id);
        RuntimeTypeHandle LookupType(uint id);
        uint LookupTypeId(RuntimeTypeHandle handle);
        void RegisterWrapperTypes(Dictionary<RuntimeTypeHandle, RuntimeTypeHandle> type);
        INativeObject? ConstructNSObject(RuntimeTypeHandle typeHandle, NativeHandle nativeHandle);
        INativeObject? ConstructINativeObject(RuntimeTypeHandle typeHandle, NativeHandle nativeHandle, bool owns);
    }
}
