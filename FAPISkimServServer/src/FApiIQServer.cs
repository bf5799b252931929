/*
 * Bridges a receiver interface that delivers 256-sample float blocks per receiver to a host that
 * takes one callback per fixed-size set of samples from all receivers together. StartRx stores the
 * host's settings and callbacks, maps receivers to channels, may subscribe HaveData, and starts
 * the streams. HaveData scales each block into pinned per-receiver arrays until a receiver holds 4
 * << RateID blocks. Once every other live receiver is also complete, the pointer array goes to
 * callbackIqProc, the counts reset, and blocks that arrived early become the start of the next
 * set. StopRx logs the error counters and clears the set and start-up state before the next start.
 */
using System;
using System.Runtime.InteropServices;
using log4net;
using System.Reflection;
using FlexEx;
using System.Linq;

namespace FAPISkimServServer
{
    public static class FApiIQServer
    {
        private enum rate
        {
            RATE_48KHZ = 0x00,
            RATE_96KHZ = 0x01,
            RATE_192KHZ = 0x02
        };

        /// <summary>
        /// Filled by the host and copied whole in StartRx. RecvCount sets how many receivers take
        /// part, and only the low byte of RateID is read. HaveData invokes callbackIqProc for every
        /// completed set, so it has to be non-null before data arrives.
        /// </summary>
        public struct SdrSettings
        {
            public int RxHandle;
            public int RecvCount;
            public int RateID;
            public int LowLatency;
            public IqProc callbackIqProc;
            public AudioProc callbackAudioProc;
            public ErrorProc callbackErrorProc;
            public StatusBitsProc callbackStatusBitsProc;

            public static SdrSettings CreateInstance()
            {
                var result = new SdrSettings();
                result.callbackIqProc = null;
                result.callbackAudioProc = null;
                result.callbackErrorProc = null;
                result.callbackStatusBitsProc = null;

                return result;
            }
        }

        /// <summary>
        /// Device description copied out by GetSdrInfo. It reports up to four receivers and the
        /// exact rates 48, 96 and 192 kHz, in the order that RateID 0, 1 and 2 select them.
        /// </summary>
        public struct SdrInfo
        {
            private String DeviceName;
            private int MaxRecvCount;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 3)]
            private float[] ExactRates;

