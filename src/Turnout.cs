namespace TrainSimV0._2
{
    /// <summary>
    /// A track piece with points: a base end and two branches, straight and curved. A train from
    /// the base takes the branch the points are set to. Throwing the points takes a number of
    /// ticks.
    /// </summary>
    class Turnout : Rail
    {
        public const int STRAIGHT = 0;
        public const int CURVED = 1;

        private Rail baseRail;
        private Rail straightRail;
        private Rail curvedRail;

        /// <summary>
        /// The points are set straight when loaded.
        /// </summary>
        private int status = STRAIGHT;

        private bool isSwitching = false;
        private int switchProgress = 0;
        /// <summary>
        /// A throw sets the points to the other route after this many ticks.
        /// </summary>
        private int switchThreshold = 60;

        public Turnout(int assignedId) : base(assignedId) { }

        public void ConnectBaseRail(Rail target)
        {
            baseRail = target;
        }

        public void ConnectStraightRail(Rail target)
        {
            straightRail = target;
        }

        public void ConnectCurvedRail(Rail target)
        {
            curvedRail = target;
        }

        /// <summary>
        /// Starts throwing the points to the other route. A call while a throw is under way
        /// changes nothing.
        /// </summary>
        public void Switch()
        {
            isSwitching = true;
        }

        /// <summary>
        /// Called once a tick by the Simulator.
        /// </summary>
        public void Update()
        {
            if (isSwitching)
            {
                switchProgress++;
                if (switchProgress >= switchThreshold)
                {
                    switchProgress = 0;
                    isSwitching = false;
                    if (status == STRAIGHT)
                        status = CURVED;
                    else
                        status = STRAIGHT;
                }
            }
        }

        /// <summary>
        /// From the base, the branch the points are set to; from that branch, the base. A train
        /// from the other branch runs through points set against it and derails.
        /// </summary>
        public override Rail GetNextRail(Rail LastRail)
        {
            Rail setRail = straightRail;
            Rail otherRail = curvedRail;
            if (status == CURVED)
            {
                setRail = curvedRail;
                otherRail = straightRail;
            }

            if (LastRail == baseRail)
                return setRail;
            else if (LastRail == setRail)
                return baseRail;
            else if (LastRail == otherRail)
                return Rail.DERAILED;
            else
                return null;
        }

        public override string GetJSON()
        {
            string result = "{";
            result += "\"turnout_id\": " + GetID() + ", ";
            result += "\"x\": " + X + ", ";
            result += "\"y\": " + Y + ", ";
            result += "\"orientation\": " + Orientation + ", ";
            if (status == STRAIGHT)
                result += "\"status\": \"STRAIGHT\"";
            else
                result += "\"status\": \"CURVED\"";
            result += "}";
            return result;
        }
    }
}
