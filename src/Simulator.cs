/*
 * Builds rails, turnouts and trains from a layout file and advances them with a repeating timer.
 * Interface reads the public lists directly, so they are filled in the constructor before
 * StartTimer is first called; StopTimer only pauses ticks and keeps all state. Each tick, under a
 * one-slot semaphore, logs every turnout and train about once a second, updates all turnouts, then
 * all trains, then checks each ordered pair of trains for a shared rail.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.IO;

namespace TrainSimV0._2
{
    class Simulator
    {
        public List<Train> trains;
        public List<Rail> rails;
        public List<Turnout> turnouts;
        private Logger logger;
        private System.Timers.Timer timer;
        private Semaphore updateLock = new Semaphore(1, 1);
        private Int64 startTime;

        public Simulator(Options options, Logger l)
        {
            trains = new List<Train>();
            rails = new List<Rail>();
            turnouts = new List<Turnout>();
            LoadFromFile(options.Layout);

            timer = new System.Timers.Timer();
            // This is integer division: 60 ticks per second gives 16 ms and 30 gives 33. A value
            // of 0 throws DivideByZeroException, and values above 1000 give 0, which the timer's
            // Interval rejects.
            timer.Interval = 1000 / options.TicksPerSecond; //1s / #ticks/s = s/tick
            timer.Elapsed += new System.Timers.ElapsedEventHandler(Update_tick);
            // AutoReset keeps Elapsed firing on thread-pool threads until StopTimer, so ticks take
            // updateLock and Logger marshals its calls.
            timer.AutoReset = true;
            // Counted in milliseconds; Update_tick compares against this to log a status snapshot
            // about once a second.
            startTime = System.DateTime.Now.Ticks / TimeSpan.TicksPerMillisecond;
            logger = l;
            logger.Log(" --- Server started on layout " + options.Layout + " with options: " + options.GetJSON() + " --- ");
        }

        /// <summary>
        /// A layout has three sections, rails, turnouts and trains, each ended by a line holding
        /// only "#". Fields are separated by ';', and a reference is 'R' or 'T' plus a list index,
        /// or '-' for none. Links are made only after all rails and turnouts exist, so a line may
        /// refer to entries further down.
        /// </summary>
        private bool LoadFromFile(string fileName)
        {
            List<string> railConnections = new List<string>();
            List<string> turnoutConnections = new List<string>();
            string line = "";
            try
            {
                string layoutDir = Path.GetFullPath("layouts").TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
                string layoutPath = Path.GetFullPath(Path.Combine(layoutDir, fileName));
                // The folder path ends with a separator, so a name like "../x.rail", or one
                // resolving into a sibling folder that starts with "layouts", fails the prefix
                // test and throws ArgumentException.
                if (!layoutPath.StartsWith(layoutDir, StringComparison.OrdinalIgnoreCase))
                    throw new ArgumentException("Layout file must be inside the layouts folder.", nameof(fileName));

                using (StreamReader sr = new StreamReader(layoutPath))
                {
                    //Set up Rails from file layout.
                    while (true)
                    {
                        line = sr.ReadLine();
                        // ReadLine returns null at end of file, so a section without its "#" line
                        // throws NullReferenceException here.
                        if (line.Trim() == "#")
                        {
                            break;
                        }
                        string[] parts = line.Split(';');
                        // A rail line holds id, first link, second link, orientation, x and y.
                        // Substring(1) drops the type letter, so "R3" gives 3, and the explicit id
                        // leaves the automatic counter alone. An orientation outside 0..7 is
                        // stored as 0.
                        int id = Int32.Parse(parts[0].Substring(1));
                        Rail track = new Rail(id);
                        track.X = Int32.Parse(parts[4]);
                        track.Y = Int32.Parse(parts[5]);
                        track.Orientation = Int32.Parse(parts[3]);
                        rails.Add(track);
                        railConnections.Add(parts[1]);
                        railConnections.Add(parts[2]);
                    }

                    //Set up Turnouts from file layout.
                    while (true)
                    {
                        line = sr.ReadLine();
                        if (line.Trim() == "#")
                        {
                            break;
                        }
                        // A turnout line holds id, the base, straight and curved links,
                        // orientation, x and y; the three links are queued in that order.
                        string[] parts = line.Split(';');
                        int id = Int32.Parse(parts[0].Substring(1));
                        Turnout t = new Turnout(id);
                        t.X = Int32.Parse(parts[5]);
                        t.Y = Int32.Parse(parts[6]);
                        t.Orientation = Int32.Parse(parts[4]);
                        turnoutConnections.Add(parts[1]);
                        turnoutConnections.Add(parts[2]);
                        turnoutConnections.Add(parts[3]);
                        turnouts.Add(t);
                    }

                    //Setting Turnout connections.
                    for (int i = 0; i < turnoutConnections.Count; i++)
                    {
                        string connection = turnoutConnections[i];
                        switch (connection[0])  //First character (type)
                        {
                            case '-': //Null
                                // The queue holds three links per turnout, so i / 3 picks the
                                // turnout and i % 3 the slot: i = 7 is turnout 2's straight link.
                                // References index the lists by position, not by the ids read from
                                // the file.
                                if (i % 3 == 0)
                                    turnouts[i / 3].ConnectBaseRail(null);
                                else if (i % 3 == 1)
                                    turnouts[i / 3].ConnectStraightRail(null);
                                else if (i % 3 == 2)
                                    turnouts[i / 3].ConnectCurvedRail(null);
                                break;
                            case 'R': //Rail
                                int rref = Int32.Parse(connection.Substring(1));
                                if (i % 3 == 0)
                                    turnouts[i / 3].ConnectBaseRail(rails[rref]);
                                else if (i % 3 == 1)
                                    turnouts[i / 3].ConnectStraightRail(rails[rref]);
                                else if (i % 3 == 2)
                                    turnouts[i / 3].ConnectCurvedRail(rails[rref]);
                                break;
                            case 'T': //Turnout
                                int tref = Int32.Parse(connection.Substring(1));
                                if (i % 3 == 0)
                                    turnouts[i / 3].ConnectBaseRail(turnouts[tref]);
                                else if (i % 3 == 1)
                                    turnouts[i / 3].ConnectStraightRail(turnouts[tref]);
                                else if (i % 3 == 2)
                                    turnouts[i / 3].ConnectCurvedRail(turnouts[tref]);
                                break;
                            default:
                                break;
                        }
                    }

                    //Setting Rail connections.
                    for (int i = 0; i < railConnections.Count; i++)
                    {
                        string connection = railConnections[i];
                        switch (connection[0])  //First character (type)
                        {
                            case '-': //Null
                                // Each rail has two links, so i = 5 is rail 2's second link.
                                // ConnectRail(null) returns false and changes nothing.
                                rails[i / 2].ConnectRail(null);
                                break;
                            case 'R': //Rail
                                int rref = Int32.Parse(connection.Substring(1));
                                // Linking to another rail connects both sides, so when each rail
                                // lists the other, the second call finds the link already there
                                // and returns false. Results are ignored, including calls on a
                                // rail that already has two links.
                                rails[i / 2].ConnectRail(rails[rref]);
                                break;
                            case 'T': //Turnout
                                int tref = Int32.Parse(connection.Substring(1));
                                rails[i / 2].ConnectRail(turnouts[tref]);
                                break;
                            default:
                                break;
                        }
                    }

                    //Set up Trains from file layout.
                    while (true)
                    {
                        line = sr.ReadLine();
                        if (line.Trim() == "#")
                        {
                            break;
                        }
                        // A train line holds id, current rail, previous rail and speed. A '-'
                        // leaves that rail null, and the Train constructor turns a speed outside
                        // -1..3 into 0.
                        string[] parts = line.Split(';');
                        
                        Rail currRail = null;
                        Rail prevRail = null;

                        int id = Int32.Parse(parts[0].Substring(1));
                        int speed = Int32.Parse(parts[3].Trim());

                        if (parts[1][0] != '-')
                        {
                            int currRef = Int32.Parse(parts[1].Substring(1));
                            if (parts[1][0] == 'R')
                                currRail = rails[currRef];
                            else if (parts[1][0] == 'T')
                                currRail = turnouts[currRef];
                        }

                        if (parts[2][0] != '-')
                        {
                            int prevRef = Int32.Parse(parts[2].Substring(1));
                            if (parts[2][0] == 'R')
                                prevRail = rails[prevRef];
                            else if (parts[2][0] == 'T')
                                prevRail = turnouts[prevRef];
                        }

                        Train train = new Train(currRail, prevRail, speed, id);
                        trains.Add(train);
                    }

                }
                return true;
            }
            catch(Exception ex)
            {
                // Rethrows, so a malformed or missing layout fails the Simulator constructor and
                // with it StartServer.
                throw ex;
            }
        }

        public void StartTimer()
        {
            timer.Start();
        }

        public void StopTimer()
        {
            timer.Stop();
        }

        private void Update_tick(Object sender, EventArgs e)
        {
            // With one slot, a tick that outlasts the interval makes the next Elapsed thread wait
            // rather than update the same objects at the same time.
            updateLock.WaitOne();
            // Released in finally, so a tick that throws does not block every later tick.
            try
            {
                Int64 newTime = System.DateTime.Now.Ticks / TimeSpan.TicksPerMillisecond;
                if (newTime - startTime > 1000)
                {
                    startTime = newTime;
                    for (int i = 0; i < turnouts.Count; i++)
                    {
                        logger.Log(turnouts[i].GetJSON());
                    }

                    for (int i = 0; i < trains.Count; i++)
                    {
                        logger.Log(trains[i].GetJSON());
                    }
                }

                // Turnouts update first, so trains moving in this tick see turnout changes made in
                // the same tick.
                for (int i = 0; i < turnouts.Count; i++)
                    turnouts[i].Update();

                for (int i = 0; i < trains.Count; i++)
                    trains[i].Update();

                // Each pair is checked in both orders. Once the first check derails both trains,
                // the reversed check returns early because the train is already derailed.
                for (int i = 0; i < trains.Count; i++)
                {
                    for(int j = 0; j < trains.Count; j++)
                    {
                        if (i != j)
                            trains[i].DetectCollision(trains[j]);
                    }
                }
            }
            finally
            {
                updateLock.Release();
            }
        }
    }

}
