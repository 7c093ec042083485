using System.Security.Cryptography;
using DorreDor.Application.Input;
using DorreDor.Infrastructure.Windows.Devices;
using DorreDor.Infrastructure.Windows.Input;

namespace DorreDor.Tests;

public sealed class IdentityAndInputTests
{
    [Fact]
    public void IdentityKeySignsAndItsPublicKeyVerifies()
    {
        var identity = new EcdsaDeviceIdentityFactory().Create();
        using var privateKey = ECDsa.Create();
        privateKey.ImportPkcs8PrivateKey(identity.PrivateKey, out _);
        using var publicKey = ECDsa.Create();
        publicKey.ImportSubjectPublicKeyInfo(Convert.FromBase64String(identity.PublicIdentityKey), out _);

        var signature = privateKey.SignData("relay"u8, HashAlgorithmName.SHA256);

        Assert.Equal(256, publicKey.KeySize);
        Assert.True(publicKey.VerifyData("relay"u8, signature, HashAlgorithmName.SHA256));
        Assert.NotEqual(identity.PublicIdentityKey, new EcdsaDeviceIdentityFactory().Create().PublicIdentityKey);
    }

    [Fact]
    public void PointerMovesMapToAbsoluteVirtualDesktopCoordinates()
    {
        var input = WindowsRemoteInputInjector.CreateInput(new RemoteInputEvent(RemoteInputEventKind.PointerMove, 0.5, 2));

        Assert.Equal(0u, input.Type);
        Assert.Equal((32768, 65535, 0xC001u), (input.Data.Mouse.X, input.Data.Mouse.Y, input.Data.Mouse.Flags));
    }

    [Theory]
    [InlineData(RemoteInputEventKind.LeftButtonDown, 0x02u)]
    [InlineData(RemoteInputEventKind.LeftButtonUp, 0x04u)]
    [InlineData(RemoteInputEventKind.RightButtonDown, 0x08u)]
    [InlineData(RemoteInputEventKind.RightButtonUp, 0x10u)]
    [InlineData(RemoteInputEventKind.MiddleButtonDown, 0x20u)]
    [InlineData(RemoteInputEventKind.MiddleButtonUp, 0x40u)]
    public void ButtonsMapToTheirMouseFlags(RemoteInputEventKind kind, uint flags)
    {
        var input = WindowsRemoteInputInjector.CreateInput(new RemoteInputEvent(kind));

        Assert.Equal((0u, flags), (input.Type, input.Data.Mouse.Flags));
    }

    [Theory]
    [InlineData(RemoteInputEventKind.KeyDown, 0u)]
    [InlineData(RemoteInputEventKind.KeyUp, 2u)]
    public void KeysMapToKeyboardInputByVirtualKey(RemoteInputEventKind kind, uint flags)
    {
        var input = WindowsRemoteInputInjector.CreateInput(new RemoteInputEvent(kind, VirtualKey: 0x41));

        Assert.Equal((1u, (ushort)0x41, flags), (input.Type, input.Data.Keyboard.VirtualKey, input.Data.Keyboard.Flags));
    }
}