            public static SdrInfo CreateInstance()
            {
                var result = new SdrInfo();

                result.DeviceName = "SDR-Bridge v3.0.1";
                result.MaxRecvCount = 4;
                result.ExactRates = new float[3];
                result.ExactRates[0] = 48000;
                result.ExactRates[1] = 96000;
                result.ExactRates[2] = 192000;
                return result;
            }
        }

        /// <summary>
        /// Eight output arrays of MAX_IQ floats each. A set at the highest rate, 16 blocks of 256,
        /// fills all 4096 slots exactly.
        /// </summary>
        public unsafe struct Iqs
        {
            public fixed float Iq0[MAX_IQ];
            public fixed float Iq1[MAX_IQ];
            public fixed float Iq2[MAX_IQ];
            public fixed float Iq3[MAX_IQ];
            public fixed float Iq4[MAX_IQ];
            public fixed float Iq5[MAX_IQ];
            public fixed float Iq6[MAX_IQ];
            public fixed float Iq7[MAX_IQ];
        }

        /// <summary>
        /// Pinned for the program's life, so the pointers in iqOut stay valid through garbage
        /// collections.
        /// </summary>
        private static unsafe Iqs* iqs = (Iqs*)GCHandle.Alloc(new Iqs(), GCHandleType.Pinned).AddrOfPinnedObject();

        /// <summary>
        /// Holds one pointer per Iqs array, and HaveData writes through only the first NUM_IQ of
        /// them. The same arrays are reused for every set, so each set overwrites the memory the
        /// previous callback was given.
        /// </summary>
        public struct IqOut
        {
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 1)]
            public unsafe float*[] pIq;

            public static unsafe IqOut CreateInstance()
            {
                var result = new IqOut();
                result.pIq = new float*[8];
                
                result.pIq[0] = iqs->Iq0;
                result.pIq[1] = iqs->Iq1;
                result.pIq[2] = iqs->Iq2;
                result.pIq[3] = iqs->Iq3;
                result.pIq[4] = iqs->Iq4;
                result.pIq[5] = iqs->Iq5;
                result.pIq[6] = iqs->Iq6;
                result.pIq[7] = iqs->Iq7;
                return result;
            }
        }

        private static SdrInfo sdrInfo = SdrInfo.CreateInstance();
        private static SdrSettings sdrSettings = SdrSettings.CreateInstance();
        private static IqOut iqOut = IqOut.CreateInstance();

        private const float BLOCKS_PER_SEC = 48000F / 512F;

        /// <summary>
        /// Receives the handle from the settings and the eight-pointer array; each pointer in use
        /// refers to one complete set scaled to the 32-bit integer range.
        /// </summary>
        public unsafe delegate void IqProc(
                                        int RxHandle,
                                        [MarshalAs(UnmanagedType.LPArray, SizeConst = 8)]
                                        float* []pIq);

        public delegate void AudioProc(
                                        int RxHandle,
                                        float[] OutLR,
                                        int outCount);

        public delegate void ErrorProc(
                                        int RxHandle,
                                        [MarshalAs(UnmanagedType.LPStr)]
                                        string errText);

        public delegate void StatusBitsProc(
                                        int RxHandle,
                                        byte bits);

        private static IQInterface iqInterface = new IQInterface();

        private static readonly ILog _log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Per-receiver liveness countdown. It is reset to nRx + nRetry on each block from that
        /// receiver and decremented while that receiver lags behind one that has a full set. At
        /// zero it no longer holds back delivery.
        /// </summary>
        private static int[] stream_active = new int[NUM_IQ];
        private static int[] block_count = new int[NUM_IQ];
        private static int nRx;
        private static int nRetry = 12;
        /// <summary>
        /// StopRx reports and clears these: err_extra counts blocks dropped with the queue full,
        /// err_missing counts sets padded with zeros, and err_range counts samples outside [-1, 1].
        /// </summary>
        private static long err_extra = 0;
        private static long err_missing = 0;
        private static long err_range = 0;
        private static long[] err_receiver_extra = new long[] { 0, 0, 0, 0 };
        private static long[] err_receiver_buf = new long[] { 0, 0, 0, 0 };
        private static long[] err_receiver_buf_max = new long[] { 0, 0, 0, 0 };
        private const int MAX_RX_COUNT = 8;
        private const int MAX_IQ = 4096;
        private const int NUM_IQ = 4;
        private const int NUM_BUF = 16;
        /// <summary>
        /// Raw, unscaled blocks that arrive after a receiver's set is already full, up to NUM_BUF
        /// per receiver; buffer_count holds how many are queued.
        /// </summary>
        private static float[ , , ] buffer_blocks = new float[NUM_IQ, NUM_BUF, 256];
        private static int[] buffer_count = new int[NUM_IQ];
        /// <summary>
        /// Start-up gate. Until every active receiver has delivered one block, further blocks from
        /// receivers already seen are discarded, so all sets begin in step.
        /// </summary>
        private static bool init = false;
        private static bool[] first = new bool[NUM_IQ];

        public static void GetSdrInfo([MarshalAs(UnmanagedType.Struct)] ref SdrInfo pSdrInfo)
        {
            pSdrInfo = sdrInfo;
        }

        public static void StartRx([MarshalAs(UnmanagedType.Struct)] ref SdrSettings pSdrSettings)
        {
            sdrSettings = pSdrSettings;

            nRx = sdrSettings.RecvCount;

            // Doubles 48000 per step: RateID 0, 1 and 2 give 48000, 96000 and 192000 Hz.
            int fifoSampleRate = (1 << (sdrSettings.RateID & 0xff)) * 48000;

            // Unused receiver slots get channel 0. Used ones count down from channel 4, so nRx = 2
            // gives receiver 1 channel 4 and receiver 0 channel 3.
            for (int rx = 3; rx >= nRx; rx--)
                iqInterface.ReceiverChannel[rx] = 0;

            int chan = 4;
            for (int rx = nRx - 1; rx >= 0; rx--)
                iqInterface.ReceiverChannel[rx] = chan--;

            // HaveData is attached only when the interface reports the radio inactive.
            if(!iqInterface.RadioActive)
            {
                iqInterface.callbackHaveData += HaveData;
            }

            iqInterface.Start(nRx, fifoSampleRate);
        }

        /// <summary>
        /// Logs the counters at error level before clearing them, then stops the streams and resets
        /// block counts, queue counts and the start-up gate.
        /// </summary>
        public static void StopRx()
        {
            _log.Error("nRx " + sdrSettings.RecvCount + ", nRetry " + nRetry + ", extra " + err_extra + ", missing " + err_missing + ", range " + err_range);
            _log.Error("Ext " + err_receiver_extra[0] + ", " + err_receiver_extra[1] + ", " + err_receiver_extra[2] + ", " + err_receiver_extra[3]);
            _log.Error("Buf " + err_receiver_buf[0] + ", " + err_receiver_buf[1] + ", " + err_receiver_buf[2] + ", " + err_receiver_buf[3]);
            _log.Error("Max " + err_receiver_buf_max[0] + ", " + err_receiver_buf_max[1] + ", " + err_receiver_buf_max[2] + ", " + err_receiver_buf_max[3]);

            iqInterface.StopStreams();
            err_extra = 0;
            err_missing = 0;
            err_range = 0;
            init = false;
            for(int i = 0; i < NUM_IQ; i++)
            {
                block_count[i] = 0;
                buffer_count[i] = 0;
                err_receiver_extra[i] = 0;
                err_receiver_buf[i] = 0;
                err_receiver_buf_max[i] = 0;
                first[i] = false;
            }
        }

        public static void SetRxFrequency(int frequency, int receiver)
        {
            iqInterface.SetRxFreq(frequency, receiver);
        }

        public static void SetCtrlBits(byte bits)
        {
        }

        public static int ReadPort(int portNumber)
        {
            return 0;
        }

        /// <summary>
        /// Called once per 256-sample block for one receiver. The sender is cast to IQInterface to
        /// read which receivers are active.
        /// </summary>
        public static unsafe void HaveData(object sender, int receiver, float[] iqIn)
        {
            IQInterface radio = (IQInterface)sender;

            stream_active[receiver] = nRx + nRetry;

            // Blocks per set: RateID 0, 1 and 2 give 4, 8 and 16. A 96 kHz set is therefore 8 ×
            // 256 = 2048 samples.
            int blocks = 4 << (sdrSettings.RateID & 0xff);

            // The block that first sets first[receiver] falls through and is stored. Receivers the
            // interface reports inactive count as already seen.
            if (!init)
            {
                if (!first[receiver])
                {
                    first[receiver] = true;
                    init = true;
                    for (int rx = 0; rx < nRx; rx++)
                    {
                        if (!radio.ReceiverActive[rx])
                            first[rx] = true;

                        if (first[rx] == false)
                            init = false;
                    }
                }
                else
                    return;
            }

            // Blocks fill the set in order, so block b lands at offset 256 × b in the receiver's
            // output array.
            if (block_count[receiver] < blocks)
            {
                int sio = 256 * block_count[receiver]++;
                float* iqp = iqOut.pIq[receiver] + sio;

                for (int i = 0; i < 256; i++)
                {
                    // Out-of-range samples are zeroed and counted. Every sample is then scaled by
                    // 2147483647, which maps full scale onto the 32-bit integer range while
                    // staying a float.
                    if (iqIn[i] > 1.0f || iqIn[i] < -1.0f)
                    {
                        ++err_range;
                        iqIn[i] = 0.0f;
                    }
                    *iqp++ = iqIn[i] * 2147483647.0F;
                }
            }
            else
            {
                // The set is full, so the block is queued raw for the next set. err_receiver_buf
                // counts queued blocks and err_receiver_buf_max records the deepest queue.
                if (buffer_count[receiver] < NUM_BUF)
                {
                    int index = buffer_count[receiver]++;
                    for (int i = 0; i < 256; i++)
                    {
                        buffer_blocks[receiver, index, i] = iqIn[i];
                    }
                    err_receiver_buf[receiver]++;
                    if (buffer_count[receiver] > err_receiver_buf_max[receiver])
                        err_receiver_buf_max[receiver] = buffer_count[receiver];
                }
                else
                {
                    // The queue already holds NUM_BUF blocks, so this one is dropped.
                    ++err_extra;
                    err_receiver_extra[receiver]++;
                }
            }

            bool haveAll = true;

            // Delivery is considered only once some slot among all four has a complete set.
            if (block_count.Contains(blocks))
            {
                for (int i = 0; i < nRx; i++)
                {
                    if (stream_active[i] > 0)
                    {
                        // A live receiver that still lags blocks delivery and loses one from its
                        // countdown. With nRx = 2 and nRetry = 12 it starts at 14, so it counts as
                        // gone after 14 such calls without a block of its own.
                        if (block_count[i] < blocks)
                        {
                            if (--stream_active[i] < 0)
                                stream_active[i] = 0;
                            haveAll = false;
                        }
                    }
                }
            }
            else
                haveAll = false;

            if (haveAll)
            {
                for (int i = 0; i < nRx; i++)
                {
                    // Receivers that went quiet after starting the set are padded with zeros to
                    // full length. With blocks = 4 and 1 block in, 768 zeros are written from
                    // offset 256.
                    if ((stream_active[i] == 0) && (block_count[i] > 0))
                    {
                        if (block_count[i] < blocks)
                        {
                            int sio = 256 * block_count[i];
                            int count = 256 * (blocks - block_count[i]);
                            ++err_missing;
                            float* iqp = iqOut.pIq[i] + sio;

                            for (int j = 0; j < count; j++)
                                *iqp++ = 0.0F;
                        }
                    }
                }

                // The arrays are reused, so the next set writes over the data this call received.
                sdrSettings.callbackIqProc(sdrSettings.RxHandle, iqOut.pIq);

                // Counts reset for all four slots, not only the first nRx.
                for (int i = 0; i < NUM_IQ; i++)
                    block_count[i] = 0;

                for (int i = 0; i < NUM_IQ; i++)
                {
                    if (buffer_count[i] > 0)
                    {
                        // Buffered blocks are scaled here rather than on arrival, because they are
                        // stored raw. They become the first blocks of the new set; those beyond one
                        // set move to the front of the buffer for the set after.
                        int n = Math.Min(buffer_count[i], blocks);
                        for (int j = 0; j < n; j++)
                        {
                            float* iqp = iqOut.pIq[i] + 256 * j;
                            for (int k = 0; k < 256; k++)
                            {
                                *iqp++ = buffer_blocks[i, j, k] * 2147483647.0F;
                            }
                        }
                        for (int j = n; j < buffer_count[i]; j++)
                            for (int k = 0; k < 256; k++)
                                buffer_blocks[i, j - n, k] = buffer_blocks[i, j, k];
                        // A receiver whose queue held a whole set starts the next set already
                        // full. For example, with blocks = 4 and 6 queued, 4 go out, 2 shift
                        // forward, block_count becomes 4 and buffer_count becomes 2.
                        block_count[i] = n;
                        buffer_count[i] -= n;
                    }
                }
            }
        }
    }
}
