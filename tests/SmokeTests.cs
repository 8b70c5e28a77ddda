using Xunit;

namespace VRisingVR.Tests;

public class SmokeTests
{
    [Fact]
    public void LoadsAndRuns()
    {
        Harness.Fresh();
        Harness.World();
        Assert.True(Host.Headset.State.LeftSubmits > 0);
    }
}
