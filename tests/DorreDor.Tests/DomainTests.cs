using DorreDor.Domain.Devices;
using DorreDor.Domain.Sessions;

namespace DorreDor.Tests;

public sealed class DomainTests
{
    [Fact]
    public void DeviceIdParsesAndNormalises()
    {
        Assert.True(DeviceId.TryParse(" r1-ab12-cd34-ef56 ", out var deviceId));
        Assert.Equal("R1-AB12-CD34-EF56", deviceId.Value);
        Assert.Equal(deviceId, new DeviceId("R1-AB12-CD34-EF56"));
    }

    [Theory]
    [InlineData(null)]
    [InlineData("")]
    [InlineData("R1-AB12-CD34-EF5")]
    [InlineData("R1-AB12-CD34-EF567")]
    [InlineData("R2-AB12-CD34-EF56")]
    [InlineData("R1-AB12CCD34-EF56")]
    [InlineData("R1-AB12-CD34EEF56")]
    [InlineData("R1-AB_2-CD34-EF56")]
    [InlineData("R1-ÄB12-CD34-EF56")]
    public void DeviceIdRefusesBadForms(string? value)
    {
        Assert.False(DeviceId.TryParse(value, out var deviceId));
        Assert.Null(deviceId.Value);
        Assert.ThrowsAny<ArgumentException>(() => new DeviceId(value!));
    }

    [Fact]
    public void SessionRequestIdsAreDistinct() =>
        Assert.NotEqual(SessionRequestId.New(), SessionRequestId.New());
}
