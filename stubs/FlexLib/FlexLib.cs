// Stand-in for FlexLib (namespace Flex.Smoothlake.FlexLib), which no registry serves. It holds only
// the members this project calls and one stand-in radio (a device, not rebuilt) that discovery
// finds: four panadapters, one per DAX I/Q channel 1 to 4, each with one slice, and DAX I/Q streams
// whose samples DAXIQStream.cs computes. Settings (environment variables):
//   FLEXSTUB_CARRIER_HZ  carrier the radio hears, in Hz (default 14025000)
//   FLEXSTUB_AMPLITUDE   its amplitude, 0 to 1 (default 0.5)
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading;

namespace Flex.Smoothlake.FlexLib
{
    public static class API
    {
        public static event Action<Radio> RadioAdded;

        /// <summary>
        /// Starts discovery; the stand-in radio is found at once and reported through RadioAdded.
        /// </summary>
        public static void Init()
        {
            Radio radio = new Radio("0000-0000-0000-0001", "Stand-in radio");
            if (RadioAdded != null) RadioAdded(radio);
        }
    }

    public abstract class Notifier : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected void Set<T>(ref T field, T value, string name)
        {
            if (EqualityComparer<T>.Default.Equals(field, value)) return;
            field = value;
            if (PropertyChanged != null) PropertyChanged(this, new PropertyChangedEventArgs(name));
        }
    }

    public class Radio
    {
        internal static readonly double CarrierHz = Setting("FLEXSTUB_CARRIER_HZ", 14025000);
        internal static readonly double Amplitude = Setting("FLEXSTUB_AMPLITUDE", 0.5);

        public string Serial { get; private set; }
        public string Nickname { get; private set; }
        public bool Connected { get; private set; }
        public List<Slice> SliceList = new List<Slice>();
        public List<Panadapter> PanadapterList = new List<Panadapter>();

        public event Action<Slice> SliceAdded;
        public event Action<Panadapter> PanadapterAdded;
#pragma warning disable 67
        // The stand-in radio keeps its slices and panadapters.
        public event Action<Slice> SliceRemoved;
        public event Action<Panadapter> PanadapterRemoved;
#pragma warning restore 67
        public event Action<Spot> SpotAdded;
        public event Action<Spot, Panadapter> SpotTriggered;

        private readonly List<DAXIQStream> streams = new List<DAXIQStream>();
        private Thread streamThread;

        public Radio(string serial, string nickname)
        {
            Serial = serial;
            Nickname = nickname;
        }

        private static double Setting(string name, double fallback)
        {
            double value;
            return double.TryParse(Environment.GetEnvironmentVariable(name), System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out value) ? value : fallback;
        }

        /// <summary>
        /// Here Connect always returns true, and a repeated call adds nothing more. FlexLib's
        /// Connect opens a network connection to the radio and can return false when that fails.
        /// </summary>
        public bool Connect()
        {
            if (Connected) return true;
            Connected = true;
            for (int i = 0; i < 4; i++)
            {
                Panadapter pan = new Panadapter { DAXIQChannel = i + 1, CenterFreq = 14.0 + 0.1 * i };
                PanadapterList.Add(pan);
                if (PanadapterAdded != null) PanadapterAdded(pan);
            }
            for (int i = 0; i < 4; i++)
            {
                Slice slice = new Slice(this, i, PanadapterList[i]);
                slice.Active = i == 0;
                SliceList.Add(slice);
                if (SliceAdded != null) SliceAdded(slice);
            }
            return true;
        }

        public Slice FindSliceByIndex(int index)
        {
            return SliceList.Find(s => s.Index == index);
        }

        public Panadapter FindPanadapterByDAXIQChannel(int channel)
        {
            return PanadapterList.Find(p => p.DAXIQChannel == channel);
        }

        /// <summary>
        /// The stream delivers until it is closed, from one thread for all of the radio's streams,
        /// their packets taking turns as on one network socket.
        /// </summary>
        public DAXIQStream RequestDAXIQStream(int channel)
        {
            DAXIQStream stream = new DAXIQStream(this, channel);
            lock (streams)
            {
                streams.Add(stream);
                if (streamThread == null)
                {
                    streamThread = new Thread(Deliver) { IsBackground = true, Name = "DAX I/Q" };
                    streamThread.Start();
                }
            }
            return stream;
        }

        internal void RemoveStream(DAXIQStream stream)
        {
            lock (streams) streams.Remove(stream);
        }

        private void Deliver()
        {
            while (true)
            {
                bool more = true;
                while (more)
                {
                    more = false;
                    lock (streams)
                        foreach (DAXIQStream stream in streams)
                            more |= stream.Deliver();
                }
                Thread.Sleep(5);
            }
        }

        /// <summary>
        /// The radio's side: another client adds a spot, which the radio reports to every client.
        /// </summary>
        public void AddSpot(Spot spot)
        {
            if (SpotAdded != null) SpotAdded(spot);
        }

        /// <summary>
        /// The radio's side: the operator clicks a spot shown on a panadapter.
        /// </summary>
        public void ClickSpot(Spot spot, Panadapter pan)
        {
            if (SpotTriggered != null) SpotTriggered(spot, pan);
        }

        internal void Activate(Slice active)
        {
            foreach (Slice slice in SliceList)
                if (slice != active) slice.Active = false;
        }
    }

    public class Panadapter : Notifier
    {
        private double centerFreq;
        private bool autoCenter = true;

        public int DAXIQChannel { get; internal set; }
        /// <summary>MHz.</summary>
        public double CenterFreq { get { return centerFreq; } set { Set(ref centerFreq, value, "CenterFreq"); } }
        /// <summary>MHz.</summary>
        public double Bandwidth { get { return 0.2; } }
        public bool AutoCenter { get { return autoCenter; } set { Set(ref autoCenter, value, "AutoCenter"); } }
    }

    public class Slice : Notifier
    {
        private readonly Radio radio;
        private double freq;
        private string demodMode = "CW";
        private bool active, ritOn, xitOn, locked;
        private int ritFreq, xitFreq, tuneStep = 100, audioGain = 50, agcThreshold = 65;

        public Slice(Radio radio, int index, Panadapter panadapter)
        {
            this.radio = radio;
            Index = index;
            Panadapter = panadapter;
            freq = panadapter.CenterFreq;
        }

        public int Index { get; private set; }
        public Panadapter Panadapter { get; private set; }
        /// <summary>
        /// In this stub the filter edges are read-only and fixed by DemodMode: LSB gives −2700 to
        /// −100 Hz, CW gives −250 to 250 Hz, and any other mode gives 100 to 2700 Hz. FlexLib's
        /// slice instead holds settable edges that the radio reports.
        /// </summary>
        public int FilterLow { get { return demodMode == "LSB" ? -2700 : demodMode == "CW" ? -250 : 100; } }
        public int FilterHigh { get { return demodMode == "LSB" ? -100 : demodMode == "CW" ? 250 : 2700; } }
        /// <summary>
        /// Always false in this stub; in FlexLib this follows the radio's diversity state for the
        /// slice.
        /// </summary>
        public bool DiversityChild { get { return false; } }
        /// <summary>MHz.</summary>
        public double Freq { get { return freq; } set { Set(ref freq, value, "Freq"); } }
        public string DemodMode { get { return demodMode; } set { Set(ref demodMode, value, "DemodMode"); } }
        public bool Lock { get { return locked; } set { Set(ref locked, value, "Lock"); } }
        public bool RITOn { get { return ritOn; } set { Set(ref ritOn, value, "RITOn"); } }
        public int RITFreq { get { return ritFreq; } set { Set(ref ritFreq, value, "RITFreq"); } }
        public bool XITOn { get { return xitOn; } set { Set(ref xitOn, value, "XITOn"); } }
        public int XITFreq { get { return xitFreq; } set { Set(ref xitFreq, value, "XITFreq"); } }
        public int TuneStep { get { return tuneStep; } set { Set(ref tuneStep, value, "TuneStep"); } }
        public int AudioGain { get { return audioGain; } set { Set(ref audioGain, Math.Max(0, Math.Min(100, value)), "AudioGain"); } }
        public int AGCThreshold { get { return agcThreshold; } set { Set(ref agcThreshold, Math.Max(0, Math.Min(100, value)), "AGCThreshold"); } }

        /// <summary>
        /// One slice is active at a time: activating this one deactivates the others.
        /// </summary>
        public bool Active
        {
            get { return active; }
            set
            {
                Set(ref active, value, "Active");
                if (value) radio.Activate(this);
            }
        }
    }

    public class Spot
    {
        public string Callsign { get; set; }
        /// <summary>MHz.</summary>
        public double RXFrequency { get; set; }
        /// <summary>MHz.</summary>
        public double TXFrequency { get; set; }
        public string Mode { get; set; }
        public string Spotter { get; set; }
    }
}
