namespace VelbeTec.Sdk.Tests;

public class SmokeTests
{
    [Fact]
    public void Builds() => Assert.NotNull(typeof(Platform));
}
