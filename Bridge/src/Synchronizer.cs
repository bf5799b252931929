/*
 * Defines Tune, a snapshot of one slot's mode, frequencies, split and spot text, and SyncMachine,
 * which runs one tuning transaction at a time across four participants: radio, skimmer, logger and
 * bandmap. TryTransaction lets the first participant that reports claim the transaction and sets
 * the other three to an active state. A later TryTransaction from another participant counts as
 * that participant finishing. SetDone and SetNull step a participant's state down, and once all
 * four are at or below State.Null, or the timeout fires, EndTransaction resets everything. Each of
 * these transitions takes transactionLock.
 */
namespace Bridge
{
    using System;
    using System.Timers;
    using System.Diagnostics;

    /// <summary>
    /// Value type, so copies are independent. Frequencies are kept in the caller's scale, which
    /// LoggerConnection multiplies by 1000 for the logger.
    /// </summary>
    public struct Tune
    {
        public int Slot;
        public Mode Mode;
        public double RxFreq;
        public double TxFreq;
        public Split Split;
        public string Call;
        public string Spotter;

        public Tune(int slot, Mode mode, double rxFreq, double txFreq, Split split, string call, string spotter)
        {
            Slot = slot;
            Mode = mode;
            RxFreq = rxFreq;
            TxFreq = txFreq;
            Split = split;
            Call = call;
            Spotter = spotter;
        }

        /// <summary>
        /// Form used for transaction targets: Mode.None, Split.No and empty strings. Two such Tunes
        /// therefore compare only by slot and frequencies.
        /// </summary>
        public Tune(int slot, double rxFreq, double txFreq)
        {
            Slot = slot;
            Mode = Mode.None;
            RxFreq = rxFreq;
            TxFreq = txFreq;
            Split = Split.No;
            Call = "";
            Spotter = "";
        }

        public Tune(int slot, double rxFreq)
        {
            Slot = slot;
            Mode = Mode.None;
            RxFreq = rxFreq;
            TxFreq = 0.0;
            Split = Split.No;
            Call = "";
            Spotter = "";
        }

        /// <summary>
        /// Looser test than Equals: the slot must match, and t.RxFreq must be within 0.0001 of
        /// either this receive or this transmit frequency. With a target of 14.025/14.030, a report
        /// of 14.030 matches through the transmit side.
        /// </summary>
        public bool Matches(Tune t)
        {
            return (Slot == t.Slot && (Math.Abs(RxFreq - t.RxFreq) < 0.0001 || Math.Abs(TxFreq - t.RxFreq) < 0.0001));
        }

