using System.Diagnostics;
using Xunit;

public class LinkRouterTests
{
    [Fact]
    public void IdentityPrintsTheStartTicksOfTheProcess()
    {
        using (var box = new Sandbox())
        using (var self = Process.GetCurrentProcess())
        {
            var result = box.Run(Sandbox.Built("AlsaRio.exe"), "--identity", self.Id.ToString());
            Assert.Equal(0, result.Code);
            // Mono estimates start times anew in each process from a coarse boot clock, so the two
            // readings may differ by a few milliseconds.
            Assert.InRange(long.Parse(result.Output) - self.StartTime.ToUniversalTime().Ticks, -100000, 100000);
        }
    }
}
