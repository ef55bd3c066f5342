using EvraNix.Evnotro.Eip;

namespace EvraNix.Evnotro.Tests;

public class ConnectionManagerTests
{
    [Fact]
    public void ForwardOpenAndCloseCarryTheSpecAndKeys()
    {
        var spec = ForwardOpenSpec.ExclusiveOwner();
        byte[] open = ConnectionManager.BuildForwardOpen(spec, 0x11223344, 0x5566, 0x00FF, 0x01020304);
        Assert.Equal(Convert.FromHexString(
            "5402200624010A0E" + "00000000" + "44332211" + "6655" + "FF00" + "04030201" +
            "00" + "000000" + "204E0000" + "2B48" + "204E0000" + "2748" + "01" + "04" + "200424002C962C64"), open);

        byte[] close = ConnectionManager.BuildForwardClose(spec, 0x5566, 0x00FF, 0x01020304);
        Assert.Equal(Convert.FromHexString(
            "4E02200624010A0E" + "6655" + "FF00" + "04030201" + "0400" + "200424002C962C64"), close);
    }

    [Fact]
    public void ForwardOpenReplyIsParsedAndAShortOneRefused()
    {
        byte[] reply = Convert.FromHexString(
            "78563412" + "44332211" + "6655" + "FF00" + "04030201" + "204E0000" + "409C0000" + "0000");
        var result = ConnectionManager.ParseForwardOpenReply(reply, null);
        Assert.Equal(new ForwardOpenResult(0x12345678, 0x11223344, 0x5566, 0xFF, 0x01020304, 20_000, 40_000, null), result);
        Assert.Throws<InvalidOperationException>(() => ConnectionManager.ParseForwardOpenReply(reply.AsSpan(0, 25), null));
    }

    [Fact]
    public void DeclaredSizesAndMultiplierFollowTheSpec()
    {
        var spec = ForwardOpenSpec.ExclusiveOwner() with { TimeoutMultiplierCode = 3 };
        Assert.Equal((43, 39, 32), (spec.OtDeclaredSize, spec.ToDeclaredSize, spec.TimeoutMultiplier));
        var inputOnly = ForwardOpenSpec.InputOnly();
        Assert.Equal((2, "20 04 24 00 2C 03 2C 64"), (inputOnly.OtDeclaredSize, inputOnly.PathText));
    }
}
