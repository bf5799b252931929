// Stand-in for WriteLog's automation interop types (namespace WriteLog), with the members
// LoggerConnection calls. On Windows the real ones come from WriteLog's type library; the running
// logger hands its Document in through Marshal.GetActiveObject, so only the interfaces are here.
namespace WriteLog
{
    public interface Document
    {
        SINGLEENTRY CreateEntry();
        SINGLEENTRY GetEntry(short entry);
        SINGLEENTRY GetCurrentEntry();
        void NewSpot2(string call, double rxFreq, double txFreq, int source, string note, string tag);
        void NewSpotEx(string call, double rxFreq, double txFreq, int source, string tag);
    }

    public interface SINGLEENTRY
    {
        string Callsign { get; set; }
        short GetEntryId();
        void GetLogFrequency(ref short mode, ref double rxFreq, ref double txFreq, ref short split);
        void SetLogFrequency(int source, int freq);
        void SetLogFrequencyEx(short mode, double rxFreq, double txFreq, short split);
        void ClearEntry();
        short SeenThisContest();
        void Dupe();
        short GetFieldAttributesN(short field);
        short IsNewMultiplier(short field);
        void MapStation(int timeOut, short status);
        void Activate();
        void SetKeyboardFocus();
    }
}
