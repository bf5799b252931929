using System;
using Flex.Smoothlake.FlexLib;

namespace FlexEx
{
    public delegate void HaveDataHandler(object sender, int receiver, float[] iqIn);

    /// <summary>
    /// Finds and connects the radio through FlexLib and runs one DAX I/Q stream per active receiver,
    /// handing each stream's samples on in blocks of 256 floats (interleaved I/Q).
    /// </summary>
    public class IQInterface
    {
        private const int MAX_RX = 4;
        private const int BLOCK = 256;

        public int[] ReceiverChannel = new int[MAX_RX];
        public bool[] ReceiverActive = new bool[MAX_RX];
        public event HaveDataHandler callbackHaveData;

        private Radio radio;
        private bool discovering;
        private bool started;
        private int nRx;
        private int sampleRate;
        private DAXIQStream[] streams = new DAXIQStream[MAX_RX];
        private float[][] blocks = new float[MAX_RX][];
        private int[] fill = new int[MAX_RX];
        private object streamLock = new object();

        /// <summary>
        /// True once a radio is connected; it stays connected when the streams stop.
        /// </summary>
        public bool RadioActive { get { return radio != null; } }

        public void Start(int nRx, int sampleRate)
        {
            lock (streamLock)
            {
                this.nRx = Math.Min(nRx, MAX_RX);
                this.sampleRate = sampleRate;
                started = true;
            }
            if (!discovering)
            {
                discovering = true;
                API.RadioAdded += radioAdded;
                API.Init();
            }
            startStreams();
        }

        private void radioAdded(Radio found)
        {
            lock (streamLock)
            {
                if (radio != null || !found.Connect()) return;
                radio = found;
            }
            startStreams();
        }

        private void startStreams()
        {
            lock (streamLock)
            {
                if (radio == null || !started) return;
                // All receivers are marked active before any stream delivers, so the first set waits
                // for each of them.
                for (int rx = 0; rx < nRx; rx++)
                    ReceiverActive[rx] = true;
                for (int rx = 0; rx < nRx; rx++)
                {
                    if (streams[rx] != null) continue;
                    int receiver = rx;
                    blocks[rx] = new float[BLOCK];
                    fill[rx] = 0;
                    streams[rx] = radio.RequestDAXIQStream(ReceiverChannel[rx]);
                    streams[rx].SampleRate = sampleRate;
                    streams[rx].DataReady += (stream, data) => cut(receiver, data);
                }
            }
        }

        public void StopStreams()
        {
            lock (streamLock)
            {
                started = false;
                for (int rx = 0; rx < MAX_RX; rx++)
                {
                    if (streams[rx] != null) streams[rx].Close();
                    streams[rx] = null;
                    ReceiverActive[rx] = false;
                }
            }
        }

        /// <summary>
        /// Retunes the panadapter that carries this receiver's DAX I/Q channel; frequency in Hz.
        /// </summary>
        public void SetRxFreq(int frequency, int receiver)
        {
            Panadapter pan = radio == null ? null : radio.FindPanadapterByDAXIQChannel(ReceiverChannel[receiver]);
            if (pan != null) pan.CenterFreq = frequency / 1e6;
        }

        private void cut(int rx, float[] data)
        {
            int i = 0;
            while (i < data.Length)
            {
                int n = Math.Min(BLOCK - fill[rx], data.Length - i);
                Array.Copy(data, i, blocks[rx], fill[rx], n);
                fill[rx] += n;
                i += n;
                if (fill[rx] == BLOCK)
                {
                    float[] block = blocks[rx];
                    blocks[rx] = new float[BLOCK];
                    fill[rx] = 0;
                    if (callbackHaveData != null) callbackHaveData(this, rx, block);
                }
            }
        }
    }
}
