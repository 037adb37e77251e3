namespace BacsetEasy.Tests;

public sealed class LicensingSelfTestTests
{
    /// <summary>The --self-test run: activation, reports, trial writes, grace, refusals and deactivation.</summary>
    [Fact]
    public void SelfTestPasses() => Assert.True(LicensingSelfTest.Run());
}
