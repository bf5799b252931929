/*
 * Drives FApiIQServer as a host would and checks the I/Q sets it returns through the IqProc
 * callback into the shared sets list. Streaming tests let the server run, while the others call
 * StartQuiet and then feed 256-float blocks through HaveData by hand to check how blocks group
 * into sets.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using FAPISkimServServer;
using FlexEx;
using log4net;
using log4net.Appender;
using log4net.Repository.Hierarchy;
using Xunit;

/// <summary>
/// FApiIQServer as a host calls it, on the stand-in radio (carrier at its default 14025000 Hz).
/// </summary>
public unsafe class FApiIQServerTests
{
    const int Carrier = 14025000;
    /// <summary>
    /// Returned samples are the input multiplied by this value, so dividing by it recovers the
    /// floats that were fed in.
    /// </summary>
    const double Scale = 2147483647.0;
    readonly List<float[][]> sets = new List<float[][]>();
    readonly IQInterface sender = new IQInterface();
    int nRx;

    void IqProc(int rxHandle, float*[] pIq)
    {
        var set = new float[nRx][];
        for (int rx = 0; rx < nRx; rx++)
        {
            set[rx] = new float[1024];
            // A set holds 1024 interleaved I/Q floats per receiver, so four 256-float blocks from
            // each receiver fill one set.
            Marshal.Copy((IntPtr)pIq[rx], set[rx], 0, 1024);
        }
        lock (sets) sets.Add(set);
    }

    void Start(int receivers)
    {
        nRx = receivers;
        var settings = FApiIQServer.SdrSettings.CreateInstance();
        settings.RecvCount = receivers;
        settings.RateID = 0;
        settings.callbackIqProc = IqProc;
        FApiIQServer.StartRx(ref settings);
    }

    /// <summary>
    /// Sets up receivers as StartRx does, then stops the streams so that the test alone feeds HaveData.
    /// </summary>
    void StartQuiet(int receivers)
    {
        Start(receivers);
        FApiIQServer.StopRx();
        // Drops any sets delivered before StopRx took effect.
        lock (sets) sets.Clear();
        for (int rx = 0; rx < receivers; rx++)
            sender.ReceiverActive[rx] = true;
    }

    void Block(int rx, float value)
    {
        FApiIQServer.HaveData(sender, rx, Enumerable.Repeat(value, 256).ToArray());
    }

    static double Tone(float[] iq)
    {
        double re = 0, im = 0;
        // Sums z[n] times conj(z[n-1]); the angle of that sum is the mean phase step per sample,
        // and a step of π/8 gives 3000 Hz at 48000 samples a second.
        for (int i = 2; i < iq.Length; i += 2)
        {
            re += (double)iq[i] * iq[i - 2] + (double)iq[i + 1] * iq[i - 1];
            im += (double)iq[i + 1] * iq[i - 2] - (double)iq[i] * iq[i - 1];
        }
        return Math.Atan2(im, re) * 48000 / (2 * Math.PI);
    }

    [Fact]
    public void StartStreamRetuneStop()
    {
        Start(2);
        // Tuning 3000 Hz below the carrier shows it at +3000 Hz, and tuning 5000 Hz above shows it
        // at -5000 Hz.
        FApiIQServer.SetRxFrequency(Carrier - 3000, 0);
        FApiIQServer.SetRxFrequency(Carrier + 5000, 1);
        // Sets from the first 300 ms are discarded; 700 ms at 93.75 sets a second gives about 66.
        Thread.Sleep(300);
        lock (sets) sets.Clear();
        Thread.Sleep(700);
        FApiIQServer.StopRx();
        int count = sets.Count;
        // An unchanged count after StopRx shows that no callback arrives once it returns.
        Thread.Sleep(100);

        Assert.Equal(count, sets.Count);
        Assert.InRange(count, 30, 130);
        float[][] last = sets.Last();
        Assert.InRange(Tone(last[0]), 2990, 3010);
        Assert.InRange(Tone(last[1]), -5010, -4990);
        for (int i = 0; i < 1024; i += 2)
            Assert.InRange(Math.Sqrt((double)last[1][i] * last[1][i] + (double)last[1][i + 1] * last[1][i + 1]) / Scale, 0.49, 0.51);
    }

    [Fact]
    public void OutOfRangeSampleIsZeroedAndCounted()
    {
        StartQuiet(2);
        var log = new MemoryAppender();
        var root = ((Hierarchy)LogManager.GetRepository(typeof(FApiIQServer).Assembly)).Root;
        // Captures the server's log4net events so the out-of-range report can be checked.
        root.AddAppender(log);
        float[] bad = Enumerable.Repeat(0.25f, 256).ToArray();
        bad[5] = 1.5f;

        FApiIQServer.HaveData(sender, 0, bad);
        for (int i = 0; i < 4; i++) Block(1, 0.25f);
        for (int i = 0; i < 3; i++) Block(0, 0.25f);
        FApiIQServer.StopRx();
        root.RemoveAppender(log);

        Assert.Single(sets);
        Assert.Equal(0f, sets[0][0][5]);
        Assert.Equal(0.25, sets[0][0][4] / Scale, 6);
        Assert.Contains(log.GetEvents(), e => e.RenderedMessage.EndsWith("range 1"));
    }

    [Fact]
    public void BlocksAfterAFullSetStartTheNext()
    {
        StartQuiet(2);
        Block(0, 0.01f);
        Block(1, 0.5f);
        // This fifth block from receiver 0 must open the second set rather than be lost.
        for (int k = 2; k <= 5; k++) Block(0, 0.01f * k);
        for (int i = 0; i < 3; i++) Block(1, 0.5f);
        Assert.Single(sets);
        for (int k = 6; k <= 8; k++) Block(0, 0.01f * k);
        for (int i = 0; i < 4; i++) Block(1, 0.5f);

        Assert.Equal(2, sets.Count);
        for (int k = 5; k <= 8; k++)
            Assert.Equal(0.01 * k, sets[1][0][256 * (k - 5)] / Scale, 6);
    }

    [Fact]
    public void BlocksBeyondOneSetWaitForTheSetAfter()
    {
        StartQuiet(2);
        Block(0, 0.01f);
        Block(1, 0.5f);
        // Receiver 0 runs far ahead, but both receivers end with twelve blocks, so three sets; the
        // third must hold receiver 0's blocks 0.09 to 0.12 in order.
        for (int k = 2; k <= 10; k++) Block(0, 0.01f * k);
        for (int i = 0; i < 11; i++) Block(1, 0.5f);
        Block(0, 0.11f);
        Block(0, 0.12f);

        Assert.Equal(3, sets.Count);
        for (int k = 9; k <= 12; k++)
            Assert.Equal(0.01 * k, sets[2][0][256 * (k - 9)] / Scale, 6);
    }

    [Fact]
    public void StalledReceiversPartialSetIsZeroFilled()
    {
        StartQuiet(2);
        Block(0, 0.1f);
        Block(1, 0.2f);
        // Only receiver 0 keeps sending, so the stalled receiver's single block must lead its slot
        // and its remaining 768 floats must be zero.
        for (int i = 0; i < 30 && sets.Count == 0; i++) Block(0, 0.1f);

        Assert.Single(sets);
        Assert.Equal(0.2, sets[0][1][255] / Scale, 6);
        Assert.All(sets[0][1].Skip(256), v => Assert.Equal(0f, v));
    }

    [Fact]
    public void RestartAfterStopRxDeliversEachSetOnce()
    {
        Start(1);
        FApiIQServer.StopRx();
        lock (sets) sets.Clear();
        // A doubled stream would give 187.5 sets a second, above the 125 bound checked below.
        Start(1);
        var clock = Stopwatch.StartNew();
        Thread.Sleep(1000);
        FApiIQServer.StopRx();

        // 48000 / 512 = 93.75 sets a second; twice that when HaveData is attached twice.
        Assert.InRange(sets.Count / clock.Elapsed.TotalSeconds, 60, 125);
    }
}
