/*
 * Exercises SyncMachine's transaction cycle and how LoggerConnection behaves with no logger
 * running. The theory runs one transaction from each side. The owner starts it and a second start
 * is refused. The other side answers through TryTransaction and then steps down with SetDone,
 * while Skimmer and Bandmap step down through SetNull. Only the Bandmap's last step ends the
 * transaction, after which the other side can start a new one. The steps column gives how many
 * reports each of the others needs for that owner: 2 when the radio owns, 3 when the logger owns
 * with a transmit frequency.
 */
using System.Threading;
using Bridge;
using Xunit;
using Proc = Bridge.Synchronizer.Proc;

public class BridgeTests
{
    [Theory]
    [InlineData(Proc.Radio, Proc.Logger, 0.0, 2)]
    [InlineData(Proc.Logger, Proc.Radio, 14.027, 3)]
    public void TransactionEndsWhenTheOthersHaveReported(Proc owner, Proc other, double txFreq, int steps)
    {
        var sync = new SyncMachine();
        Assert.True(sync.TryTransaction(owner, 1, 14.025, txFreq));
        Assert.False(sync.TryTransaction(owner, 1, 14.026, txFreq));
        Assert.True(sync.IsSyncProc(owner));
        Assert.True(sync.IsSyncProc(owner, 1, 14.025));

        // The other side answers through TryTransaction's done path, then steps on to Null.
        Assert.False(sync.TryTransaction(other, 1, 14.025, txFreq));
        for (int i = 1; i < steps; i++)
        {
            Assert.True(sync.IsActive(other));
            sync.SetDone(other, 1, 14.025);
        }
        Assert.False(sync.IsActive(other));
        for (int i = 0; i < steps; i++)
            sync.SetNull(Proc.Skimmer);
        for (int i = 1; i < steps; i++)
            Assert.False(sync.SetNull(Proc.Bandmap));
        Assert.True(sync.IsSyncActive);
        Assert.True(sync.SetNull(Proc.Bandmap));

        Assert.False(sync.IsSyncActive);
        Assert.True(sync.TryTransaction(other, 1, 14.025, 0.0));
    }

    [Fact]
    public void TimeoutEndsATransactionThatNobodyAnswers()
    {
        var sync = new SyncMachine();
        Assert.True(sync.TryTransaction(Proc.Radio, 0, 7.01, 0.0));
        // No side reports here, so the transaction has to end on its own once Timeout has passed;
        // the extra 500 ms leaves a margin.
        Thread.Sleep(sync.Timeout + 500);
        Assert.False(sync.IsSyncActive);
    }

    [Fact]
    public void LoggerConnectionWithNoLoggerIsDisconnectedAndEveryCallReturns()
    {
        var logger = new LoggerConnection();
        int newMult;

        Assert.False(logger.IsConnected);
        Assert.Equal(0, logger.EntryActiveCount);
        Assert.False(logger.EntryActive(0));
        Assert.Equal(0, logger.SeenThisContest("K1AB", 14.025, out newMult));
        logger.SendToBandmap("K1AB", 14.025, 0, 30);
        logger.SendToSpotList("K1AB", 14.025, "");
        logger.SendToNewSpot("K1AB", 14.025, "");
        logger.BlockActivate = true;
        logger.ClickTune(0, Mode.CW, 14.025, 14.027, Split.Yes, "K1AB", "W1AW");
        logger.SetEntry(new Tune(1, 14.025));
        logger.SetFocus(2);
        var t = new Tune(3, 0.0);
        // With no logger, GetEntry still returns true, and the connection stays disconnected after
        // every call.
        Assert.True(logger.GetEntry(ref t));
        Assert.False(logger.IsConnected);
    }
}
