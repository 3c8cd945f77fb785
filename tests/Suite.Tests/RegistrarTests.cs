/*
 * Checks the registrar's type table: ids 0 through 125 map to type handles and back, id 126
 * resolves to ColorWindowDelegate, and a type outside the table reports uint.MaxValue. It also
 * checks that constructed wrappers keep the native handle passed in, that some types yield null
 * instead, and that an unknown unmanaged function gives -1.
 */
using ObjCRuntime;
using Xunit;

namespace Suite.Tests;

public class RegistrarTests
{
    private readonly IManagedRegistrar _registrar = new __Registrar__();

    [Fact]
    public void TypesRoundTripAndWrappersKeepTheirHandle()
    {
        for (uint id = 0; id <= 125; id++)
            Assert.Equal(id, _registrar.LookupTypeId(_registrar.LookupType(id)));
        Assert.Equal(typeof(Eto.Mac.Forms.ColorWindowDelegate).TypeHandle, _registrar.LookupType(126));
        Assert.Equal(uint.MaxValue, _registrar.LookupTypeId(typeof(string).TypeHandle));

        var handle = new NativeHandle(0x5150);
        var window = _registrar.ConstructNSObject(typeof(Eto.Mac.Forms.EtoWindow).TypeHandle, handle);
        Assert.IsType<Eto.Mac.Forms.EtoWindow>(window);
        Assert.Equal(handle, window.Handle);
        Assert.Equal((IntPtr)0x5150, (IntPtr)_registrar.ConstructNSObject(typeof(Eto.Mac.Forms.Controls.EtoButton).TypeHandle, handle)!.Handle);
        // AppDelegate, and EtoWindow through ConstructINativeObject, are expected to give null
        // rather than throw.
        Assert.Null(_registrar.ConstructNSObject(typeof(Eto.Mac.AppDelegate).TypeHandle, handle));
        Assert.Null(_registrar.ConstructINativeObject(typeof(Eto.Mac.Forms.EtoWindow).TypeHandle, handle, true));
        Assert.Equal(-1, _registrar.LookupUnmanagedFunction("sym", 437));
    }
}
