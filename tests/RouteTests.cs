/*
 * Drives each route over real HTTP against a live Interface on localhost:3000, and the
 * assembly-wide attribute runs tests one at a time because every test binds the same port and some
 * set the static Interface.logger. Each test builds its own Interface in the constructor and tears
 * it down in Dispose. Answers are compared as plain strings. Field pulls single values out of JSON
 * bodies, and WaitFor polls until the running simulation reaches a state.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TrainSimV0._2.Tests
{
    /// <summary>
    /// Drives the routes on http://localhost:3000/ as FrmControl joins them: a real Interface with
    /// a real Logger, and the shipped layout "loop".
    /// </summary>
    public class RouteTests : IDisposable
    {
        /// <summary>
        /// Matched with StartsWith, so any text after this prefix does not fail a test;
        /// stopServer's no-session answer ends in a full stop instead and is checked whole.
        /// </summary>
        private const string NO_SERVER = "Error:  No server instance is currently running!";
        private Interface api;
        private WebClient client = new WebClient();

        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets a fresh Interface whose
        /// listener is already started before the test body runs.
        /// </summary>
        public RouteTests()
        {
            api = new Interface(new Logger());
            api.Start();
        }

        /// <summary>
        /// Stops any session through the route while the listener is still up, then stops the
        /// listener; when no session is running, stopServer only answers its error string, which is
        /// ignored here.
        /// </summary>
        public void Dispose()
        {
            Get("stopServer/");
            api.Stop();
        }

        private string Get(string route)
        {
            return client.DownloadString("http://localhost:3000/" + route);
        }

        /// <summary>
        /// The default of 1000 ticks a second keeps tests that wait on trains short; the switching
        /// test passes 60 so a throw lasts long enough for the check just after switchTurnout to
        /// still read STRAIGHT.
        /// </summary>
        private string StartLoop(int ticksPerSecond = 1000)
        {
            return Get("startServer/?options={\"layout\":\"loop\",\"ticks_per_second\":" + ticksPerSecond + "}");
        }

        private string Train(int id)
        {
            return Get("getTrainStatus/?train_id=" + id);
        }

        /// <summary>
        /// Takes the first "key": and returns what follows, up to the next comma, quote or brace,
        /// skipping an opening quote; for "speed": -1 it gives -1, and for "status": "MOVING" it
        /// gives MOVING. A missing key gives an empty string. It is public so RuleTests can reuse
        /// it.
        /// </summary>
        public static string Field(string json, string key)
        {
            return Regex.Match(json, "\"" + key + "\": \"?([^,\"}]*)").Groups[1].Value;
        }

        /// <summary>
        /// Checks the condition every 10 ms and fails with "timed out" once 30 seconds pass without
        /// it holding.
        /// </summary>
        private static void WaitFor(Func<bool> condition)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (!condition())
            {
                Assert.True(watch.Elapsed < TimeSpan.FromSeconds(30), "timed out");
                Thread.Sleep(10);
            }
        }

        [Fact]
        public void ReadRoutesAnswerNoServerBeforeStart()
        {
            Assert.StartsWith(NO_SERVER, Get("getTrains/"));
        }

        [Fact]
        public void StartServerWithoutOptionsAnswersErrorAndRouteGoesOn()
        {
            // The handler's error comes back as the answer, yet the same route still starts a
            // session on the very next call.
            Assert.StartsWith("Error:  ", Get("startServer/"));
            Assert.Equal("SUCCESS", StartLoop());
        }

        [Fact]
        public void GetLayoutsListsShippedLayouts()
        {
            // Only the loop layout is listed, by its bare name, which Options turns into the file
            // name loop.rail.
            Assert.Equal("[\"loop\"]", Get("getLayouts/"));
        }

        [Fact]
        public void SessionLoadsListsAndStops()
        {
            Assert.Equal("SUCCESS", StartLoop());
            // The loop layout holds rails 0 to 6, one turnout at (0, 1) set straight, and trains 0
            // and 1 on rails 1 and 5.
            Assert.Equal("0 1 2 3 4 5 6", string.Join(" ", Regex.Matches(Get("getRails/"), "\"rail_id\": (\\d+)")
                .Cast<Match>().Select(m => m.Groups[1].Value)));
            Assert.Equal("[{\"turnout_id\": 0, \"x\": 0, \"y\": 1, \"orientation\": 6, \"status\": \"STRAIGHT\"}]", Get("getTurnouts/"));
            string trains = Get("getTrains/");
            Assert.Matches("^\\[\\{\"train_id\": 0, .*\"rail_id\": 1, .*\\}, \\{\"train_id\": 1, .*\"rail_id\": 5, .*\\}\\]$", trains);
            Assert.Equal("Error:  The server is already running!", StartLoop());

            // After a stop, read routes answer no-server again, a start naming a missing layout
            // fails without opening a session, and a second stop gets its own wording.
            Assert.Equal("SUCCESS", Get("stopServer/"));
            Assert.StartsWith(NO_SERVER, Get("getRails/"));
            Assert.StartsWith("Error:  ", Get("startServer/?options={\"layout\":\"missing\"}"));
            Assert.StartsWith(NO_SERVER, Get("getTrains/"));
            Assert.Equal("Error:  No server instance is currently running.", Get("stopServer/"));
        }

        [Fact]
        public void PauseHoldsTrainAndResumeLetsItGoOn()
        {
            StartLoop();
            Get("setTrainSpeed/?train_id=0&speed=3");
            // Waits until the train moves, so that any later tick would change its JSON.
            WaitFor(() => Field(Train(0), "status") == "MOVING");
            Assert.Equal("SUCCESS", Get("pauseServer/"));
            // The 100 ms sleep lets a tick already under way finish before the snapshot; the JSON
            // must then stay identical for the next 300 ms.
            Thread.Sleep(100);
            string held = Train(0);
            Thread.Sleep(300);
            Assert.Equal(held, Train(0));

            Assert.Equal("SUCCESS", Get("resumeServer/"));
            // Any change in the train's JSON after resume shows that ticks are running again.
            WaitFor(() => Train(0) != held);
        }

        [Fact]
        public void SetTrainSpeedRunsTrainToDeadEnd()
        {
            StartLoop();
            // From rail 5, train 1 runs forward to the dead end on rail 6, then stops with speed
            // 0.
            Assert.Equal("SUCCESS", Get("setTrainSpeed/?train_id=1&speed=1"));
            WaitFor(() => Field(Train(1), "rail_id") == "6");
            WaitFor(() => Field(Train(1), "status") == "STOPPED");
            Assert.Equal("0", Field(Train(1), "speed"));
        }

        [Fact]
        public void SwitchedTrainFromBaseTakesCurvedRouteAndCollides()
        {
            StartLoop(60);
            Assert.Equal("SUCCESS", Get("switchTurnout/?turnout_id=0"));
            Assert.Equal("STRAIGHT", Field(Get("getTurnoutStatus/?turnout_id=0"), "status"));
            // The throw completes only after its ticks have run, so the status reads STRAIGHT
            // first and CURVED later.
            WaitFor(() => Field(Get("getTurnoutStatus/?turnout_id=0"), "status") == "CURVED");
            // Coming from the turnout's base, train 0 now takes the curved branch.
            Get("setTrainSpeed/?train_id=0&speed=3");
            WaitFor(() => Field(Train(0), "status") == "DERAILED");
            // Both trains derail on the siding's first piece, where train 1 stands.
            Assert.Equal("DERAILED", Field(Train(1), "status"));
            // A derailed train reports an x of -1.
            Assert.Equal("-1", Field(Train(0), "x"));
            // A new speed does not set a derailed train moving again.
            Get("setTrainSpeed/?train_id=0&speed=1");
            Thread.Sleep(1000);
            Assert.Equal("DERAILED", Field(Train(0), "status"));
            Assert.Equal("Error:  Invalid format entered for turnout_id.", Get("switchTurnout/?turnout_id=x"));
        }

        [Fact]
        public void TrainThroughPointsSetAgainstItDerails()
        {
            StartLoop();
            Get("switchTurnout/?turnout_id=0");
            WaitFor(() => Field(Get("getTurnoutStatus/?turnout_id=0"), "status") == "CURVED");
            // Reversing, train 0 runs round the loop and reaches the turnout by its straight end.
            Get("setTrainSpeed/?train_id=0&speed=-1");
            WaitFor(() => Field(Train(0), "status") == "DERAILED");
            // Train 1 stays stopped, so the derailment touched only train 0.
            Assert.Equal("STOPPED", Field(Train(1), "status"));
        }

        [Fact]
        public void TrainRoutesAnswerBadInput()
        {
            StartLoop();
            // Each bad input has its own error text: a non-numeric id, an id past the two trains,
            // a speed above 3, and a status request for an unknown train.
            Assert.Equal("Error:  Invalid Train ID", Get("setTrainSpeed/?train_id=x&speed=1"));
            Assert.Equal("Error:  Train ID out of range", Get("setTrainSpeed/?train_id=2&speed=1"));
            Assert.Equal("Error:  Train Speed out of range", Get("setTrainSpeed/?train_id=0&speed=4"));
            Assert.Equal("Error:  train_id: 2 is out of bounds.", Train(2));
        }
    }
}
