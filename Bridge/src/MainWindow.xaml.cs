/*
 * Joins one FlexLib radio, a FlexControl knob and a logger connection in a single window. The
 * constructor fills the option boxes, hooks their changes, connects the logger, starts a
 * one-second status timer and only then starts radio discovery. Slice frequency changes and logger
 * entry changes both go through one shared SyncMachine. A change starts or joins a transaction
 * there, and the far side's echo of it is counted as a report instead of being sent back again.
 * Radio spots go to the logger in the form spotTarget picks, and a spot clicked on a panadapter
 * tunes the logger entry of its slot. Slots are worked out afresh from the radio's slices on every
 * call, not cached.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Flex.Smoothlake.FlexLib;
using Proc = Bridge.Synchronizer.Proc;

namespace Bridge
{
    /// <summary>
    /// One entry of the tune step box; setTuneStep writes its StepHz to the knob's slice as that
    /// slice's TuneStep.
    /// </summary>
    public class TuneStep
    {
        public int StepHz { get; set; }
    }

    /// <summary>
    /// Joins the radio, the FlexControl knob and the logger. Slot n is the slice on the panadapter of
    /// DAX I/Q channel n + 1, and logger entry n.
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// The one radio this window connects; null until radioAdded accepts one, and getIQSlice
        /// then reports no slots at all.
        /// </summary>
        public Radio radio;
        public RadioList RadioList = new RadioList();
        public SliceList SliceList = new SliceList();
        public PanadapterList PanadapterList = new PanadapterList();
        public List<TuneStep> TuneStepList = new List<TuneStep>();
        /// <summary>
        /// Index into TuneStepList, so it starts at the 100 Hz step; it follows the box's selection
        /// and may become -1 when the box has none.
        /// </summary>
        public int TuneStepIndex = 2;
        public bool RxitLink;
        public bool RxitToggle;
        public bool KnobActiveSkipLocked;
        private FlexControlInterface flexControlInterface;
        private LoggerConnection logger;
        /// <summary>
        /// Shared by sliceChanged and entryChanged, so a change one side starts is recognized when
        /// the other side reports it back.
        /// </summary>
        private SyncMachine sync = new SyncMachine();
        /// <summary>
        /// Where spots go: 0 the bandmap, 1 the spot list, 2 a new spot.
        /// </summary>
        private int spotTarget;
        /// <summary>
        /// When set, a clicked spot sets the logger's BlockActivate before ClickTune is called.
        /// </summary>
        private bool keepFocus;
        /// <summary>
        /// Passed as the timeout argument of every SendToBandmap call.
        /// </summary>
        private const int bandmapTimeOut = 30;

        public MainWindow()
        {
            InitializeComponent();
            radioView.ItemsSource = RadioList;
            sliceView.ItemsSource = SliceList;
            panView.ItemsSource = PanadapterList;

            flexControlInterface = new FlexControlInterface(this);
            flexControlInterface.FlexControl = Flex.Control.FlexControl.GetDevice();
            foreach (int hz in new[] { 10, 50, 100, 250, 500, 1000, 2500, 10000 })
                TuneStepList.Add(new TuneStep { StepHz = hz });
            tuneStepBox.ItemsSource = TuneStepList;
            // The initial selections are set before the SelectionChanged handlers below are
            // attached, so they do not write back to the knob interface or call setTuneStep.
            tuneStepBox.SelectedIndex = TuneStepIndex;
            sliceAssignBox.ItemsSource = Enum.GetValues(typeof(FlexControlSliceAssignment));
            sliceAssignBox.SelectedItem = flexControlInterface.SliceAssignment;
            foreach (ComboBox box in new[] { leftBox, midBox, rightBox, knobBox })
                box.ItemsSource = Enum.GetValues(typeof(FlexControlKnobFunction));
            leftBox.SelectedItem = flexControlInterface.ButtonLeftFunction;
            midBox.SelectedItem = flexControlInterface.ButtonMidFunction;
            rightBox.SelectedItem = flexControlInterface.ButtonRightFunction;
            knobBox.SelectedItem = flexControlInterface.ButtonKnobFunction;
            accelBox.IsChecked = flexControlInterface.TuningAcceleration;

            sliceAssignBox.SelectionChanged += (s, e) =>
            {
                flexControlInterface.SliceAssignment = (FlexControlSliceAssignment)sliceAssignBox.SelectedItem;
                // A new assignment can put the knob on another slice, so the chosen step is
                // applied again to whatever slice it now drives.
                setTuneStep();
            };
            leftBox.SelectionChanged += (s, e) => flexControlInterface.ButtonLeftFunction = (FlexControlKnobFunction)leftBox.SelectedItem;
            midBox.SelectionChanged += (s, e) => flexControlInterface.ButtonMidFunction = (FlexControlKnobFunction)midBox.SelectedItem;
            rightBox.SelectionChanged += (s, e) => flexControlInterface.ButtonRightFunction = (FlexControlKnobFunction)rightBox.SelectedItem;
            knobBox.SelectionChanged += (s, e) => flexControlInterface.ButtonKnobFunction = (FlexControlKnobFunction)knobBox.SelectedItem;
            tuneStepBox.SelectionChanged += (s, e) =>
            {
                TuneStepIndex = tuneStepBox.SelectedIndex;
                setTuneStep();
            };
            // IsChecked is a nullable bool, so only a checked box counts as true.
            accelBox.Click += (s, e) => flexControlInterface.TuningAcceleration = accelBox.IsChecked == true;
            rxitLinkBox.Click += (s, e) => RxitLink = rxitLinkBox.IsChecked == true;
            rxitToggleBox.Click += (s, e) => RxitToggle = rxitToggleBox.IsChecked == true;
            skipLockedBox.Click += (s, e) => KnobActiveSkipLocked = skipLockedBox.IsChecked == true;

            spotTargetBox.ItemsSource = new[] { "Bandmap", "Spot list", "New spot" };
            spotTargetBox.SelectedIndex = spotTarget;
            spotTargetBox.SelectionChanged += (s, e) => spotTarget = spotTargetBox.SelectedIndex;
            keepFocusBox.Click += (s, e) => keepFocus = keepFocusBox.IsChecked == true;
            connectButton.Click += (s, e) => connectLogger();
            // Connects once at start; the button makes a fresh connection, and the timer keeps the
            // status line current without any events.
            connectLogger();
            var loggerTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            loggerTimer.Tick += (s, e) => showLogger();
            loggerTimer.Start();

            API.RadioAdded += radioAdded;
            // The handler is attached before Init so that radios reported during Init still reach
            // radioAdded.
            API.Init();
        }

        private void connectLogger()
        {
            // The old connection's handlers are detached first, so a replaced connection can no
            // longer tune slices or move focus.
            if (logger != null)
            {
                logger.EntryChanged -= entryChanged;
                logger.FocusChanged -= focusChanged;
            }
            logger = new LoggerConnection();
            logger.EntryChanged += entryChanged;
            logger.FocusChanged += focusChanged;
            showLogger();
        }

        private void showLogger()
        {
            string entries = "";
            // Four logger entries, shown by number when active: with entries 1 and 3 active the
            // text ends " 1 - 3 -".
            for (int slot = 0; slot < 4; slot++)
                entries += logger.EntryActive(slot) ? " " + (slot + 1) : " -";
            loggerStatus.Text = (logger.IsConnected ? "connected, entries" : "disconnected, entries") + entries;
        }

        private void setTuneStep()
        {
            Slice s = flexControlInterface.getSlice();
            // getSlice may give null when the knob drives no slice, and the index is -1 while the
            // box has no selection; either case leaves the step untouched.
            if (s != null && TuneStepIndex >= 0)
                s.TuneStep = TuneStepList[TuneStepIndex].StepHz;
        }

        /// <summary>
        /// Connects the radio that the command line names, by serial or nickname; when it names none, the
        /// first found.
        /// </summary>
        private void radioAdded(Radio found)
        {
            // Every radio found is listed, including radios that are never connected.
            RadioList.Add(found);
            if (radio != null) return;
            // With a name given, a radio matching neither its serial nor its nickname is only
            // listed; an empty RadioArg accepts the first radio found.
            if (App.RadioArg != "" && App.RadioArg != found.Serial && App.RadioArg != found.Nickname) return;

            radio = found;
            radio.PanadapterAdded += panadapterAdded;
            radio.PanadapterRemoved += pan => PanadapterList.Remove(pan);
            radio.SliceAdded += sliceAdded;
            radio.SliceRemoved += slice => SliceList.Remove(slice);
            radio.SpotAdded += spotAdded;
            radio.SpotTriggered += spotTriggered;
            // The handlers are attached before Connect, so panadapters and slices reported while
            // connecting are caught.
            radio.Connect();
            // Redraws the radio's row so the view shows that it is now the connected one.
            RadioList.RefreshItem(RadioList.IndexOf(radio));
        }

        private void panadapterAdded(Panadapter pan)
        {
            PanadapterList.Add(pan);
            // The row is looked up on each change because removal can shift indices; a removed
            // panadapter gives -1 and is skipped.
            pan.PropertyChanged += (s, e) =>
            {
                int index = PanadapterList.IndexOf(pan);
                if (index >= 0) PanadapterList.RefreshItem(index);
            };
        }

        private void sliceAdded(Slice slice)
        {
            SliceList.Add(slice);
            slice.PropertyChanged += sliceChanged;
        }

        private void sliceChanged(object sender, PropertyChangedEventArgs e)
        {
            Slice slice = (Slice)sender;
            // Redraws the slice's row on any property change; a slice already removed from the
            // list gives -1 and is skipped.
            int index = SliceList.IndexOf(slice);
            if (index >= 0) SliceList.RefreshItem(index);

            // Only a slice on the panadapter of DAX I/Q channel 1 to 4 takes part in syncing with
            // the logger.
            int slot = slotOf(slice);
            if (slot < 0) return;
            // A frequency change that starts a transaction, or comes during one the radio owns, is
            // written to the logger entry; any other change is the radio taking the logger's
            // frequency and is reported.
            if (e.PropertyName == "Freq")
            {
                // The slice transmits on its receive frequency, so no transmit frequency is passed.
                if (sync.TryTransaction(Proc.Radio, slot, slice.Freq, 0.0) || sync.IsSyncProc(Proc.Radio))
                    logger.SetEntry(new Tune(slot, modeOf(slice.DemodMode), slice.Freq, slice.Freq, Split.No, "", ""));
                else
                    reported(Proc.Radio, slot, slice.Freq);
            }
            else if (e.PropertyName == "Active" && slice.Active)
                logger.SetFocus(slot);
        }

        /// <summary>
        /// The logger's entry changed: its sender is the entry's Tune.
        /// </summary>
        private void entryChanged(object sender, EventArgs e)
        {
            Tune t = (Tune)sender;
            // A slot whose panadapter carries no slice, or no connected radio, leaves the logger's
            // change unanswered.
            Slice slice = sliceOf(t.Slot);
            if (slice == null) return;
            // Mirrors sliceChanged: a logger change that starts or belongs to a logger transaction
            // tunes the slice, and any other is the logger echoing the radio and is reported.
            if (sync.TryTransaction(Proc.Logger, t.Slot, t.RxFreq, t.TxFreq) || sync.IsSyncProc(Proc.Logger))
            {
                // A slice already on the frequency raises no change: the radio has taken it.
                if (Math.Abs(slice.Freq - t.RxFreq) < 0.000001)
                    reported(Proc.Radio, t.Slot, t.RxFreq);
                else
                    slice.Freq = t.RxFreq;
            }
            else
                reported(Proc.Logger, t.Slot, t.RxFreq);
        }

        /// <summary>
        /// The side that did not start the transaction has taken the change: TryTransaction's done path
        /// stepped it once and it steps on to Null; Skimmer and Bandmap, which this window has no link
        /// to, report through SetNull. The last report ends the transaction.
        /// </summary>
        private void reported(Proc proc, int slot, double rxFreq)
        {
            while (sync.IsActive(proc)) sync.SetDone(proc, slot, rxFreq);
            while (sync.IsActive(Proc.Skimmer)) sync.SetNull(Proc.Skimmer);
            while (sync.IsActive(Proc.Bandmap)) sync.SetNull(Proc.Bandmap);
        }

        /// <summary>
        /// The logger's focus moved: its sender is the slot.
        /// </summary>
        private void focusChanged(object sender, EventArgs e)
        {
            // The sender is the slot as a boxed int; focus on a slot with no slice is ignored.
            Slice slice = sliceOf((int)sender);
            if (slice != null) slice.Active = true;
        }

        private void spotAdded(Spot spot)
        {
            int newMult;
            // A nonzero dupe means the call was already worked this contest; newMult comes back
            // nonzero for a new multiplier, and dupe outranks it, so a dupe spotted by W1AW is
            // tagged "dupe W1AW".
            short dupe = logger.SeenThisContest(spot.Callsign, spot.RXFrequency, out newMult);
            string tag = (dupe != 0 ? "dupe " : newMult != 0 ? "mult " : "") + spot.Spotter;
            // Only the bandmap gets the numeric status instead of the text tag; any spotTarget
            // other than 0 or 1 is sent as a new spot.
            switch (spotTarget)
            {
                case 0:
                    // Bandmap status: 1 dupe, 2 new multiplier, 0 neither.
                    logger.SendToBandmap(spot.Callsign, spot.RXFrequency, (short)(dupe != 0 ? 1 : newMult != 0 ? 2 : 0), bandmapTimeOut);
                    break;
                case 1:
                    logger.SendToSpotList(spot.Callsign, spot.RXFrequency, tag);
                    break;
                default:
                    logger.SendToNewSpot(spot.Callsign, spot.RXFrequency, tag);
                    break;
            }
        }

        /// <summary>
        /// A spot clicked on a panadapter tunes the logger entry of the slot whose slice is on it.
        /// </summary>
        private void spotTriggered(Spot spot, Panadapter pan)
        {
            // Slots count from DAX I/Q channel 1: channel 2 gives slot 1, and a panadapter on
            // channel 0 gives -1 and is ignored, as is one whose channel carries no slice.
            int slot = pan.DAXIQChannel - 1;
            if (slot < 0 || slot > 3 || getIQSlice(slot) < 0) return;
            // Split only when the spot has a transmit frequency that differs from its receive one:
            // RX 14.025 with TX 14.027 is split, while TX 0 or TX equal to RX sends RX as both.
            bool split = spot.TXFrequency > 0 && Math.Abs(spot.TXFrequency - spot.RXFrequency) > 0.000001;
            if (keepFocus) logger.BlockActivate = true;
            logger.ClickTune(slot, modeOf(spot.Mode), spot.RXFrequency, split ? spot.TXFrequency : spot.RXFrequency,
                split ? Split.Yes : Split.No, spot.Callsign, spot.Spotter);
        }

        /// <summary>
        /// Turns FlexLib's demodulation name into the logger's Mode number: RTTY is logged as FSK,
        /// and any unlisted name gives None.
        /// </summary>
        private static Mode modeOf(string mode)
        {
            switch (mode)
            {
                case "LSB": return Mode.LSB;
                case "USB": return Mode.USB;
                case "CW": return Mode.CW;
                case "FM": return Mode.FM;
                case "AM": return Mode.AM;
                case "RTTY": return Mode.FSK;
                default: return Mode.None;
            }
        }

        /// <summary>
        /// Tries the four slots in turn, each a scan of all slices, and gives -1 when no slot's
        /// panadapter holds this slice.
        /// </summary>
        private int slotOf(Slice slice)
        {
            for (int slot = 0; slot < 4; slot++)
                if (getIQSlice(slot) == slice.Index) return slot;
            return -1;
        }

        private Slice sliceOf(int slot)
        {
            int index = getIQSlice(slot);
            // The index is -1 whenever radio is null, so radio is never dereferenced here without
            // one.
            return index < 0 ? null : radio.FindSliceByIndex(index);
        }

        /// <summary>
        /// The index of the slice on the panadapter whose DAX I/Q channel is slot + 1, else -1.
        /// </summary>
        public int getIQSlice(int slot)
        {
            if (radio == null) return -1;
            // When several slices share the panadapter, the first one in the radio's slice list is
            // taken.
            foreach (Slice s in radio.SliceList)
                if (s.Panadapter != null && s.Panadapter.DAXIQChannel == slot + 1)
                    return s.Index;
            return -1;
        }

        protected override void OnClosed(EventArgs e)
        {
            // Lets the knob interface let go of its device before the window closes.
            flexControlInterface.Cleanup();
            base.OnClosed(e);
        }
    }
}
