/*
 * Models one train that steps from rail to rail, driven by Update once per simulator tick. A
 * moving train adds the size of its speed to moveProgress and moves one rail when that reaches
 * moveThreshold. Separately, speed steps one unit toward the target set by SetSpeed every
 * accelThreshold + 1 ticks. Reaching -1 reverses the train and sends its next move back to the
 * previous rail. A collision or Rail.DERAILED derails the train, after which it no longer moves or
 * accepts speeds.
 */
using System;

namespace TrainSimV0._2
{
    class Train
    {
        public const int DERAILED = -1;
        public const int STOPPED = 0;
        public const int MOVING = 1;

        public const int FORWARD = 1;
        public const int REVERSE = -1;

        public const int RIGHT = 1;
        public const int LEFT = -1;

        public const int DOWN = -1;
        public const int UP = 1;

        public const int MAX_SPEED = 3;
        public const int MIN_SPEED = -1;
        public const int INVALID_SPEED = -2;

        private int ID;
        private int status;
        private static int NextID = 0;

        private Rail currentRail;
        private Rail lastRail;

        private int speed = 0;  //[-1, 3]
        private int direction = FORWARD;    //[-1, 1]  

        private int horizontal_direction = RIGHT;
        private int vertical_direction = UP;

        /// <summary>
        /// With 60, speed 3 fills progress in 20 ticks and moves on the 21st, while speed 1 moves
        /// every 61 ticks.
        /// </summary>
        private int moveThreshold = 60;
        private int moveProgress = 0;

        private bool shouldFlip = false;

        private bool isAccelerating = false;
        private int targetSpeed = INVALID_SPEED;
        private int accelProgress = 0;
        /// <summary>
        /// Speed changes on the tick after accelProgress reaches 30, so each step takes 31 ticks
        /// and going from 0 to 3 takes 93.
        /// </summary>
        private int accelThreshold = 30;

        private int moveCount = 0;

        public Train(Rail current, Rail prev, int speedVal = 0, int assignedId = -1)
        {
            currentRail = current;
            lastRail = prev;
            // The initial speed only becomes the acceleration target. Status starts as STOPPED, so
            // the train stays put until the first speed step sets it moving.
            if (SetSpeed(speedVal) == INVALID_SPEED)
                SetSpeed(0);
            AssignID(assignedId);
        }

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

        public void Update()    //Physics engine.
        {
            if (status == MOVING)
            {
                if (moveProgress < moveThreshold)
                {
                    // Abs lets reverse speed -1 advance progress just like speed 1.
                    moveProgress += Math.Abs(speed);
                    
                }
                else
                {
                    Move();
                    moveProgress = 0;
                }
            }

            if (isAccelerating)
            {
                if (accelProgress < accelThreshold)
                    accelProgress++;
                else
                {
                    accelProgress = 0;

                    if (targetSpeed > speed)
                        speed++;
                    else if (targetSpeed < speed)
                        speed--;

                    if (targetSpeed == speed)
                    {
                        isAccelerating = false;
                    }

                    // Mirroring progress turns the distance already covered into the distance
                    // left, so 45 of 60 becomes 15. With shouldFlip set, the next Move goes back
                    // to lastRail.
                    if (speed == REVERSE && direction == FORWARD)
                    {
                        direction = REVERSE;
                        moveProgress = moveThreshold - moveProgress;
                        shouldFlip = true;
                    }
                    else if (speed > STOPPED && direction == REVERSE)
                    {
                        direction = FORWARD;
                        moveProgress = moveThreshold - moveProgress;
                        shouldFlip = true;
                    }

                    // Speed 0 sets STOPPED and any other speed sets MOVING.
                    UpdateStatus(speed);
                    CalculateHeading();
                }
            }
        }

        /// <summary>
        /// Detect if the given Train has collided with the current train. 
        /// A collision occurs if both trains are on the same Rail; both trains are then derailed.
        /// </summary>
        /// <param name="target">Some other Train on the track.</param>
        public void DetectCollision(Train target)
        {
            if (status == DERAILED)
                return;
            //Check rail location
            if(currentRail == target.currentRail)
            {
                Derail();
                target.Derail();
            }
            return;
        }

        private void UpdateStatus(int speedVal)
        {
            if (speedVal == STOPPED)
                status = STOPPED;
            else if (speedVal > STOPPED || speedVal == REVERSE)
                status = MOVING;
        }

