using System.Globalization;
using ObjCRuntime;

// Does the macOS runtime's part for the generated registrar: looks up each type id, maps the type back to its
// id, and constructs a wrapper for the native handle given as the first argument (hex, default 0x1000).
var handle = new NativeHandle((IntPtr)long.Parse(args.Length > 0 ? args[0].Replace("0x", "") : "1000", NumberStyles.HexNumber));
IManagedRegistrar registrar = new __Registrar__();
for (uint id = 0; ; id++)
{
    var typeHandle = registrar.LookupType(id);
    // Ids past the last one answer the type of id 0, whose id then doesn't round-trip.
    if (registrar.LookupTypeId(typeHandle) != id) break;
    var type = Type.GetTypeFromHandle(typeHandle)!;
    var wrapper = registrar.ConstructNSObject(typeHandle, handle);
    Console.WriteLine($"{id,3} {type.FullName} -> {(wrapper == null ? "no wrapper" : $"{wrapper.GetType().Name}({wrapper.Handle})")}");
}
Console.WriteLine($"unmanaged function 0: {registrar.LookupUnmanagedFunction("callback", 0)}");
