/*
 * Checks the single-instance handoff through the static SingletonManager: the first Start wins,
 * the second returns false, and its arguments, spaces and all, reach the first instance's
 * CommandLineChanged handler.
 */
using System;
using System.Threading.Tasks;
using Sollaza.MacDrive.MainApp.Services;
using Xunit;

namespace Sollaza.MacDrive.MainApp.Tests
{
    public class SingletonManagerTests
    {
        [Fact]
        public void ASecondInstanceHandsItsCommandLineToTheFirst()
        {
            var received = new TaskCompletionSource<string[]>();
            EventHandler<CommandLineEventArgs> handler = (sender, e) => received.TrySetResult(e.CommandLineArgs);
            SingletonManager.CommandLineChanged += handler;
            try
            {
                Assert.True(SingletonManager.Start(new string[0]));
                Assert.False(SingletonManager.Start(new[] { @"/volume:E:\", "second word" }));

                // The arguments come through the event rather than through Start's return value,
                // so the test waits up to ten seconds for the handler.
                Assert.True(received.Task.Wait(TimeSpan.FromSeconds(10)));
                Assert.Equal(new[] { @"/volume:E:\", "second word" }, received.Task.Result);
            }
            finally
            {
                SingletonManager.CommandLineChanged -= handler;
                SingletonManager.Stop();
            }
        }
    }
}
