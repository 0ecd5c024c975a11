/*
 * Tests RepositoryDispatcher.CheckUpdate against a RepositoryServer that lists only the app it was
 * built for, with version 2.0.0. Check subscribes to both result events and returns the first args
 * raised, or null after the timeout, so a test can assert that no event came at all.
 */
using Quadatec.RepositoryConnector.UpdateChecker;
using System;
using System.Threading.Tasks;
using Xunit;

namespace Quadatec.RepositoryConnector.Tests
{
    public class RepositoryDispatcherTests
    {
        /// <summary>Checks once; the args of the event raised, or null when none is raised in time</summary>
        static async Task<UpdateCheckedEventArgs> Check(RepositoryDispatcher dispatcher, bool auto, Action finish = null, int seconds = 20)
        {
            var raised = new TaskCompletionSource<UpdateCheckedEventArgs>(TaskCreationOptions.RunContinuationsAsynchronously);
            // Handlers from earlier Check calls stay attached to the same dispatcher; they call
            // TrySetResult on their own, already completed source, which just returns false.
            dispatcher.UpdateCheckedSuccessfull += (sender, args) => raised.TrySetResult(args);
            dispatcher.UpdateCheckedFailed += (sender, args) => raised.TrySetResult(args);
            dispatcher.CheckUpdate(auto, finish);
            return await Task.WhenAny(raised.Task, Task.Delay(seconds * 1000)) == raised.Task ? await raised.Task : null;
        }

        [Fact]
        public async Task CheckReportsTheAppsReleaseAndRunsTheFinishAction()
        {
            using (var server = new RepositoryServer("editor"))
            {
                var dispatcher = new RepositoryDispatcher("editor") { CurrentVersion = "1.0.0", RepositoryLink = server.RepositoryLink };
                var args = await Check(dispatcher, true);
                Assert.Null(args.Error);
                Assert.True(args.NewRelease && args.StartUpdatePermission && args.Auto);
                Assert.Equal("Faster.", args.UpdateMessage);
                Assert.Equal("2.0.0", dispatcher.NewRelease);
                // Both links come straight from repository.json, which is built from the server's
                // Url.
                Assert.Equal(server.Url + "setup.msi", dispatcher.AppLink);
                Assert.Equal(server.Url + "update.zip", dispatcher.UpdateLink);

                // The current version now equals the served 2.0.0, so the check must report no new
                // release.
                dispatcher.CurrentVersion = "2.0.0";
                var finished = new TaskCompletionSource<bool>();
                args = await Check(dispatcher, false, () => finished.SetResult(true));
                Assert.False(args.NewRelease || args.StartUpdatePermission || args.Auto);
                Assert.True(await RepositoryServer.Within(finished.Task, 20));
            }
        }

        [Fact]
        public async Task CheckOfAnAppThatTheRepositoryLacksFailsUnlessAuto()
        {
            using (var server = new RepositoryServer("editor"))
            {
                var dispatcher = new RepositoryDispatcher("viewer") { RepositoryLink = server.RepositoryLink };
                Assert.NotEmpty((await Check(dispatcher, false)).Error);
                // The repository has no viewer entry; with auto set, the check raises neither
                // event, and Check returns null after 3 seconds.
                Assert.Null(await Check(dispatcher, true, seconds: 3));
            }
        }
    }
}
