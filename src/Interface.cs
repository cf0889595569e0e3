using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.IO;

namespace TrainSimV0._2
{
    /// <summary>
    /// Maps local HTTP routes onto a single Simulator. The session state is static, so every
    /// handler sees the same session, and only one session can run at a time.
    /// </summary>
    class Interface
    {
        //Endpoint Fields
        private static List<Rail> rails;
        private static List<Turnout> turnouts;
        private static List<Train> trains;
        private static List<Simulator> sims;
        /// <summary>
        /// Each route is registered as a prefix under this base. HttpListener prefixes must end
        /// with a slash, which is why every route name ends in '/'.
        /// </summary>
        private string baseUrl = "http://localhost:3000/";
        /// <summary>
        /// Every handler except GetLayouts checks this flag. Only StartServer sets it and only
        /// StopServer clears it.
        /// </summary>
        private static bool isRunning = false;
        private List<WebServerRoute> connections;

        //URL Query Fields
        private const string TURNOUT_ID = "turnout_id";
        private const string TRAIN_ID = "train_id";
        private const string TRAIN_SPEED = "speed";
        private const string SUCCESS_STATE = "SUCCESS";

        /// <summary>
        /// Static so that the static handlers and Train.Move can log without holding a reference.
        /// The constructor sets it.
        /// </summary>
        public static Logger logger;

        public Interface(Logger l)
        {
            connections = new List<WebServerRoute>();
            sims = new List<Simulator>();
            isRunning = false;
            logger = l;
        }

        /// <summary>
        /// All routes open at once and stay open. Those that need a session answer with an error
        /// until startServer succeeds.
        /// </summary>
        public void Start()
        {
            //Server Management Routes
            CreateConnection("startServer/", StartServer);
            CreateConnection("stopServer/", StopServer);
            CreateConnection("pauseServer/", PauseServer);
            CreateConnection("resumeServer/", ResumeServer);
            CreateConnection("getLayouts/", GetLayouts);

            //Entity Information
            CreateConnection("getRails/", GetAllRails);
            CreateConnection("getTrains/", GetAllTrains);
            CreateConnection("getTurnouts/", GetAllTurnouts);
            CreateConnection("getTrainStatus/", GetTrainStatus);
            CreateConnection("getTurnoutStatus/", GetTurnoutStatus);
            CreateConnection("setTrainSpeed/", SetTrainSpeed);
            CreateConnection("switchTurnout/", SwitchTurnout);
        }

        /// <summary>
        /// Each route gets its own WebServerRoute. It starts at once and is kept so that Stop can
        /// close it.
        /// </summary>
        private void CreateConnection(string route, Func<HttpListenerRequest, string> method)
        {
            WebServerRoute newConnection = new WebServerRoute(method, baseUrl + route);
            newConnection.Run();
            connections.Add(newConnection);
        }

        public void Stop()
        {
            foreach (var conn in connections)
            {
                conn.Stop();
            }
        }

            /////Server Management
        /// <summary>
        /// Start a Simulator instance with parameters matching Options.
        /// </summary>
        /// <param name="request">Query string containing options to load.</param>
        /// <returns>"SUCCESS" if a Simulator instance was created, else an error message.</returns>
        public static string StartServer(HttpListenerRequest request)
        {
            if (!isRunning)
            {
                // The options value is a JSON-like object, e.g.
                // {"layout":"loop","ticks_per_second":30}. A value without "{" keeps every
                // default.
                string optionsRequest = request.QueryString.GetValues("options")[0];
                Options o = new Options(optionsRequest);
                // If loading the layout throws here, nothing below runs, so no lists are replaced
                // and the server stays not running.
                Simulator s = new Simulator(o, logger);
                
                // These lists are shared by reference with the Simulator, so the read endpoints
                // see the positions as the timer changes them.
                rails = s.rails;
                turnouts = s.turnouts;
                trains = s.trains;
                s.StartTimer();
                sims.Add(s);
                isRunning = true;

                return SUCCESS_STATE;
            }
            return "Error:  The server is already running!";
        }

        /// <summary>
        /// Stop the execution of the current Simulator.
        /// </summary>
        /// <param name="request">Default request input.</param>
        /// <returns>"SUCCESS" if the Simulator's session was stopped, else an error message.</returns>
        public static string StopServer(HttpListenerRequest request)
        {
            if (!isRunning)
            {
                return "Error:  No server instance is currently running.";
            }
            else
            {
                // At most one Simulator exists while running, so index 0 is the active one.
                Simulator s = sims[0];
                s.StopTimer();
                // Empty lists replace the shared ones, so the handlers can no longer reach the
                // stopped Simulator's entities.
                rails = new List<Rail>();
                trains = new List<Train>();
                turnouts = new List<Turnout>();
                sims.Remove(s);
                isRunning = false;
                return SUCCESS_STATE;
            }
        }

