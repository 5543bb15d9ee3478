/*
 * Checks three app pieces: AsyncCommand's CanExecute gate and how it handles a throwing action,
 * MainThreadInvoker handing failures of posted work back through its task, and Translator's
 * resource lookup.
 */
using System;
using System.Threading.Tasks;
using Phx42.Commands;
using Phx42.Services;
using Xunit;

namespace Phx42.Tests
{
    public class AppPartsTests
    {
        [Fact]
        public async Task AsyncCommandFollowsItsCanExecuteAndKeepsAFailureInside()
        {
            var allowed = false;
            var raised = 0;
            var ran = false;
            // The action always throws, so the awaited Execute below proves that the failure is
            // caught inside the command.
            var command = new AsyncCommand(() => { ran = true; throw new InvalidOperationException("device gone"); }, () => allowed);
            command.CanExecuteChanged += (s, e) => raised++;

            Assert.False(command.CanExecute(null));
            allowed = true;
            // Each RaiseCanExecuteChanged fires CanExecuteChanged once, and CanExecute then reads
            // the delegate again.
            command.RaiseCanExecuteChanged();
            Assert.Equal(1, raised);
            Assert.True(command.CanExecute(null));

            await command.Execute();
            Assert.True(ran);
        }

        [Fact]
        public async Task WorkPostedToTheMainThreadHandsItsFailureBackToTheCaller()
        {
            RunningApp.Start();
            var invoker = new MainThreadInvoker();
            // Both the Task-returning form and the generic form must fault their task with the
            // thrown exception, not lose it on the main thread.
            var failed = invoker.BeginInvoke(() => Task.FromException(new InvalidOperationException("no page")));
            await Assert.ThrowsAsync<InvalidOperationException>(() => failed.WaitAsync(TimeSpan.FromSeconds(30)));
            var failedWithResult = invoker.BeginInvoke<bool>(() => throw new InvalidOperationException("no page"));
            await Assert.ThrowsAsync<InvalidOperationException>(() => failedWithResult.WaitAsync(TimeSpan.FromSeconds(30)));
        }

        [Fact]
        public void TranslatorFindsTheAppResourcesAndLeavesUnknownTextAlone()
        {
            Assert.Equal("Select Site", Translator.Translate("SelectSite"));
            // A key with no resource comes back unchanged.
            Assert.Equal("NoSuchKey", Translator.Translate("NoSuchKey"));
        }
    }
}
