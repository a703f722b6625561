using DynamicLongerDays;
using Xunit;

namespace Tests
{
    [Collection("Game")]
    public sealed class DayTests
    {
        public DayTests()
        {
            Game.Reset();
        }

        [Fact]
        public void LandedMorningRunsTheClockFasterThanVanilla()
        {
            Assert.Contains("Dynamic Longer Days 1.1.0 loaded (clock hook: ok, 24h clock: ok)", Loader.StartupLog);
            Game.Land();
            float before = Game.Day.normalizedTimeOfDay;
            Game.Frames(100);

            float vanilla = 100 * Game.Dt / Game.Day.lengthOfDaySeconds;
            Assert.True(Game.Day.normalizedTimeOfDay - before > 1.5f * vanilla);
            Assert.Equal(1f, Game.Day.globalTimeSpeedMultiplier);
        }
    }
}
