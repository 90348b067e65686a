using JetTrack.Models;
using JetTrack.Recording;
using Xunit;

namespace JetTrack.Tests;

public class RecorderTests
{
    [Fact]
    public void Placeholder() => Assert.True(new SimSnapshot { Engine1FuelValveRaw = 1 }.Engine1FuelValveOpen);
}
