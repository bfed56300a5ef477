/*
 * Tests PromptShareDirectory. A repeated WSL warning for one path reads the settings only once,
 * and asking to share a path whose toast fails answers false within a bounded time.
 */
using System;
using System.Threading.Tasks;
using Docker.Core;
using Docker.WPF;
using Xunit;

namespace Docker.WPF.Tests
{
    public class PromptShareDirectoryTests
    {
        /// <summary>
        /// Counts Get calls. The other members throw, so any attempt to write the settings fails
        /// the test.
        /// </summary>
        private class CountingSettingsLoader : ISettingsLoader
        {
            public int Reads;
            public Settings Get()
            {
                Reads++;
                return new Settings { SkipWSLMountPerfWarning = true };
            }
            public Settings SaveChanges(Action<Settings> changes) => throw new NotSupportedException();
            public void ResetSettingsFile() => throw new NotSupportedException();
        }

        [Fact]
        public void WslWarningIsThrottledBeforeTheSettingsAreRead()
        {
            var settings = new CountingSettingsLoader();
            var prompt = new PromptShareDirectory(settings);
            // The same path warned twice reads the settings once.
            prompt.WarnWslBadPractice(@"C:\work");
            prompt.WarnWslBadPractice(@"C:\work");
            Assert.Equal(1, settings.Reads);
        }

        [Fact]
        public async Task SharingAsksTheUserAboutThePathAndAToastThatFailsRefuses()
        {
            using (var toasts = new ShownToasts())
            {
                var answer = new PromptShareDirectory(new CountingSettingsLoader()).PromptUserAsync(@"C:\work");
                // The ten-second delay bounds the wait: if the delay finishes first, Same fails
                // instead of the test hanging.
                Assert.Same(answer, await Task.WhenAny(answer, Task.Delay(10000)));
                Assert.False(await answer);
                Assert.Contains(@"Docker wants to access to C:\work.", toasts.ToString());
            }
        }
    }
}
