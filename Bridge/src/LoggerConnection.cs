/*
 * Connects to a running logger through its COM automation object and keeps up to four entry
 * windows in step with the radio side. The constructor attaches to the object and caches each
 * entry. A 100 ms timer then reads every cached entry through GetEntry, compares the reading with
 * the last one stored for that slot, and raises EntryChanged; it also watches which entry has
 * keyboard focus and raises FocusChanged. Callers write back with SetEntry, ClickTune, SetFocus
 * and the spot and bandmap methods. Any COM exception marks the connection lost by clearing
 * IsConnected and entryActiveCount, after which most methods skip their logger calls.
 */
namespace Bridge
{
    using System;
    using System.Diagnostics;
    using System.Runtime.InteropServices;
    using System.Windows.Forms;
    using System.Timers;
    using System.Threading;

    internal class LoggerConnection
    {
        /// <summary>
        /// Number of entry slots. Slot indexes run from 0 to 3, and the logger's entry ids 1 to 4
        /// map onto them.
        /// </summary>
        private const int nEntry = 4;
        /// <summary>
        /// Static, so one timer is shared by all instances. It fires every 100 ms on a thread-pool
        /// thread, so its handler runs off the UI thread.
        /// </summary>
        private static System.Timers.Timer pollEntryTimer = new System.Timers.Timer(100);
        /// <summary>
        /// One-shot 500 ms timer (AutoReset is set false in the constructor). It clears
        /// blockActivate some time after BlockActivate is set true.
        /// </summary>
        private static System.Timers.Timer blockActivateTimer = new System.Timers.Timer(500);
        /// <summary>
        /// Last split value seen per slot by GetEntry. It is static, so all instances share it.
        /// </summary>
        private static Split[] split = new Split[nEntry];
        private WriteLog.Document WL;
        /// <summary>
        /// Scratch entry created from the logger and used for callsign lookups and bandmap posts,
        /// so the visible radio entries are left untouched.
        /// </summary>
        private WriteLog.SINGLEENTRY probeEntry;
        private bool blockActivate = false;
        /// <summary>
        /// Cached entry per slot. A slot is null where the logger returned no entry when last
        /// asked.
        /// </summary>
        private WriteLog.SINGLEENTRY[] radioEntry = new WriteLog.SINGLEENTRY[nEntry];
        /// <summary>
        /// Last Tune read per slot by the poller. A default value, with RxFreq 0.0, marks a slot
        /// that has not been read yet.
        /// </summary>
        private Tune[] radioTune = new Tune[nEntry];
        public bool IsConnected = false;
        /// <summary>
        /// One more than the highest slot index with a cached entry; for example, entries in slots
        /// 0 and 2 give 3. The poller loops up to this value.
        /// </summary>
        private int entryActiveCount = 0;
        /// <summary>
        /// Serializes entry reads and writes between the timer thread and callers. Monitor locks
        /// are reentrant, so pollEntry_Tick can call GetEntry while already holding this lock.
        /// </summary>
        private object pollLock = new object();
        /// <summary>
        /// Set while a poll tick runs, so an overlapping tick returns at once instead of waiting on
        /// the lock.
        /// </summary>
        private bool pollBlock = false;
        /// <summary>
        /// Zero-based slot that last had keyboard focus. It starts at -1 so that the first valid id
        /// seen raises FocusChanged.
        /// </summary>
        private int focusEntryID = -1;

        public bool BlockActivate
        {
            get { return blockActivate; }
            // Setting true suppresses the Activate call in ClickTune until the 500 ms timer clears
            // the flag or a ClickTune consumes it. Setting false only clears the flag.
            set 
            { 
                blockActivate = value;
                if(value) blockActivateTimer.Start();
            }
        }

        /// <summary>
        /// Pings first, so the count includes entries opened since the last check, or is 0 if the
        /// probe fails.
        /// </summary>
        public int EntryActiveCount { get { Ping(); return entryActiveCount; } }

