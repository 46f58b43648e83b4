/*
 * Checks the generated event provider against a WebBBSClass. Each test subscribes handlers that
 * record strings in calls, makes the control raise events through SelectComplete or CheckInstall,
 * and compares the recorded list. xUnit builds a new instance for every test, so the control,
 * provider and calls list start fresh each time.
 */
using System.Collections.Generic;
using Interop.LanneNex;
using Xunit;

namespace PelroRia.Tests
{
    // The control's events, joined as the runtime joins a ComImport event: the event provider
    // gets the control's RCW as its connection point container. Needs the stand-in control
    // (LD_LIBRARY_PATH set to its folder).
    public class EventProviderTests
    {
        private readonly WebBBSClass control = new WebBBSClass();
        private readonly _IWebBBSEvents_EventProvider provider;
        private readonly _IWebBBSEvents_Event events;
        private readonly List<string> calls = new List<string>();

        public EventProviderTests()
        {
            provider = new _IWebBBSEvents_EventProvider(control);
            // The provider implements both events explicitly, so += and -= can only reach them
            // through this interface-typed reference.
            events = provider;
        }

        private void OnSelect(string strPath, string strSize, string strMode)
        {
            // The mode comes first and the path last, the reverse of the argument order, so the
            // asserts show that each string reached its own parameter:
            // SelectComplete("/data/a.txt", "12", "F") records "F||12||/data/a.txt".
            calls.Add(strMode + "||" + strSize + "||" + strPath);
        }

        private void OnInstall()
        {
            calls.Add("install");
        }

        [Fact]
        public void UpSelectCompleteHandlerGetsTheControlsStrings()
        {
            events.UpSelectComplete += OnSelect;

            control.SelectComplete("/data/a.txt", "12", "F");

            Assert.Equal(new[] { "F||12||/data/a.txt" }, calls);
        }

        [Fact]
        public void HandlerAddedTwiceIsCalledTwiceAndRemovedOnceAtATime()
        {
            events.UpSelectComplete += OnSelect;
            events.UpSelectComplete += OnSelect;
            control.SelectComplete("a", "1", "F");
            // Both subscriptions of the same method fire, once each.
            Assert.Equal(2, calls.Count);

            // A single -= drops only one of the two identical subscriptions, so the next event
            // adds exactly one more call, giving 3.
            events.UpSelectComplete -= OnSelect;
            control.SelectComplete("a", "1", "F");
            Assert.Equal(3, calls.Count);
        }

        [Fact]
        public void EachEventReachesOnlyItsOwnHandler()
        {
            events.InstallCompleteEvent += OnInstall;
            events.UpSelectComplete += OnSelect;

            control.SelectComplete("a", "1", "F");
            control.CheckInstall();

            // The list keeps the firing order, SelectComplete and then CheckInstall, and has no
            // cross-calls.
            Assert.Equal(new[] { "F||1||a", "install" }, calls);
        }

        [Fact]
        public void NoHandlerIsCalledAfterDispose()
        {
            events.UpSelectComplete += OnSelect;
            events.InstallCompleteEvent += OnInstall;

            provider.Dispose();
            control.SelectComplete("a", "1", "F");
            control.CheckInstall();

            Assert.Empty(calls);
        }
    }
}
