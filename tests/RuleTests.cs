/*
 * Tests the pieces under the routes without HTTP: reading options, joining rails and choosing the
 * next one, throwing a turnout, and a train's speed, movement and stops. Trains and turnouts are
 * advanced by calling Update once per tick, and train JSON is read back through RouteTests.Field.
 * The one timer test runs a real Simulator for about two seconds.
 */
using System;
using System.Threading;
using Xunit;

namespace TrainSimV0._2.Tests
{
    /// <summary>
    /// The rules the routes rest on: reading the options value, joining track pieces and choosing
    /// the next one, and a train's speed, direction and stops.
    /// </summary>
    public class RuleTests
    {
        [Fact]
        public void OptionsReadKnownKeysAndKeepDefaults()
        {
            // Unknown keys such as colour are ignored, the layout gains a .rail suffix, and the
            // train speed threshold keeps its default of 60.
            Options o = new Options("{\"layout\":\"loop\",\"colour\":\"red\",\"ticks_per_second\":30,\"turnout_switch_threshold\":5}");
            Assert.Equal("loop.rail", o.Layout);
            Assert.Equal(30, o.TicksPerSecond);
            Assert.Equal(5, o.TurnoutUpdateThreshold);
            Assert.Equal(60, o.TrainSpeedThreshold);

            // Input that is not JSON leaves the layout null and the numbers at their defaults.
            Options plain = new Options("layout:loop");
            Assert.Null(plain.Layout);
            Assert.Equal(60, plain.TicksPerSecond);
        }

        [Fact]
        public void RailJoinsBothWaysAndLeadsAwayFromLastRail()
        {
            Rail a = new Rail(0), b = new Rail(1), c = new Rail(2), d = new Rail(3);
            // A join is recorded on both rails, so joining again from either end fails; null is
            // refused, and a rail takes no more than two neighbours.
            Assert.True(a.ConnectRail(b));
            Assert.False(a.ConnectRail(null));
            Assert.False(a.ConnectRail(b));
            Assert.False(b.ConnectRail(a));
            Assert.True(b.ConnectRail(c));
            Assert.False(b.ConnectRail(d));

            // The next rail is the neighbour that is not the one the train came from; a rail with
            // a single neighbour, or asked about a rail not joined to it, gives null.
            Assert.Same(c, b.GetNextRail(a));
            Assert.Same(a, b.GetNextRail(c));
            Assert.Null(a.GetNextRail(b));
            Assert.Null(b.GetNextRail(d));

            Turnout t = new Turnout(0);
            Assert.True(d.ConnectRail(t));
            // A turnout joined through ConnectRail has no base or branch set, so nothing matches
            // and it gives null.
            Assert.Null(t.GetNextRail(d));

            // A new domain runs Rail's static initializers afresh, as the program does at start.
            AppDomain fresh = AppDomain.CreateDomain("fresh", null, AppDomain.CurrentDomain.SetupInformation);
            // A fresh domain runs Rail's static initializers again, and a rail made there with -1
            // must not get the DERAILED sentinel's ID.
            fresh.DoCallBack(CompareFirstAutomaticIdWithSentinel);
            Assert.False((bool)fresh.GetData("same"));
            AppDomain.Unload(fresh);
        }

        /// <summary>
        /// Runs inside the fresh domain and hands its result back through domain data, since the
        /// callback returns nothing.
        /// </summary>
        private static void CompareFirstAutomaticIdWithSentinel()
        {
            AppDomain.CurrentDomain.SetData("same", new Rail(-1).GetID() == Rail.DERAILED.GetID());
        }