        public LoggerConnection()
        {

            // Assumed connected until the attach below throws.
            IsConnected = true;
            entryActiveCount = 0;
            try
            {
                // GetActiveObject throws when no running logger has registered this object. That
                // lands in the catch below and leaves the instance disconnected.
                WL = (WriteLog.Document)Marshal.GetActiveObject("writelog.document");
                if (WL != null)
                {
                    probeEntry = WL.CreateEntry();

                    for (short i = 0; i < nEntry; i++)
                    {
                        radioEntry[i] = WL.GetEntry(i);
                        if (radioEntry[i] != null)
                            entryActiveCount = i + 1;
                    }
                }
            }
            catch (Exception)
            {
                IsConnected = false;
                entryActiveCount = 0;
            }

            if (IsConnected)
            {
                // Handlers are wired and polling starts only after a successful attach.
                blockActivateTimer.Elapsed += new ElapsedEventHandler(blockActivate_Tick);
                blockActivateTimer.AutoReset = false;

                pollEntryTimer.Elapsed += new ElapsedEventHandler(pollEntry_Tick);
                pollEntryTimer.Start();
            }
        }

        public bool EntryActive(int entry)
        {
            // Out-of-range slots are rejected before Ping so that the array index stays valid.
            if (entry < 0 || entry >= nEntry) return false;

            Ping();
            if (!IsConnected) return false;

            return radioEntry[entry] != null;
        }

        /// <summary>
        /// Probes the logger by reading entry 0's frequency fresh from the document and discards
        /// the values read. On success it picks up entries opened since construction and raises
        /// entryActiveCount. Any exception marks the connection lost, and a lost connection stops
        /// the poll timer.
        /// </summary>
        public void Ping()
        {
            short rxMode = 0;
            double dFreq = 0.0;

            if (WL == null)
            {
                IsConnected = false;
                entryActiveCount = 0;
                return;
            }

            try
            {
                WL.GetEntry(0).GetLogFrequency(ref rxMode, ref dFreq, ref dFreq, ref rxMode);
                // Only slots 1 to 3 are fetched here, and only while their cache is still null.
                for (short i=1; i<nEntry; i++)
                {
                    if (radioEntry[i] == null) 
                        radioEntry[i] = WL.GetEntry(i);
                    
                    if (radioEntry[i] != null) 
                        entryActiveCount = i + 1;
                }
            }
            catch (Exception)
            {
                IsConnected = false;
                entryActiveCount = 0;
            }

            if (!IsConnected)
            {
                pollEntryTimer.Stop();
            }
        }

        /// <summary>
        /// Asks the logger, through the scratch entry, whether a callsign has already been worked.
        /// The frequency is scaled by 1000 and truncated to int, so 7.0305 gives 7030. isNewMult is
        /// filled from getMultiplier before the seen check runs. When disconnected or after a
        /// failure, both results are 0.
        /// </summary>
        public short SeenThisContest(string call, double freq, out int isNewMult)
        {
            int iFreq = (int)(freq * 1000);
            isNewMult = 0;

            if (IsConnected)
            {
                try
                {
                    probeEntry.Callsign = call;
                    // Source value 3 is the same one that SendToBandmap names as the bandmap
                    // window.
                    probeEntry.SetLogFrequency(3, iFreq);
                    isNewMult = getMultiplier(probeEntry);
                    return probeEntry.SeenThisContest();
                }
                catch (Exception)
                {
                    IsConnected = false;
                    entryActiveCount = 0;
                    return 0;
                }
            }
            return 0;
        }

        /// <summary>
        /// Passes freq unscaled as both the receive and transmit frequency, unlike the bandmap and
        /// entry methods, which multiply by 1000.
        /// </summary>
        public void SendToNewSpot(string call, double freq, string tag)
        {
            if (IsConnected)
            {
                try
                {
                    WL.NewSpot2(call, freq, freq, 3, "NOTE", tag);
                }
                catch (Exception)
                {
                    IsConnected = false;
                    entryActiveCount = 0;
                }
            }
        }

        /// <summary>
        /// Same arguments as SendToNewSpot, sent through NewSpotEx without the note text.
        /// </summary>
        public void SendToSpotList(string call, double freq, string tag)
        {
            if (IsConnected)
            {
                try
                {
                    WL.NewSpotEx(call, freq, freq, 3, tag);
                }
                catch (Exception)
                {
                    IsConnected = false;
                    entryActiveCount = 0;
                }
            }
        }

