using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using Flex.Smoothlake.FlexLib;

namespace Bridge
{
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
        public Radio radio;
        public RadioList RadioList = new RadioList();
        public SliceList SliceList = new SliceList();
        public PanadapterList PanadapterList = new PanadapterList();
        public List<TuneStep> TuneStepList = new List<TuneStep>();
        public int TuneStepIndex = 2;
        public bool RxitLink;
        public bool RxitToggle;
        public bool KnobActiveSkipLocked;
        private FlexControlInterface flexControlInterface;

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
            accelBox.Click += (s, e) => flexControlInterface.TuningAcceleration = accelBox.IsChecked == true;
            rxitLinkBox.Click += (s, e) => RxitLink = rxitLinkBox.IsChecked == true;
            rxitToggleBox.Click += (s, e) => RxitToggle = rxitToggleBox.IsChecked == true;
            skipLockedBox.Click += (s, e) => KnobActiveSkipLocked = skipLockedBox.IsChecked == true;

            API.RadioAdded += radioAdded;
            API.Init();
        }

        private void setTuneStep()
        {
            Slice s = flexControlInterface.getSlice();
            if (s != null && TuneStepIndex >= 0)
                s.TuneStep = TuneStepList[TuneStepIndex].StepHz;
        }

        /// <summary>
        /// Connects the radio that the command line names, by serial or nickname, else the first found.
        /// </summary>
        private void radioAdded(Radio found)
        {
            RadioList.Add(found);
            if (radio != null) return;
            if (App.RadioArg != "" && App.RadioArg != found.Serial && App.RadioArg != found.Nickname) return;

            radio = found;
            radio.PanadapterAdded += panadapterAdded;
            radio.PanadapterRemoved += pan => PanadapterList.Remove(pan);
            radio.SliceAdded += sliceAdded;
            radio.SliceRemoved += slice => SliceList.Remove(slice);
            radio.Connect();
            RadioList.RefreshItem(RadioList.IndexOf(radio));
        }

        private void panadapterAdded(Panadapter pan)
        {
            PanadapterList.Add(pan);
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
            int index = SliceList.IndexOf(slice);
            if (index >= 0) SliceList.RefreshItem(index);
        }

        /// <summary>
        /// The index of the slice on the panadapter whose DAX I/Q channel is slot + 1, else -1.
        /// </summary>
        public int getIQSlice(int slot)
        {
            if (radio == null) return -1;
            foreach (Slice s in radio.SliceList)
                if (s.Panadapter != null && s.Panadapter.DAXIQChannel == slot + 1)
                    return s.Index;
            return -1;
        }

        protected override void OnClosed(EventArgs e)
        {
            flexControlInterface.Cleanup();
            base.OnClosed(e);
        }
    }
}