        /// <summary>
        /// Replaces the rail with a new DerailedRail at the same coordinates, so the JSON keeps the
        /// position and reports rail type "derailed". Because that rail is never shared, it cannot
        /// match another train's rail. Each one takes a new automatic rail ID.
        /// </summary>
        private void Derail()
        {
            status = DERAILED;
            isAccelerating = false;
            int x = currentRail.X;
            int y = currentRail.Y;
            int o = currentRail.Orientation;
            currentRail = new DerailedRail();
            currentRail.X = x;
            currentRail.Y = y;
            currentRail.Orientation = o;
        }

        private void Stop()
        {
            // Only speed and status change. A pending target stays, so if acceleration is still
            // running, the next step starts the train again.
            status = STOPPED;
            speed = STOPPED;
        }

        private void Move()
        {
            moveCount++;
            Interface.logger.Log("Train " + ID + ": #moves = " + moveCount);

            Rail nextRail = null;
            if (shouldFlip)
            {
                // Moves back to the rail it came from; the lastRail assignment below then turns
                // the train around on the track.
                nextRail = lastRail;
                shouldFlip = false;
            }
            else
                nextRail = currentRail.GetNextRail(lastRail);

            // Null comes from a dead end, or from a lastRail that is not one of the current rail's
            // links; the train stops where it is.
            if (nextRail == null)
            {
                Stop();
            }
            else if (nextRail == Rail.DERAILED)
            {
                // The train derails on its current rail rather than entering the sentinel.
                Derail();
            }
            else
            {
                lastRail = currentRail;
                currentRail = nextRail;
                CalculateHeading();
            }
        }

        private void CalculateHeading()
        {
            // Without a previous rail, the heading keeps its last value.
            if (lastRail == null)
                return;

            // For example, going from (4, 2) to (3, 5) gives LEFT and DOWN. Equal X counts as
            // RIGHT and equal Y counts as UP.
            if (lastRail.X > currentRail.X)
                horizontal_direction = LEFT;
            else
                horizontal_direction = RIGHT;

            if (lastRail.Y < currentRail.Y)
                vertical_direction = DOWN;
            else
                vertical_direction = UP;
        }

        /// <summary>
        /// Returns the target, or INVALID_SPEED for values outside -1..3 and for a derailed train,
        /// which stays derailed. The speed itself changes later, one step per acceleration period.
        /// </summary>
        public int SetSpeed(int speedVal)
        {
            if (speedVal < MIN_SPEED || speedVal > MAX_SPEED || status == DERAILED)
                return INVALID_SPEED;
            else
            {
                targetSpeed = speedVal;
                isAccelerating = true;
                return targetSpeed;
            }
        }

        public string GetJSON()
        {
            // The float cast keeps the fraction, so 45 of 60 gives 75.
            int progress = (int)(100 * ((float)moveProgress / moveThreshold));
            

            string result = "{";
            result += "\"train_id\": " + ID + ", ";
            result += "\"x\": " + currentRail.X + ", ";
            result += "\"y\": " + currentRail.Y + ", ";
            result += "\"orientation\": " + currentRail.Orientation + ", ";
            result += "\"vertical_direction\": " + vertical_direction + ", ";
            result += "\"horizontal_direction\": " + horizontal_direction + ", ";
            result += "\"rail_id\": " + currentRail.GetID() + ", ";
            result += "\"rail_type\": \"" + GetRailType() + "\", ";
            result += "\"speed\": " + speed + ", ";
            result += "\"status\": \"" + GetStatusString() + "\", ";
            result += "\"progress\": " + progress;
            result += "}";
            return result;
        }

        public string GetStatusString()
        {
            string result = "";
            switch (status)
            {
                case DERAILED:
                    result = "DERAILED";
                    break;
                case STOPPED:
                    result = "STOPPED";
                    break;
                case MOVING:
                    result = "MOVING";
                    break;
                default:
                    break;
            }
            return result;
        }

        private string GetRailType()
        {
            string result = "";
            // Turnout is tested first, then DerailedRail; anything else is reported as "rail".
            if (currentRail is Turnout)
                result = "turnout";
            else if (currentRail is DerailedRail)
                result = "derailed";
            else
                result = "rail";
            return result;
        }
    }
}