        [Fact]
        public void TurnoutFollowsPointsAndThrowsAfterSixtyTicks()
        {
            Rail bottom = new Rail(0), straight = new Rail(1), curved = new Rail(2);
            Turnout t = new Turnout(0);
            t.ConnectBaseRail(bottom);
            t.ConnectStraightRail(straight);
            t.ConnectCurvedRail(curved);
            Assert.Same(straight, t.GetNextRail(bottom));
            Assert.Same(bottom, t.GetNextRail(straight));
            Assert.Same(Rail.DERAILED, t.GetNextRail(curved));
            Assert.Null(t.GetNextRail(new Rail(3)));

            // The second Switch during the throw changes nothing and progress keeps counting, so
            // 30 plus 29 ticks leave the points straight and the 60th tick sets them curved.
            t.Switch();
            for (int i = 0; i < 30; i++)
                t.Update();
            t.Switch();
            for (int i = 0; i < 29; i++)
                t.Update();
            Assert.Equal("STRAIGHT", RouteTests.Field(t.GetJSON(), "status"));
            t.Update();
            Assert.Equal("CURVED", RouteTests.Field(t.GetJSON(), "status"));
            // Once the points are curved the branches swap roles: the base leads to curved, and a
            // train from straight derails.
            Assert.Same(curved, t.GetNextRail(bottom));
            Assert.Same(bottom, t.GetNextRail(curved));
            Assert.Same(Rail.DERAILED, t.GetNextRail(straight));
        }

        /// <summary>
        /// Joins a-b-c and places the train on b, having come from a, so forward leads to c and
        /// reverse leads back to a.
        /// </summary>
        private static Train TrainOnMiddleRail()
        {
            Interface.logger = new Logger();
            Rail a = new Rail(0), b = new Rail(1), c = new Rail(2);
            a.ConnectRail(b);
            b.ConnectRail(c);
            return new Train(b, a, 0, 0);
        }

        private static string Run(Train train, int ticks)
        {
            for (int i = 0; i < ticks; i++)
                train.Update();
            return train.GetJSON();
        }

        [Fact]
        public void TrainSpeedsUpOneStepAtATime()
        {
            Train train = TrainOnMiddleRail();
            // A speed above 3 is refused with INVALID_SPEED and leaves the train as it was.
            Assert.Equal(Train.INVALID_SPEED, train.SetSpeed(4));
            train.SetSpeed(3);
            // Speed rises one step at a time: 30 ticks leave it at 0, the 31st raises it to 1, and
            // 62 more reach 3.
            Assert.Equal("0", RouteTests.Field(Run(train, 30), "speed"));
            string json = Run(train, 1);
            Assert.Equal("1", RouteTests.Field(json, "speed"));
            Assert.Equal("MOVING", RouteTests.Field(json, "status"));
            Assert.Equal("3", RouteTests.Field(Run(train, 62), "speed"));
        }

        [Fact]
        public void TrainRunsOnAndStopsAtDeadEnd()
        {
            Train train = TrainOnMiddleRail();
            train.SetSpeed(1);
            // At speed 1 the train reaches rail c within 92 ticks and is still moving; within 61
            // more it comes to the end of c, where there is no next rail, and stops with speed 0.
            string json = Run(train, 92);
            Assert.Equal("2", RouteTests.Field(json, "rail_id"));
            Assert.Equal("MOVING", RouteTests.Field(json, "status"));
            json = Run(train, 61);
            Assert.Equal("2", RouteTests.Field(json, "rail_id"));
            Assert.Equal("STOPPED", RouteTests.Field(json, "status"));
            Assert.Equal("0", RouteTests.Field(json, "speed"));
        }

        [Fact]
        public void TickThatThrowsLetsLaterTicksRun()
        {
            Interface.logger = new Logger();
            // Runs a real timer at 1000 ticks a second.
            Simulator s = new Simulator(new Options("{\"layout\":\"loop\",\"ticks_per_second\":1000}"), Interface.logger);
            // A train with no rail throws in the snapshot logged about once a second.
            s.trains.Add(new Train(null, null));
            s.trains[0].SetSpeed(3);
            s.StartTimer();
            Thread.Sleep(1500);
            string json = s.trains[0].GetJSON();
            Thread.Sleep(500);
            s.StopTimer();
            // The JSON differs between about 1.5 and 2 seconds, so ticks kept running after the
            // snapshot threw.
            Assert.NotEqual(json, s.trains[0].GetJSON());
        }

        [Fact]
        public void ReversingTrainGoesBackToLastRail()
        {
            Train train = TrainOnMiddleRail();
            // After 32 ticks in reverse, the train is back on rail a with speed -1.
            train.SetSpeed(Train.REVERSE);
            string json = Run(train, 32);
            Assert.Equal("0", RouteTests.Field(json, "rail_id"));
            Assert.Equal("-1", RouteTests.Field(json, "speed"));
        }
    }
}
