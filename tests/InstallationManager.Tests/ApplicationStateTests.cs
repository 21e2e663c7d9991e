/*
 * Drives two process-wide singletons, the application state and the message handler, and checks
 * their effects through the log file the handler writes. Parallel test runs are turned off for the
 * whole assembly because every test class here shares such singletons and static tables.
 */
using System.IO;
using torneTec.SessionManagerGUI;
using torneTec.SessionManagerGUI.UserMessages;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace InstallationManager.Tests
{
    public class ApplicationStateTests
    {
        [Fact]
        public void StartUpTurnsTheCommandLineIntoTheStartViewAndFlags()
        {
            ApplicationState state = ApplicationState.Instance;
            // Option names match regardless of case, and the later "/openview:matlab" replaces
            // "/OpenView:Licensing". The unknown value at the end leaves the view as it is and is
            // only written to the log.
            state.StartUp(new[] { "/OpenView:Licensing", "/openview:matlab", "/Verbose", "/OPENVIEW:Diagnostics" });
            Assert.Equal(ApplicationState.ManagerViews.MatlabView, state.AppStartupView);
            Assert.True(state.Verbose);
            Assert.Contains("Unknown command line option: '/OPENVIEW:Diagnostics'.", File.ReadAllText(MessageHandler.Instance.LogFile));

            // The quoted file name keeps its inner space but loses its quotes and its leading
            // space.
            state.StartUp(new[] { "/ProgramFault:\" /tmp/fault report.xml\"" });
            Assert.Equal(ApplicationState.ManagerViews.ProgramFaultView, state.AppStartupView);
            Assert.Equal("/tmp/fault report.xml", state.ProgramFaultFileName);
        }

        [Fact]
        public void LogEntriesAreAppendedWithTheirKind()
        {
            MessageHandler.Instance.WriteToLog("first note");
            MessageHandler.Instance.WriteExceptionToLog("it failed", new IOException("disk gone"));
            string log = File.ReadAllText(MessageHandler.Instance.LogFile);
            // Each entry sits on its own line after a timestamp of digits, dashes, colons and
            // spaces. An error entry is followed by the exception's type and message.
            Assert.Matches(@"Note:  first note\r?\n[-0-9: ]+Error: it failed\r?\nSystem.IO.IOException: disk gone", log);
        }
    }
}
