/*
 * Checks the FM demodulator's phase step between samples and the AM demodulator's envelope once
 * its running average is removed, with bytes centred on 128. The assembly attribute turns off
 * parallel runs for the whole test project, so tests that set environment variables, the saved
 * node config or the simulated dongle never overlap.
 */
using Dravevel.Radio.Agent.AudioPipeline;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Dravevel.Radio.Agent.Tests;

public class DemodulatorTests
{
    [Fact]
    public void FmGivesPhaseStepPerSampleAcrossTheWrap()
    {
        var fm = new FmDemodulator();
        // Quarter turns: 0, 90, 180, 270 degrees; the step from 180 to 270 crosses ±π.
        fm.DemodulateFm(255, 128);
        // A quarter turn per sample gives 0.5, so the output is the phase step divided by π:
        // (π/2)/π = 0.5.
        Assert.Equal(0.5, fm.DemodulateFm(128, 255), 2);
        Assert.Equal(0.5, fm.DemodulateFm(0, 128), 2);
        Assert.Equal(0.5, fm.DemodulateFm(128, 0), 2);
    }

    [Fact]
    public void AmFollowsTheEnvelopeAroundItsAverage()
    {
        var am = new AmDemodulator();
        Assert.Equal(127.245f / 64f, am.DemodulateAm(255, 127), 2);
        float settled = 0f;
        // After 5000 identical samples the running average has caught up with the constant
        // envelope, so the output settles near zero.
        for (int n = 0; n < 5000; n++) settled = am.DemodulateAm(255, 127);
        Assert.InRange(settled, -0.01f, 0.01f);
        // (128, 128) has zero envelope, so it falls well below the settled average.
        Assert.True(am.DemodulateAm(128, 128) < -1.9f);
    }
}
