/*
 * Holds simulator settings, with defaults of 60 ticks per second, 60 for both thresholds and 1 for
 * the fail rate. It overwrites them from the flat key/value options text of a startServer request.
 * GetJSON turns them back into text for the start-up log line.
 */
using System;
using System.Linq;
using System.Windows.Forms;

namespace TrainSimV0._2
{
    class Options
    {
        private int turnoutUpdateThreshold = 60;
        private string layout;
        private int trainSpeedThreshold = 60;
        private int turnoutFailRate = 1;
        private int ticksPerSecond = 60;

        private const string TURNOUT_SWITCH_THRESHOLD = "turnout_switch_threshold";
        private const string TRAIN_SPEED_THRESHOLD = "train_speed_threshold";
        private const string TURNOUT_FAIL_RATE = "turnout_fail_rate";
        private const string TICKS_PER_SECOND = "ticks_per_second";
        private const string LAYOUT = "layout";

        public int TurnoutUpdateThreshold
        {
            get
            {
                return turnoutUpdateThreshold;
            }

            set
            {
                turnoutUpdateThreshold = value;
            }
        }

        public string Layout
        {
            get
            {
                return layout;
            }

            set
            {
                // The stored name always gets ".rail" appended, so "loop" becomes "loop.rail", the
                // file the simulator opens; GetJSON therefore reports the name with its extension.
                layout = value + ".rail";
            }
        }

        public int TrainSpeedThreshold
        {
            get
            {
                return trainSpeedThreshold;
            }

            set
            {
                trainSpeedThreshold = value;
            }
        }

        public int TurnoutFailRate
        {
            get
            {
                return turnoutFailRate;
            }

            set
            {
                turnoutFailRate = value;
            }
        }

        public int TicksPerSecond { 
            get { return ticksPerSecond; }
            set { ticksPerSecond = value; } 
        }

        /// <summary>
        /// Parses a JSON string with deserialization.
        /// </summary>
        /// <param name="jsonString">The JSON-formatted string.</param>
        public Options(string jsonString)
        {
            // Text without a '{' keeps every default and leaves the layout null.
            if (!jsonString.Contains("{"))
                return;

            jsonString = jsonString.Replace('"', ' ');
            jsonString = jsonString.Replace('{', ' ');
            jsonString = jsonString.Replace('}', ' ');
            jsonString = jsonString.Trim();
            // Once quotes and braces are turned into spaces, the text splits on ':' and ',' into
            // alternating keys and values; a value containing either character breaks the pairing.
            string[] tokens = jsonString.Split(new char[] { ':', ',' });
            for (int i = 0; i < tokens.Length; i++)
                tokens[i] = tokens[i].Trim();

            try
            {
                // Keys sit at even positions. {"layout": "loop", "ticks_per_second": 30} gives the
                // tokens layout, loop, ticks_per_second, 30, so Layout becomes "loop.rail" and
                // ticksPerSecond becomes 30. Unknown keys and their values are skipped.
                for (int i = 0; i < tokens.Length; i += 2)
                {
                    switch (tokens[i])
                    {
                        case LAYOUT:
                            Layout = tokens[i + 1];
                            break;
                        case TURNOUT_SWITCH_THRESHOLD:
                            turnoutUpdateThreshold = int.Parse(tokens[i + 1]);
                            break;
                        case TRAIN_SPEED_THRESHOLD:
                            trainSpeedThreshold = int.Parse(tokens[i + 1]);
                            break;
                        case TURNOUT_FAIL_RATE:
                            turnoutFailRate = int.Parse(tokens[i + 1]);
                            break;
                        case TICKS_PER_SECOND:
                            ticksPerSecond = int.Parse(tokens[i + 1]);
                            break;
                        default:
                            break;

                    }
                }
            }
            catch (Exception e)
            {
                // A trailing key with no value, or a non-integer value, throws inside the loop.
                // Pairs parsed before it stay applied and the rest keep their defaults. The modal
                // message box holds up the calling thread until it is dismissed.
                MessageBox.Show(e.Message, "Error!");
            }
        }

        public string GetJSON()
        {
            string result = "{";
            result += "\"layout\": \"" + Layout + "\", ";
            result += "\"turnout_switch_threshold\": " + TurnoutUpdateThreshold + ", ";
            result += "\"turnout_fail_rate\": " + TurnoutFailRate + ", ";
            result += "\"ticks_per_second\": " + TicksPerSecond + ", ";
            result += "\"train_speed_threshold\": " + TrainSpeedThreshold;
            result += "}";
            return result;
        }
    }
}
