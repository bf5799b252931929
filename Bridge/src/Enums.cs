namespace Bridge
{
    public enum RXITMode { Linked, Independent }

    public enum FlexControlSliceAssignment { None, Active, Slot1, Slot2, Slot3, Slot4 }

    public enum FlexControlKnobFunction { None, TuneSlice, TuneRIT, TuneXIT, TuneAF, TuneAGCT }

    /// <summary>
    /// The logger's mode numbers; LoggerConnection casts them both ways.
    /// </summary>
    public enum Mode { None = 0, LSB = 1, USB = 2, CW = 3, FM = 4, AM = 5, FSK = 6 }

    public enum Split { No = 0, Yes = 1 }

    /// <summary>
    /// The participants of a SyncMachine transaction and the states each passes through.
    /// </summary>
    public abstract class Synchronizer
    {
        public enum Proc { None, Radio, Skimmer, Logger, Bandmap }

        /// <summary>
        /// An armed participant (PublishActive, ReceiveActive) steps down one state per report until Null.
        /// </summary>
        public enum State { None, Null, Active, PublishActive, ReceiveActive }
    }
}