        /// <summary>
        /// Loads the call and the scaled frequency into the scratch entry, then asks the logger to
        /// map that station with the given status and timeout.
        /// </summary>
        public void SendToBandmap(string call, double freq, short status, int timeOut)
        {
            int iFreq = (int)(freq * 1000);
            const int source = 3; // bandmap window

            if (IsConnected)
            {
                try
                {
                    probeEntry.Callsign = call;
                    probeEntry.SetLogFrequency(source, iFreq);

                    probeEntry.MapStation(timeOut, status);
                }
                catch (Exception)
                {
                    IsConnected = false;
                    entryActiveCount = 0;
                }
            }
        }

        /// <summary>
        /// Tunes a slot's entry from a click. It writes the Tune via SetEntry, then runs the dupe
        /// and multiplier checks on that entry when the call is non-empty. Activate is skipped
        /// while blockActivate is set, and the flag is then cleared, so one BlockActivate covers at
        /// most one click. radio must be 0 to 3, since it indexes radioEntry directly.
        /// </summary>
        public void ClickTune(int radio, Mode mode, double rxFreq, double txFreq, Split split, string call, string spotter)
        {
            if (IsConnected && radioEntry[radio] != null)
            {
                try
                {
                    SetEntry(new Tune(radio, mode, rxFreq, txFreq, split, call, spotter));
                    if (call != "")
                    {
                        radioEntry[radio].Dupe();
                        getMultiplier(radioEntry[radio]);
                    }
                    if (!blockActivate)
                    {
                        radioEntry[radio].Activate();
                    }
                    blockActivate = false;
                }
                catch (Exception)
                {
                    IsConnected = false;
                    entryActiveCount = 0;
                }
            }
        }

        /// <summary>
        /// Walks the entry's fields from 0 and returns IsNewMultiplier for the first field whose
        /// attributes have bit 0x0020 set. The loop stops after testing a field whose attributes
        /// are 0. For example, with attributes 0x0001 then 0x0021, field 1 is used; if no such bit
        /// appears before a zero, the result is 0.
        /// </summary>
        private short getMultiplier(WriteLog.SINGLEENTRY e)
        {
            // get multiplier status by calling over the field attributes in the SINGLEENTRY
            short isMult = 0;
            short attr;
            short field = 0;
            do
            {
                attr = e.GetFieldAttributesN(field);
                if ((attr & 0x0020) != 0) // MULT ATTRIB
                {
                    isMult = e.IsNewMultiplier(field);
                    break;
                }
                field++;
            } while (attr != 0);
            return isMult;
        }

        /// <summary>
        /// Reads a slot's mode, frequencies, split and callsign into t, dividing the logger's
        /// frequencies by 1000 (14025 gives 14.025). When disconnected or when the slot has no
        /// entry, t is left as passed and true is still returned. On a COM failure, t gets fallback
        /// values and false is returned. t.Slot must be 0 to 3.
        /// </summary>
        public bool GetEntry(ref Tune t)
        {
            short mode = 0;
            short splitMode = 0;

            lock (pollLock)
            {
                if (IsConnected && radioEntry[t.Slot] != null)
                {
                    try
                    {
                        radioEntry[t.Slot].GetLogFrequency(ref mode, ref t.RxFreq, ref t.TxFreq, ref splitMode);
                        t.Mode = (Mode)mode;
                        t.RxFreq /= 1000.0;
                        t.TxFreq /= 1000.0;
                        t.Split = (Split)splitMode;
                        t.Call = radioEntry[t.Slot].Callsign;
                    }
                    catch (Exception)
                    {
                        IsConnected = false;
                        entryActiveCount = 0;
                        t.Mode = Mode.CW;
                        t.RxFreq = 3.5;
                        t.Call = null;
                        return false;
                    }
                }
                
                // Records the latest split per slot; only a debug line depends on whether it
                // changed.
                if(t.Split != split[t.Slot])
                {
                    Debug.WriteLine("}}}} Split changed " + t.Slot.ToString() + " " + t.Split.ToString());
                    split[t.Slot] = t.Split;
                }
            }
            return true;
        }

