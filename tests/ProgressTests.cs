/*
 * Checks NPIMProgress, the sink the PC sync tool reports to. Stage values become progress events
 * on the plug-in, scaled to a total of 1000. The tests also cover the abort flag and the abort
 * wait across Abort, SetAborted, Term and Init.
 */
using System.Linq;
using System.Threading.Tasks;
using NClientSync;
using Xunit;

namespace NClientSync.Tests
{
    public class ProgressTests
    {
        [Fact]
        public void StageCallbacksBecomeProgressEventsCappedAt1000()
        {
            NPIMClientSync sync = new NPIMClientSync();
            EventLog log = new EventLog(sync);
            NPIMProgress progress = new NPIMProgress();
            progress.Init(sync, 0);

            for (short stage = 0; stage < 3; stage++)
            {
                progress.SetStageRange(stage, 0, 4);
                for (short step = 1; step <= 4; step++)
                {
                    progress.SetStageValue(stage, step);
                }
            }
            Assert.Equal(12, log.Events.Count);
            // Each of the eight stages is worth 125 of 1000, so three full stages give 3 × 125 =
            // 375.
            Assert.Equal(375L, EventLog.Get(log.Events.Last(), "Done"));
            Assert.Equal(1000L, EventLog.Get(log.Events.Last(), "Total"));

            // Stage 8 lies outside stages 0 to 7. The call still raises an event, but Done stays
            // at 375.
            progress.SetStageValue(8, 1);
            Assert.Equal(13, log.Events.Count);
            Assert.Equal(375L, EventLog.Get(log.Events.Last(), "Done"));

            // An empty range counts as one step a call; five stages more overshoot 8 of 8.
            for (short stage = 3; stage < 8; stage++)
            {
                progress.SetStageRange(stage, 5, 5);
                progress.SetStageValue(stage, 5);
                progress.SetStageValue(stage, 5);
            }
            // Three stages plus ten full-stage calls would pass 1000, so Done is held at 1000.
            Assert.Equal(1000L, EventLog.Get(log.Events.Last(), "Done"));
        }

        [Fact]
        public void AbortAndSetAbortedMakeAbortedTrue()
        {
            NPIMProgress progress = new NPIMProgress();
            Assert.Equal(0, progress.Aborted());
            progress.Abort();
            Assert.Equal(1, progress.Aborted());

            progress = new NPIMProgress();
            progress.SetAborted();
            Assert.Equal(1, progress.Aborted());

            // Init also forgets a Term of an earlier run, so the next abort waits for its own.
            progress.Term();
            progress.Init(null, 0);
            Assert.Equal(0, progress.Aborted());
            // The wait runs on a pool thread so the test can time it. It is still blocked after
            // 500 ms and returns once Term is called.
            Task wait = Task.Run(() => progress.WaitAbortEvent());
            Assert.False(wait.Wait(500));
            progress.Term();
            Assert.True(wait.Wait(5000));
        }
    }
}