        /// <summary>
        /// Compares all seven fields, frequencies within 1e-6 and strings by value.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj is Tune)
            {
                Tune t = (Tune)obj;
                return Slot == t.Slot &&
                    Mode == t.Mode &&
                    Math.Abs(RxFreq - t.RxFreq) < 0.000001 &&
                    Math.Abs(TxFreq - t.TxFreq) < 0.000001 &&
                    Split == t.Split &&
                    Call == t.Call &&
                    Spotter == t.Spotter;
            }
            return false;
        }
        public override int GetHashCode()
        {
            return
                Slot.GetHashCode() ^
                Mode.GetHashCode() ^
                RxFreq.GetHashCode() ^
                TxFreq.GetHashCode() ^
                Split.GetHashCode() ^
                Call.GetHashCode() ^
                Spotter.GetHashCode();
        }
    }


    /// <summary>
    /// Coordinates the synchronization between the logger and radio
    /// Uses a transaction concept to avoid endless update feedback loops
    /// Allows either radio or logger to initiate a transaction that automatically ends when both logger and radio have completed updating
    /// </summary>
    public class SyncMachine : Synchronizer
    {
        /// <summary>
        /// Per-participant progress in the current transaction. A participant counts as active at
        /// State.Active or above and as finished at State.Null or below.
        /// </summary>
        private State procRadio;
        private State procSkimmer;
        private State procLogger;
        private State procBandmap;
        public bool IsSyncActive { get { return syncProc != Proc.None; } }

        /// <summary>
        /// Target of a frequency transaction; slot -1 with 0.0 marks no target.
        /// </summary>
        public Tune targetTune = new Tune(-1, 0.0);
        /// <summary>
        /// Participant that started the current transaction, or Proc.None when idle.
        /// </summary>
        private Proc syncProc = Proc.None;
        private Timer transactionTimer;
        /// <summary>
        /// Read only by the constructor, so changing it later leaves the timer's interval
        /// unchanged.
        /// </summary>
        public int Timeout = 5000;
        private object transactionLock = new object();

        public SyncMachine()
        {
            // One-shot timeout, started by each successful TryTransaction and stopped by
            // EndTransaction.
            transactionTimer = new Timer(Timeout);
            transactionTimer.AutoReset = false;
            transactionTimer.Elapsed += new ElapsedEventHandler(transaction_Tick);
        }

        public bool IsSyncProc(Proc proc)
        {
            return syncProc == proc;
        }

        /// <summary>
        /// Compares with Equals against a Tune built from slot, freq and the target's own TxFreq.
        /// With targets from the three-argument constructor, this checks the owner, the slot and
        /// the receive frequency within 1e-6.
        /// </summary>
        public bool IsSyncProc(Proc proc, int slot, double freq)
        {
            if (syncProc == proc && targetTune.Equals(new Tune(slot, freq, targetTune.TxFreq)))
                return true;

            return false;
        }

        public bool IsActive(Proc proc)
        {
            switch (proc)
            {
                case Proc.Radio: return procRadio >= State.Active;
                case Proc.Skimmer: return procSkimmer >= State.Active;
                case Proc.Logger: return procLogger >= State.Active;
                case Proc.Bandmap: return procBandmap >= State.Active;
            }
            return false;
        }

        /// <summary>
        /// Steps the state down one enum value unless it is already at or below State.Null, and
        /// reports whether it is now at or below Null.
        /// </summary>
        private bool decrementState(ref State state)
        {
            if (state > State.Null) state--;
            return state <= State.Null;
        }

        /// <summary>
        /// Starts a transaction owned by proc and returns true, or returns false. It returns false
        /// when proc already owns the transaction, or when another participant owns it, in which
        /// case this call counts as proc's completion via SetDone. The initiator's own state is not
        /// set here, so it keeps its previous value.
        /// </summary>
        public bool TryTransaction(Proc proc)
        {
            lock (transactionLock)
            {
                string threadID = System.Threading.Thread.CurrentThread.Name;
                if (syncProc == proc)
                {
                    Debug.WriteLine("#? TryTransaction " + syncProc.ToString() + " REENTER " + proc.ToString() + " " + threadID);
                    return false;
                }
                if (syncProc != Proc.None)
                {
                    Debug.WriteLine("#? TryTransaction " + syncProc.ToString() + " DONE " + proc.ToString() + " " + threadID);
                    SetDone(proc);
                    return false;
                }
                syncProc = proc;
                Debug.WriteLine("#?>> TryTransaction " + syncProc.ToString() + " ACTIVE " + proc.ToString() + " ThreadID:" + threadID);

                if (proc != Proc.Radio) procRadio = State.Active;
                if (proc != Proc.Skimmer) procSkimmer = State.Active;
                if (proc != Proc.Logger) procLogger = State.Active;
                if (proc != Proc.Bandmap) procBandmap = State.Active;

                if (transactionTimer != null) transactionTimer.Start();
            }
            return true;
        }

        public bool TryTransaction(Proc proc, int slot, double rxFreq, double txFreq)
        {
            lock (transactionLock)
            {
                // A target without a transmit frequency starts the others at PublishActive,
                // otherwise at ReceiveActive. How many SetDone calls each then needs to reach
                // State.Null depends on how far that state sits above Null.
                State s = txFreq == 0.0 ? State.PublishActive : State.ReceiveActive;
                
                string threadID = System.Threading.Thread.CurrentThread.Name;
                if (syncProc == proc)
                {
                    Debug.WriteLine("# TryTransaction " + syncProc.ToString() + " " + slot.ToString() + " " + rxFreq.ToString() + " REENTER " + proc.ToString() + " " + threadID);
                    return false;
                }
                if (syncProc != Proc.None)
                {
                    Debug.WriteLine("# TryTransaction " + syncProc.ToString() + " " + slot.ToString() + " " + rxFreq.ToString() + " DONE " + proc.ToString() + " " + threadID);
                    // A participant reporting during another's transaction is counted as
                    // finishing; the frequency is compared with the target only for the debug log.
                    SetDone(proc, slot, rxFreq);
                    return false;
                }
                syncProc = proc;
                targetTune = new Tune(slot, rxFreq, txFreq);
                Debug.WriteLine("#>> TryTransaction " + syncProc.ToString() + " " + slot.ToString() + " " + rxFreq.ToString() + " " + txFreq.ToString() + " ACTIVE " + proc.ToString() + " " + threadID);
                if (proc != Proc.Radio) procRadio = s;
                if (proc != Proc.Skimmer) procSkimmer = s;
                if (proc != Proc.Logger) procLogger = s;
                if (proc != Proc.Bandmap) procBandmap = s;

                if (transactionTimer != null) transactionTimer.Start();
            }
            return true;
        }

        /// <summary>
        /// Same step-down and completion check as SetDone, ending the transaction once all four
        /// states are at or below State.Null.
        /// </summary>
        public bool SetNull(Proc proc)
        {
            Debug.WriteLine("## SetNull " + syncProc.ToString() + " " + proc.ToString());
            lock (transactionLock)
            {
                switch (proc)
                {
                    case Proc.Radio: decrementState(ref procRadio); break;
                    case Proc.Skimmer: decrementState(ref procSkimmer); break;
                    case Proc.Logger: decrementState(ref procLogger); break;
                    case Proc.Bandmap: decrementState(ref procBandmap); break;
                }
                bool done = procRadio <= State.Null && procSkimmer <= State.Null && procLogger <= State.Null && procBandmap <= State.Null;
                if (done)
                    EndTransaction();
                return done;
            }
        }

        public bool SetDone(Proc proc)
        {
            Debug.WriteLine("## SetDone " + syncProc.ToString() + " " + proc.ToString());
            lock (transactionLock)
            {
                switch (proc)
                {
                    case Proc.Radio: decrementState(ref procRadio); break;
                    case Proc.Skimmer: decrementState(ref procSkimmer); break;
                    case Proc.Logger: decrementState(ref procLogger); break;
                    case Proc.Bandmap: decrementState(ref procBandmap); break;
                }
                bool done = procRadio <= State.Null && procSkimmer <= State.Null && procLogger <= State.Null && procBandmap <= State.Null;
                if (done) 
                    EndTransaction();
                return done;
            }
        }

        /// <summary>
        /// The target match only chooses the debug message; the state is stepped down whether or
        /// not the tune matches.
        /// </summary>
        public bool SetDone(Proc proc, int slot, double freq)
        {
            Tune t = new Tune(slot, freq);
            if (!targetTune.Matches(t))
            {
                Debug.WriteLine("## SetDone " + syncProc.ToString() + " " + slot.ToString() + " " + freq.ToString() + " WRONG TUNE " + proc.ToString());
            }
            else
            {
                Debug.WriteLine("## SetDone " + syncProc.ToString() + " " + slot.ToString() + " " + freq.ToString() + " TUNE OK " + proc.ToString());
            }
            lock (transactionLock)
            {
                switch (proc)
                {
                    case Proc.Radio: decrementState(ref procRadio); break;
                    case Proc.Skimmer: decrementState(ref procSkimmer); break;
                    case Proc.Logger: decrementState(ref procLogger); break;
                    case Proc.Bandmap: decrementState(ref procBandmap); break;
                }
                bool done = procRadio <= State.Null && procSkimmer <= State.Null && procLogger <= State.Null && procBandmap <= State.Null;
                if (done) 
                    EndTransaction();
                return done;
            }
        }

        /// <summary>
        /// Sets every participant to State.None, the owner to Proc.None and the target to slot -1,
        /// then stops the timeout. When already idle it just repeats this reset.
        /// </summary>
        public void EndTransaction()
        {
            lock (transactionLock)
            {
                Debug.WriteLine("#>> EndTransaction " + syncProc.ToString() + " " + targetTune.Slot.ToString() + " " + targetTune.RxFreq.ToString());
                Debug.WriteLine("---");
                procRadio = State.None;
                procSkimmer = State.None;
                procLogger = State.None;
                procBandmap = State.None;
                syncProc = Proc.None;
                targetTune = new Tune(-1, 0.0);
                if (transactionTimer != null) transactionTimer.Stop();
            }
        }

        /// <summary>
        /// Fires on a thread-pool thread Timeout ms after the last successful TryTransaction,
        /// forcing the transaction to end even if not every participant has reported.
        /// </summary>
        private void transaction_Tick(object sender, EventArgs e)
        {
            Debug.WriteLine("##! Timeout " + syncProc.ToString() + " " + targetTune.Slot.ToString() + " " + targetTune.RxFreq.ToString());
            EndTransaction();
        }
    }
}
