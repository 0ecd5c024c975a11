using Quadatec.RepositoryConnector.UpdateChecker;
using System;
using System.Threading.Tasks;
using Xunit;

namespace Quadatec.RepositoryConnector.Tests
{
    public class RepositoryDispatcherTests
    {
        /// <summary>Checks once; the args of the event it raised, or null when it raised none in time</summary>
        static async Task<UpdateCheckedEventArgs> Check(RepositoryDispatcher dispatcher, bool auto, Action finish = null, int seconds = 20)
        {
            var raised = new TaskCompletionSource<UpdateCheckedEventArgs>(TaskCreationOptions.RunContinuationsAsynchronously);
            RepositoryDispatcher.UpdateCheckEventHandler handler = (sender, args) => raised.TrySetResult(args);
            dispatcher.UpdateCheckedSuccessfull += handler;
            dispatcher.UpdateCheckedFailed += handler;
            dispatcher.CheckUpdate(auto, finish);
            var result = await Task.WhenAny(raised.Task, Task.Delay(seconds * 1000)) == raised.Task ? await raised.Task : null;
            dispatcher.UpdateCheckedSuccessfull -= handler;
            dispatcher.UpdateCheckedFailed -= handler;
            return result;
        }

        [Fact]
        public async Task CheckReportsTheAppsReleaseAndRunsTheFinishAction()
        {
            using (var server = new RepositoryServer("editor"))
            {
                var dispatcher = new RepositoryDispatcher("editor") { CurrentVersion = "1.0.0", RepositoryLink = server.RepositoryLink };

                var args = await Check(dispatcher, true);
                Assert.Null(args.Error);
                Assert.True(args.NewRelease);
                Assert.True(args.StartUpdatePermission);
                Assert.True(args.Auto);
                Assert.Equal("Faster.", args.UpdateMessage);
                Assert.Equal("2.0.0", dispatcher.NewRelease);
                Assert.Equal(server.Url + "setup.msi", dispatcher.AppLink);
                Assert.Equal(server.Url + "update.zip", dispatcher.UpdateLink);

                dispatcher.CurrentVersion = "2.0.0";
                var finished = new TaskCompletionSource<bool>();
                args = await Check(dispatcher, false, () => finished.SetResult(true));
                Assert.Null(args.Error);
                Assert.False(args.NewRelease);
                Assert.False(args.StartUpdatePermission);
                Assert.False(args.Auto);
                Assert.True(await finished.Task.Within(20));
            }
        }

        [Fact]
        public async Task CheckOfAnAppThatTheRepositoryLacksFailsUnlessAuto()
        {
            using (var server = new RepositoryServer("editor"))
            {
                var dispatcher = new RepositoryDispatcher("viewer") { CurrentVersion = "1.0.0", RepositoryLink = server.RepositoryLink };

                var args = await Check(dispatcher, false);
                Assert.NotEmpty(args.Error);
                Assert.False(args.NewRelease);

                Assert.Null(await Check(dispatcher, true, seconds: 3));
            }
        }
    }
}