        /// <summary>
        /// Writes a Tune into its slot, scaling frequencies by 1000. With a split value of 0, the
        /// transmit frequency equals the receive one, and the callsign is cleared or set from
        /// t.Call; for example, RxFreq 14.025 gives 14025 for both. With split, t.TxFreq is used
        /// and the callsign is left alone.
        /// </summary>
        public void SetEntry(Tune t)
        {
            short mode = 0;
            short split = 0;

            lock (pollLock)
            {
                if (IsConnected && radioEntry[t.Slot] != null)
                {
                    try
                    {
                        mode = (short)t.Mode;
                        split = (short)t.Split;
                        double txFreq = t.RxFreq;
                        if(split != 0) txFreq = t.TxFreq;
                        else
                        {
                            if (t.Call == null || t.Call == "")
                                radioEntry[t.Slot].ClearEntry();
                            else
                                radioEntry[t.Slot].Callsign = t.Call;
                        }

                        radioEntry[t.Slot].SetLogFrequencyEx(mode, t.RxFreq * 1000.0, txFreq * 1000.0, split);

                    }
                    catch (Exception)
                    {
                        IsConnected = false;
                        entryActiveCount = 0;
                    }
                }
            }
        }

        /// <summary>
        /// Moves keyboard focus to entry f under the poll lock; f must be 0 to 3.
        /// </summary>
        public void SetFocus(int f)
        {
            lock (pollLock)
            {
                if (IsConnected && radioEntry[f] != null)
                {
                    try
                    {
                        radioEntry[f].SetKeyboardFocus();
                    }
                    catch (Exception)
                    {
                        IsConnected = false;
                        entryActiveCount = 0;
                    }
                }
            }
        }

        private void blockActivate_Tick(object sender, EventArgs e)
        {
            blockActivate = false;
        }

        /// <summary>
        /// For each slot below entryActiveCount, reads the entry and, when the reading differs from
        /// radioTune by Tune.Equals, stores it and raises EntryChanged. A slot's first reading,
        /// where the stored RxFreq is still 0.0, is only stored and ends the tick there, so that
        /// tick neither raises the event nor checks focus.
        /// </summary>
        private void pollEntry_Tick(object sender, EventArgs e)
        {
            if (pollBlock) return;
            lock (pollLock)
            {
                try
                {
                    pollBlock = true;
                    Tune t = default(Tune);
                    for (int i = 0; i < entryActiveCount; i++)
                    {
                        if (radioEntry[i] != null)
                        {
                            t.Slot = i;
                            if (GetEntry(ref t))
                            {
                                if (!t.Equals(radioTune[i]))
                                {
                                    Tune prevt = radioTune[i];
                                    radioTune[i] = t;
                                    if (prevt.RxFreq == 0.0) return;
                                    Debug.WriteLine("<Fire Entry Changed>");
                                    OnEntryChanged(t);
                                }
                            }
                        }
                    }
                    if (WL != null)
                    {
                        WriteLog.SINGLEENTRY e1 = WL.GetCurrentEntry();
                        if (e1 != null)
                        {
                            short entryID = e1.GetEntryId();
                            // Logger entry ids are 1-based. Ids outside 1 to 4 are ignored, and
                            // the rest become slot indexes 0 to 3.
                            if (entryID >= 1 && entryID <= nEntry)
                            {
                                entryID--;
                                if (focusEntryID != entryID)
                                {
                                    focusEntryID = entryID;
                                    Debug.WriteLine("}}} FocusEntryID = " + focusEntryID.ToString());
                                    OnFocusChanged(focusEntryID);
                                }
                            }
                        }
                    }
                }
                catch (Exception)
                {
                    IsConnected = false;
                    entryActiveCount = 0;
                }
                finally
                {
                    pollBlock = false;
                }
            }
        }

        /// <summary>
        /// Raised on the timer thread with the boxed Tune as sender and empty event args.
        /// </summary>
        public event EventHandler EntryChanged;
        public void OnEntryChanged(Tune t)
        {
            if (EntryChanged != null)
                EntryChanged(t, EventArgs.Empty);
        }

        /// <summary>
        /// Raised on the timer thread with the zero-based slot, boxed, as sender.
        /// </summary>
        public event EventHandler FocusChanged;

        public void OnFocusChanged(int f)
        {
            if (FocusChanged != null)
                FocusChanged(f, EventArgs.Empty);
        }

    }
}
