// Stand-in for FlexLib's DAX I/Q stream (see FlexLib.cs): the stand-in radio's samples, computed in
// real time at the stream's sample rate. The carrier is heard at its offset from the centre of the
// panadapter that carries this stream's DAX I/Q channel, as interleaved I/Q floats.
using System;
using System.Diagnostics;

namespace Flex.Smoothlake.FlexLib
{
    public class DAXIQStream
    {
        /// <summary>
        /// Complex samples per packet.
        /// </summary>
        private const int PACKET = 200;
        private readonly Radio radio;
        private readonly Stopwatch clock = Stopwatch.StartNew();
        private int sampleRate = 48000;
        private long sent;
        private double phase;

        public event Action<DAXIQStream, float[]> DataReady;

        internal DAXIQStream(Radio radio, int channel)
        {
            this.radio = radio;
            DAXIQChannel = channel;
        }

        public int DAXIQChannel { get; private set; }

        public int SampleRate
        {
            get { return sampleRate; }
            set { sampleRate = value; sent = 0; clock.Restart(); }
        }

        public void Close()
        {
            radio.RemoveStream(this);
        }

        /// <summary>
        /// Hands on one packet of samples when one is due; true when another is due.
        /// </summary>
        internal bool Deliver()
        {
            long due = (long)(clock.Elapsed.TotalSeconds * sampleRate) - sent;
            if (due < PACKET) return false;
            Panadapter pan = radio.FindPanadapterByDAXIQChannel(DAXIQChannel);
            double offsetHz = Radio.CarrierHz - (pan == null ? 0.0 : pan.CenterFreq * 1e6);
            double step = 2 * Math.PI * offsetHz / sampleRate;
            float[] data = new float[2 * PACKET];
            for (int i = 0; i < PACKET; i++)
            {
                data[2 * i] = (float)(Radio.Amplitude * Math.Cos(phase));
                data[2 * i + 1] = (float)(Radio.Amplitude * Math.Sin(phase));
                phase = (phase + step) % (2 * Math.PI);
            }
            sent += PACKET;
            if (DataReady != null) DataReady(this, data);
            return due >= 2 * PACKET;
        }
    }
}