        /// <summary>
        /// Pause the execution of the simulator.</summary>
        /// <param name="request">System request/input.</param>
        /// <returns>"SUCCESS" if paused, else an error message.</returns>
        public static string PauseServer(HttpListenerRequest request)
        {
            if (!isRunning)
            {
                return "Error:  No server instance is currently running!";
            }
            else
            {
                // Pausing only stops the timer. Position, speed and progress are kept, and
                // ResumeServer continues from the same state.
                sims[0].StopTimer();
                return SUCCESS_STATE;
            }
        }

        /// <summary>
        /// Resume the execution of the simulator.</summary>
        /// <param name="request">System request/input.</param>
        /// <returns>"SUCCESS" if resumed, else an error message.</returns>
        public static string ResumeServer(HttpListenerRequest request)
        {
            if (!isRunning)
            {
                return "Error:  No server instance is currently running!";
            }
            else
            {
                sims[0].StartTimer();
                return SUCCESS_STATE;
            }
        }
        
        /// <summary>
        /// Returns a list/array of strings containing the names of the layouts present
        /// in the "layouts" directory adjacent to the executable.
        /// Adds quotations to the list as GetRequests do not remove the quotes in their filenames.
        /// 
        /// *** As a result, it is mandatory to remove the quotations when passing the value to the StartServer(Layout) function.***
        /// </summary>
        /// <param name="request"> No params, defaulted to empty {} </param>
        /// <returns>List of layouts on the Server.</returns>
        public static string GetLayouts(HttpListenerRequest request)
        {
            // Looks in "layouts" under the current working directory, which is not necessarily the
            // executable's folder.
            string curDir = Environment.CurrentDirectory + Path.DirectorySeparatorChar + "layouts";
            string[] files = Directory.GetFiles(curDir);

            string[] fileNames = new string[files.Length];

            // The number of segments in the folder path is also the index of the file-name
            // segment. For example, a folder path with 3 segments puts the file name at index 3.
            int depth = curDir.Split(new char[] { Path.DirectorySeparatorChar }).Length;
            
            for (int i = 0; i < files.Length; i++)
            {
                string prePeriod = files[i].Split(new char[] { Path.DirectorySeparatorChar })[depth];
                // Drops the last five characters, the length of ".rail", so "loop.rail" becomes
                // "loop". Five characters are cut whatever the extension is.
                prePeriod = prePeriod.Remove(prePeriod.Length - 5);
                fileNames[i] = prePeriod;
            }
                        
            // Hand-built JSON array of quoted names, e.g. ["loop", "yard"]. An empty folder gives
            // [].
            string parsedFileNames = "[";
            bool needFormat = true;
            for (int j = 0; j < fileNames.Length; j++)
            {
                if (needFormat)
                {
                    parsedFileNames += "\"" + fileNames[j] + "\"";
                    needFormat = false;
                }
                else
                {
                    parsedFileNames += ", \"" + fileNames[j] + "\"";
                }
            }
            parsedFileNames += "]";
            return parsedFileNames;
        }


                /////Retrieve possible connected components/entities/status's
        /// <summary>
        /// Retrieve a List<Rail> of all of the Rails in the application.
        /// </summary>
        /// <param name="request">MetaData that we don't care about.</param>
        /// <returns>A string describing all Rails by id.</returns>
        public static string GetAllRails(HttpListenerRequest request)
        {
            if (isRunning)
            {
                string result = "[";
                bool need_comma = false;
                // Items come out in list order, which is the order they appear in the layout file.
                foreach (var r in rails)
                {
                    if (need_comma)
                        result += ", " + r.GetJSON();
                    else
                    {
                        result += r.GetJSON();
                        need_comma = true;
                    }
                    
                }
                result += "]";
                return result;
            }
            return "Error:  No server instance is currently running!  Call startServer/ before you use this endpoint.";
        }

        /// <summary>
        /// Retrieve a List<Train> of all of the Trains in the application.
        /// </summary>
        /// <param name="request">MetaData that we don't care about.</param>
        /// <returns>A string describing all Trains by id.</returns>
        public static string GetAllTrains(HttpListenerRequest request)
        {
            if (isRunning)
            {
                string result = "[";
                bool need_comma = false;
                foreach (var t in trains)
                {
                    if (need_comma)
                        result += ", " + t.GetJSON();
                    else
                    {
                        result += t.GetJSON();
                        need_comma = true;
                    }
                }
                result += "]";
                return result;
            }
            return "Error:  No server instance is currently running!  Call startServer/ before you use this endpoint.";
        }

        /// <summary>
        /// Retrieve a List<Turnout> of all of the Turnouts in the application.
        /// </summary>
        /// <param name="request">MetaData that we don't care about.</param>
        /// <returns>A string describing all Turnouts by id.</returns>
        public static string GetAllTurnouts(HttpListenerRequest request)
        {
            if (isRunning)
            {
                string result = "[";
                bool need_comma = false;
                foreach (var t in turnouts)
                {
                    if (need_comma)
                        result += ", " + t.GetJSON();
                    else
                    {
                        result += t.GetJSON();
                        need_comma = true;
                    }

                }
                result += "]";
                return result;
            }
            return "Error:  No server instance is currently running!  Call startServer/ before you use this endpoint.";
        }

