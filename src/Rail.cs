namespace TrainSimV0._2
{
    /// <summary>
    /// A track piece with at most two neighbours. A train leaves by whichever neighbour it did not
    /// come from.
    /// </summary>
    public class Rail
    {
        private static int NextID = 0;

        /// <summary>
        /// Shared sentinel: reaching it derails a train. Static initializers run in textual order,
        /// so this instance takes ID 0 and automatic IDs go on from 1.
        /// </summary>
        public static Rail DERAILED = new DerailedRail();

        private const int NUM_CONNECTIONS = 2;

        private int ID;
        private int connectedCount;
        private Rail[] connections;

        private int x;
        private int y;
        private int orientation;

        public int X { get => x; set => x = value; }
        public int Y { get => y; set => y = value; }
        /// <summary>
        /// Eight orientations, 0..7. Any value outside that range is stored as 0, e.g. 9 becomes 0.
        /// </summary>
        public int Orientation { get => orientation; set { if (value < 0 || value > 7) orientation = 0; else orientation = value; } }

        protected Rail()
        {
            AssignID(-1);   //Derived class
            connectedCount = 0;
            connections = new Rail[NUM_CONNECTIONS];
        }

        public Rail(int assignedId = -1)
        {
            AssignID(assignedId);
            connectedCount = 0;
            connections = new Rail[NUM_CONNECTIONS];
        }

        /// <summary>
        /// Null neighbours are skipped, so passing only connectionB fills slot 0. Neighbours given
        /// here get no link back.
        /// </summary>
        public Rail(Rail connectionA = null, Rail connectionB = null, int assignedId = -1)
        {
            connectedCount = 0;
            connections = new Rail[NUM_CONNECTIONS];

            if (connectionA != null)
            {
                connections[connectedCount] = connectionA;
                connectedCount++;
            }

            if (connectionB != null)
            {
                connections[connectedCount] = connectionB;
                connectedCount++;
            }

            AssignID(assignedId);
        }

        /// <summary>
        /// -1 takes the next automatic ID. Any other value is used exactly as given, including
        /// duplicates.
        /// </summary>
        private void AssignID(int otherId = -1)
        {
            if (otherId == -1)
            {
                ID = NextID;
                NextID++;
            }
            else
            {
                ID = otherId;
            }
        }

        /// <summary>
        /// Returns the end the train did not arrive from. On a dead end, arriving from the single
        /// neighbour gives the empty slot 1, which is null. A LastRail that is neither neighbour
        /// also gives null.
        /// </summary>
        public virtual Rail GetNextRail(Rail LastRail)
        {
            if (LastRail == connections[0])
                return connections[1];
            else if (LastRail == connections[1])
                return connections[0];
            else
                return null;
        }

        /// <summary>
        /// Get the entity ID of this Track for unique identification.
        /// </summary>
        /// <returns>ID: Integer 0..* representing the entity ID.</returns>
        public int GetID() { return ID; }

        /// <summary>
        /// Attempt to connect two tracks, so that a train may move between them.
        /// </summary>
        /// <param name="target">The rail connecting to the this instance.</param>
        /// <returns>true if operation succeeded, false if it did not.</returns>
        public bool ConnectRail(Rail target)
        {
            // Null and duplicate targets are refused, so each neighbour is listed at most once. A
            // plain rail is linked both ways, but a Turnout target gets no link back here.
            if (connectedCount < NUM_CONNECTIONS)
            {
                if (target == null)
                    return false;
                else if (target == connections[0] || target == connections[1])
                    return false;
                else if (target is Turnout)
                {
                    connections[connectedCount] = target;
                    connectedCount++;
                    return true;
                }
                else if (target.connectedCount >= NUM_CONNECTIONS)
                    return false;
                else
                {
                    connections[connectedCount] = target;
                    connectedCount++;

                    target.connections[target.connectedCount] = this;
                    target.connectedCount++;

                    return true;
                }
            }
            else
                return false;
        }

        public virtual string GetJSON()
        {
            string result = "{";
            result += "\"rail_id\": " + ID + ", ";
            result += "\"x\": " + X + ", ";
            result += "\"y\": " + Y + ", ";
            result += "\"orientation\": " + Orientation;
            result += "}";
            return result;
        }
    }
}
