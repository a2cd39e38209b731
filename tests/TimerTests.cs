/*
 * Tests Engine.Tick, which lowers State.Remaining only on active ticks of an enabled
 * configuration. It returns true once, on the tick that makes the round due.
 */
using Xunit;

namespace MelsaTia.Tests
{
    public class TimerTests
    {
        [Fact]
        public void FifteenMinutesFallDueOnThe450thActiveTick()
        {
            var settings = new Settings { Minutes = 15 };
            var engine = new Engine(settings, LessonTests.Bank());
            Assert.False(engine.Tick(2, false));
            Assert.Equal(900, settings.State.Remaining);
            // An hour-long step and a negative step together lower Remaining by only 2, so neither
            // counts at face value.
            Assert.False(engine.Tick(3600, true));
            Assert.False(engine.Tick(-5, true));
            Assert.Equal(898, settings.State.Remaining);
            // 448 more 2-second ticks leave 2 seconds; the next one is the 450th counted.
            for (int i = 2; i < 450; i++) Assert.False(engine.Tick(2, true));
            Assert.False(settings.State.Due);
            Assert.True(engine.Tick(2, true));
            Assert.True(settings.State.Due);
            Assert.False(engine.Tick(2, true));

            engine.Reset();
            Assert.False(settings.State.Due);
            Assert.Equal(900, settings.State.Remaining);
        }

        [Fact]
        public void DisabledConfigNeverCounts()
        {
            var settings = new Settings { Minutes = 1, Enabled = false };
            var engine = new Engine(settings, LessonTests.Bank());
            for (int i = 0; i < 40; i++) Assert.False(engine.Tick(2, true));
            // Remaining stays at 900, not the 60 that one minute would give.
            Assert.Equal(900, settings.State.Remaining);
            Assert.False(settings.State.Due);
        }
    }
}
