// A host example, no part of the product: it calls FApiIQServer as a CW Skimmer Server host does.
// Usage: HostExample.exe receivers rateId [frequencyHz ...]
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;
using FAPISkimServServer;

static class Program
{
    /// <summary>
    /// Per-receiver call counts and the latest copy of each receiver's samples, shared by the
    /// callback and Main under lock(calls); sized for four receivers.
    /// </summary>
    static int[] calls = new int[4];
    static float[][] last = new float[4][];
    static int nRx, floatsPerCall;

    static unsafe void Main(string[] args)
    {
        nRx = args.Length > 0 ? int.Parse(args[0]) : 2;
        int rateId = args.Length > 1 ? int.Parse(args[1]) : 0;
        // Each rate step doubles the block: rate ID 0 gives 1024 floats per call, 1 gives 2048 and
        // 2 gives 4096.
        floatsPerCall = 1024 << rateId;

        // A native host reads SdrInfo as marshalled: a char* name, an int, three floats.
        var info = new FApiIQServer.SdrInfo();
        FApiIQServer.GetSdrInfo(ref info);
        IntPtr p = Marshal.AllocHGlobal(Marshal.SizeOf(info));
        Marshal.StructureToPtr(info, p, false);
        var type = typeof(FApiIQServer.SdrInfo);
        string name = Marshal.PtrToStringAnsi(Marshal.ReadIntPtr(p, (int)Marshal.OffsetOf(type, "DeviceName")));
        int maxRx = Marshal.ReadInt32(p, (int)Marshal.OffsetOf(type, "MaxRecvCount"));
        float[] rates = new float[3];
        Marshal.Copy(p + (int)Marshal.OffsetOf(type, "ExactRates"), rates, 0, 3);
        Console.WriteLine("Device {0}, {1} receivers, rates {2}", name, maxRx, string.Join("/", rates));

        var settings = FApiIQServer.SdrSettings.CreateInstance();
        settings.RecvCount = nRx;
        settings.RateID = rateId;
        settings.callbackIqProc = IqProc;
        FApiIQServer.StartRx(ref settings);
        // Frequency arguments start at args[2], one per receiver; receivers beyond the given
        // frequencies are not tuned here.
        for (int rx = 0; rx < nRx && rx + 2 < args.Length; rx++)
            FApiIQServer.SetRxFrequency(int.Parse(args[rx + 2]), rx);

        // Lets callbacks run for three seconds before the counts are read.
        Thread.Sleep(3000);
        lock (calls)
            for (int rx = 0; rx < nRx; rx++)
                Console.WriteLine("Receiver {0}: {1} calls, {2} floats per call, tone {3:F0} Hz",
                    rx, calls[rx], floatsPerCall, last[rx] == null ? 0 : Tone(last[rx], 48000 << rateId));
        FApiIQServer.StopRx();
    }

    static unsafe void IqProc(int rxHandle, float*[] pIq)
    {
        lock (calls)
            for (int rx = 0; rx < nRx; rx++)
            {
                calls[rx]++;
                // A fresh array per call, so Main reads, under the lock, a block that no later
                // callback is still writing.
                last[rx] = new float[floatsPerCall];
                Marshal.Copy((IntPtr)pIq[rx], last[rx], 0, floatsPerCall);
            }
    }

    /// <summary>
    /// The mean phase step between successive I/Q samples, in Hz.
    /// </summary>
    static double Tone(float[] iq, int sampleRate)
    {
        double re = 0, im = 0;
        // Sums each sample times the conjugate of the one before; the angle of that sum is the
        // mean step per sample, so 0.1 rad at 48000 Hz gives about 764 Hz.
        for (int i = 2; i < iq.Length; i += 2)
        {
            re += (double)iq[i] * iq[i - 2] + (double)iq[i + 1] * iq[i - 1];
            im += (double)iq[i + 1] * iq[i - 2] - (double)iq[i] * iq[i - 1];
        }
        return Math.Atan2(im, re) * sampleRate / (2 * Math.PI);
    }
}