        /// <summary>
        /// Provide the full status (location) of a Train in JSON, for continual polling.
        /// </summary>
        /// <param name="request">Preferably containing train_id field in GET request.</param>
        /// <returns>Full status of a Train in JSON format.</returns>
        public static string GetTrainStatus(HttpListenerRequest request)
        {
            if (isRunning)
            {
                int id;
                string idRequest = request.QueryString.GetValues(TRAIN_ID)?[0];
                bool isValidInput = Int32.TryParse(idRequest, out id);
                if (!isValidInput)
                    return "Error:  train_id: " + idRequest + " is not in the correct format.  Please send an integer.";
                else
                {
                    // The id is a list index, not the entity ID read from the file. The two match
                    // only when layout entries are numbered 0, 1, 2 in order.
                    if (id >= 0 && id < trains.Count)
                        return trains[id].GetJSON();
                    else
                        return "Error:  train_id: " + id + " is out of bounds.";
                }
            }
            return "Error:  No server instance is currently running!  Call startServer/ before you use this endpoint.";
        }

        /// <summary>
        /// Provide the full status (straight or curved) of a Turnout in JSON, for continual polling.
        /// </summary>
        /// <param name="request">Preferably containing turnout_id field in GET request.</param>
        /// <returns>Full status of a Turnout in JSON format.</returns>
        public static string GetTurnoutStatus(HttpListenerRequest request)
        {
            if (isRunning)
            {
                int id;
                string idRequest = request.QueryString.GetValues(TURNOUT_ID)?[0];
                bool isValidInput = Int32.TryParse(idRequest, out id);
                if (!isValidInput)
                    return "Error:  turnout_id: " + idRequest + " is not in the correct format.  Please send an integer.";
                else
                {
                    // Indexed by list position, the same way as trains.
                    if (id >= 0 && id < turnouts.Count)
                        return turnouts[id].GetJSON();
                    else
                        return "Error:  turnout_id: " + id + " is out of bounds.";
                }
            }
            return "Error:  No server instance is currently running!  Call startServer/ before you use this endpoint.";
        }




        //Update state
        /// <summary>
        /// Attempts to change the speed of the Train with train_id within this range: -1 <= speed <= 3
        /// </summary>
        /// <param name="request">Should contain train_id and speed in the format "get/setTrainSpeed?train_id={id}&speed={speed}"</param>
        /// <returns>"SUCCESS" if allowable input separated by GET params, else an error message</returns>
        public static string SetTrainSpeed(HttpListenerRequest request)
        {
            if (isRunning)
            {
                int id;
                int speed;
                bool isIntID = Int32.TryParse(request.QueryString.GetValues(TRAIN_ID)?[0], out id);
                bool isIntSpeed = Int32.TryParse(request.QueryString.GetValues(TRAIN_SPEED)?[0], out speed);
                string result = "";

                if (!isIntID)
                {
                    result = "Error:  Invalid Train ID";
                }
                else if (!isIntSpeed)
                {
                    result = "Error:  Invalid Train Speed";
                }
                else
                {
                    // Speeds run from Train.MIN_SPEED (-1, reverse) to Train.MAX_SPEED (3).
                    if (id < 0 || id >= trains.Count)
                        result = "Error:  Train ID out of range";
                    else if (speed < Train.MIN_SPEED || speed > Train.MAX_SPEED)
                        result = "Error:  Train Speed out of range";
                    else
                    {
                        // Only sets a target. Train.Update then moves the speed one step per
                        // acceleration period.
                        trains[id].SetSpeed(speed);
                        result = SUCCESS_STATE;
                    }
                }
                return result;
            }
            return "Error:  No server instance is currently running!  Call startServer/ before you use this endpoint.";
        }

        /// <summary>
        /// Switches the turnout with turnout_id to either path (curved or base/straight)</summary>
        /// <param name="request">Should contain turnout_id in the format "get/SwitchTurnout?turnout_id={id}"</param>
        /// <returns>"SUCCESS" if allowable input separated by GET params, else an error message</returns>
        public static string SwitchTurnout(HttpListenerRequest request)
        {
            if (isRunning)
            {
                int turnout_id;
                bool isValidID = Int32.TryParse(request.QueryString.GetValues(TURNOUT_ID)?[0], out turnout_id);
                if (!isValidID)
                    return "Error:  Invalid format entered for turnout_id.";
                else
                {
                    // The turnout_id is a list index, like the one in GetTurnoutStatus.
                    if (turnout_id >= 0 && turnout_id < turnouts.Count)
                    {
                        turnouts[turnout_id].Switch();
                        return SUCCESS_STATE;
                    }
                    else
                        return "Error:  Turnout_ID: " + turnout_id + "is out of bounds.";
                }
            }
            return "Error:  No server instance is currently running!  Call startServer/ before you use this endpoint.";
        }
    }
}
