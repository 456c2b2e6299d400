/*
 * Finds and stores movement routes across a hex grid whose rows are offset by parity, keeping each
 * route as a start, an end and a list of Dir8 steps. The static GetPath first tries a greedy
 * straight walk when the target is within one turn's hexes and neither end is in a settlement. If
 * that fails, it runs an A* search whose chain of AStarPath nodes GetMovePath turns into steps.
 * The search shares a static closed-node grid, marked with a rolling byte tag, so InitForNewMap
 * must run before any search. Instance methods replay the steps from Start to get squares or time
 * costs through MoveCaps.GetTime.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Linq;
using UnityEngine;
using Irrelevant.Assets.Scripts.Debugging;
using Irrelevant.Assets.Scripts.CoreGame.Settlements;
using Irrelevant.Assets.Scripts.Terrain;
using Irrelevant.Assets.Scripts.CoreGame.Players;
using Neutronium;

namespace Irrelevant.Assets.Scripts.CoreGame.HexMovement {

    [Serializable]
    public class HexMovePath {
        
        /// <summary>
        /// Used as a bit flag: the code tests AllowUnexplored with a bitwise AND, and without it
        /// only squares explored in the player's knowledge may be used.
        /// </summary>
        public enum MovementRestriction {
            None = 0,
            AllowUnexplored = 1,
        }

        SPos _start;
        SPos _end;
        public int PlayerIndex;
        HexMoveCaps _moveCaps;
        MovementRestriction _restrictions;
        /// <summary>
        /// One direction per move. Positions are not stored but are recomputed by replaying these
        /// from _start, because each diagonal move is only legal from a row of the right parity.
        /// </summary>
        List<Dir8> _steps;
        bool _isSimple = false;

        /// <summary>
        /// Set by InitForNewMap; the A* search and ResetClosedNodes read its width and height.
        /// </summary>
        static SMap sMap;

        /// <summary>
        /// Shared by every path and replaced with fresh counters on each InitForNewMap.
        /// </summary>
        public static Stats stats = new Stats();


        public SPos Start {
            get {
                return _start;
            }
        }

        public SPos End {
            get {
                return _end;
            }
        }

        public HexMoveCaps MoveCaps {
            get {
                return _moveCaps;
            }
            set {
                _moveCaps = value;
            }
        }

        public MovementRestriction Restrictions {
            get {
                return _restrictions;
            }
        }

        public List<Dir8> Steps {
            get {
                return _steps;
            }
        }

        public bool IsSimple {
            get {
                return _isSimple;
            }
        }

        /// <summary>
        /// Applies step n to pos, so pos must be the square reached after steps 0 to n-1. A
        /// diagonal taken from the wrong row parity is reported by StepFromPosition.
        /// </summary>
        public SPos GetNextSquare(SPos pos, int n) {
            return StepFromPosition(pos, Steps[n]);
        }

        /// <summary>
        /// Passes int.MaxValue as the time budget so that it normally covers every step; the ref
        /// locals are scratch values and are discarded. The result excludes Start.
        /// </summary>
        public List<SPos> GetPath() {
            int blah = 0;
            SPos blahblah = Start;
            return GetPath(int.MaxValue, ref blah, ref blahblah);
        }

        /// <summary>
        /// Same walk as GetPath(), with Start put in front, so a fully walked path gives
        /// Steps.Count + 1 squares.
        /// </summary>
        public List<SPos> GetPathIncludingStart() {
            int blah = 0;
            SPos blahblah = Start;
            List<SPos> lst = GetPath(int.MaxValue, ref blah, ref blahblah);
            lst.Insert(0, Start);
            return lst;
        }

        /// <summary>
        /// Replays the first targetStep steps, so 0 gives Start; targetStep must not exceed
        /// Steps.Count or Steps is indexed out of range.
        /// </summary>
        public SPos GetPositionAtStep(int targetStep) {
            SPos cur = Start;
            for (int i = 0; i < targetStep; i++) {
                cur = GetNextSquare(cur, i);
            }
            return cur;
        }

        // Gets the path needed to move time
        public List<SPos> GetPath(int time, ref int step, ref SPos start) {
            // Resumable walk: step and start are in/out cursors, so a caller can spend one turn's
            // time and call again to carry on where it stopped. A step is taken only if its whole
            // cost fits in the remaining time. Example: time 5 with step costs 2, 2, 2 takes two
            // steps, leaves time 1, advances step by 2, moves start to the second square and
            // returns those two squares.
            List<SPos> steps = new List<SPos>();
            while (time >= 0 && step < Steps.Count) {
                SPos next = GetNextSquare(start, step);
                int cost = MoveCaps.GetTime(start, next);
                if (time >= cost) {
                    time -= cost;
                    start = next;
                    step++;
                    steps.Add(next);
                }
                else {
                    break;
                }
            }
            return steps;
        }

        /// <summary>
        /// Sums MoveCaps.GetTime over each consecutive pair of squares along the path; an empty
        /// path gives 0.
        /// </summary>
        public int GetTime() {
            SPos a = Start;
            int runningSum = 0;
            for (int i = 0; i < Steps.Count; i++) {
                SPos b = GetNextSquare(a, i);
                runningSum += MoveCaps.GetTime(a, b);
                a = b;
            }
            return runningSum;
        }

        /// <summary>
        /// Rebuilds the square before End by stepping back with the reverse of the last direction,
        /// then converts End minus that square into a facing. Example: a last step East gives
        /// prevPos one column left and the vector (1, 0). An empty path gives 0.
        /// </summary>
        public float FinalStepFacing() {
            if (Steps.Count == 0) {
                return 0.0f;
            }
            Dir8 ld = Steps[Steps.Count - 1];
            Dir8 rld = GetReverseDirection(ld);
            SPos prevPos = StepFromPosition(End, rld);

            Vector2 direction = new Vector2(End.X - prevPos.X, End.Y - prevPos.Y);
            return GameUtils.Vec2ToFacing(direction);
        }

        /// <summary>
        /// A null player gives PlayerIndex -1. Steps starts empty, and the caller fills it in.
        /// </summary>
        internal HexMovePath(SPos start, SPos end, Player p, HexMoveCaps caps, MovementRestriction mre) {
            this._start = start;
            this._end = end;
            if (p != null) {
                PlayerIndex = p.Index;
            }
            else {
                PlayerIndex = -1;
            }
            this._moveCaps = caps;
            this._restrictions = mre;

            // dx + dy only sizes the list's initial capacity and does not limit the number of
            // steps.
            int dx = Math.Abs(start.X - end.X);
            int dy = Math.Abs(start.Y - end.Y);
            this._steps = new List<Dir8>(dx + dy);
        }

        /// <summary>
        /// Builds a new step list from other's steps, so steps added to the copy do not appear in
        /// other's list; the caps go through HexMoveCaps' copy constructor.
        /// </summary>
        internal HexMovePath(HexMovePath other) {
            this._start = other._start;
            this._end = other._end;
            this.PlayerIndex = other.PlayerIndex;
            this._moveCaps = new HexMoveCaps(other._moveCaps);
            this._restrictions = other._restrictions;
            this._isSimple = other._isSimple;
            this._steps = new List<Dir8>(other._steps);
        }

        HexMovePath() {}

        /// <summary>
        /// Starts from a copy of the first segment, appends the second segment's steps and takes
        /// its End. PlayerIndex, caps and restrictions come from the first segment. The assert
        /// flags segments that don't meet.
        /// </summary>
        public static HexMovePath Combine(HexMovePath firstSegment, HexMovePath secondSegment) {
            MyDebug.Assert(firstSegment.End == secondSegment.Start, "PathFinding", "Combining two paths that don't join");
            HexMovePath path = new HexMovePath(firstSegment);
            for (int i = 0; i < secondSegment.Steps.Count; i++) {
                path.Steps.Add(secondSegment.Steps[i]);
            }
            path._end = secondSegment.End;
            return path;
        }

        /// <summary>
        /// The straight walk is tried only within one turn's hexes and only when neither end is a
        /// settlement square. If it gives null, A* runs, and its node chain is turned into steps on
        /// a fresh path. Returns null when neither finds a route.
        /// </summary>
        public static HexMovePath GetPath(SPos start, SPos end, Player p, HexMoveCaps caps, MovementRestriction mre, int maxTime) {
            HexMovePath avp = null;
            
            if (start.Distance(end) <= caps.HexesPerTurn &&
                !Settlement.Map[start] && !Settlement.Map[end]) {
                avp = GetSimplePath(start, end, p, caps, mre, maxTime);
            }


            if (avp == null) {
                // Returns the node that reached end, or null if the search failed, was cut off by
                // maxTime pruning or was stopped by the move-area check.
                HexMovePath.AStarPath astarpath = CreathPathNormalAStar(start, end, p, caps, mre, maxTime);
                if (astarpath != null) {
                    avp = new HexMovePath(start, end, p, caps, mre);
                    avp = astarpath.GetMovePath(avp);
                }
            }
            else {
                // A straight route that is cut off on time still comes back from GetSimplePath, so
                // its full time is checked here and the request fails if it is too slow. A null
                // p gives a player index of -1, as in the constructor.
                if (maxTime != float.MaxValue && avp.GetTime() > maxTime) {
                    //not enough time to move
                    return null;
                }
                avp.PlayerIndex = (p != null) ? p.Index : -1;
                avp._restrictions = mre;
            }

            return avp;
        }
        
        /// <summary>
        /// Maps each of the eight directions to its opposite; None or any other value logs a
        /// warning and gives None.
        /// </summary>
        public static Dir8 GetReverseDirection(Dir8 m) {
            switch (m) {
            case Dir8.East:
                return Dir8.West;
            case Dir8.West:
                return Dir8.East;
            case Dir8.North:
                return Dir8.South;
            case Dir8.South:
                return Dir8.North;

            case Dir8.SouthEast:
                return Dir8.NorthWest;
            case Dir8.NorthWest:
                return Dir8.SouthEast;

            case Dir8.SouthWest:
                return Dir8.NorthEast;
            case Dir8.NorthEast:
                return Dir8.SouthWest;
            default:
                MyDebug.Warning("Movement", "Attempting to get reverse of invalid directions");
                return Dir8.None;
            }
        }

        /// <summary>
        /// Straight moves change one coordinate by one. Diagonals change both, and are legal only
        /// from certain rows: NorthEast and SouthEast from odd rows, NorthWest and SouthWest from
        /// even rows. Example: from odd (3,5), NorthEast gives (4,6). An illegal diagonal is
        /// reported but the shifted square is still returned.
        /// </summary>
        static SPos StepFromPosition(SPos pos, Dir8 mv) {
            switch (mv) {
            case Dir8.East:
                return new SPos(pos.X + 1, pos.Y);

            case Dir8.West:
                return new SPos(pos.X - 1, pos.Y);

            case Dir8.South:
                return new SPos(pos.X, pos.Y - 1);

            case Dir8.North:
                return new SPos(pos.X, pos.Y + 1);

            case Dir8.NorthEast:
                if (!pos.Y.IsOdd()) {
                    MyDebug.Error("Hex Movement", "Attemting an illegal move");
                }
                return new SPos(pos.X + 1, pos.Y + 1);

            case Dir8.NorthWest:
                MyDebug.Assert(pos.Y.IsEven(), "Hex Movement", "Attemting an illegal move");
                return new SPos(pos.X - 1, pos.Y + 1);

            case Dir8.SouthEast:
                MyDebug.Assert(pos.Y.IsOdd(), "Hex Movement", "Attemting an illegal move");
                return new SPos(pos.X + 1, pos.Y - 1);

            case Dir8.SouthWest:
                MyDebug.Assert(pos.Y.IsEven(), "Hex Movement", "Attemting an illegal move");
                return new SPos(pos.X - 1, pos.Y - 1);

            case Dir8.None:
                return pos;

            default:
                MyDebug.Assert(false, "Hex Movement", "Unknown step direction");
                return pos;
            }
        }

        /// <summary>
        /// Greedy choice of one step toward end. If the horizontal gap is more than twice the
        /// vertical gap it goes East or West, and if the vertical gap is more than twice the
        /// horizontal one it goes North or South. Otherwise it moves diagonally with signs reduced
        /// to -1, 0 or 1, and a diagonal that the row parity forbids becomes straight North or
        /// South. Trace (2,4) to (5,6): North to (2,5), East to (3,5), NorthEast to (4,6), East to
        /// (5,6).
        /// </summary>
        static Dir8 DirectionToMoveIn(SPos start, SPos end) {
            int dx = end.X - start.X;
            int dy = end.Y - start.Y;

            if (Math.Abs(dx) > Math.Abs(dy * 2)) {
                return (dx > 0) ? Dir8.East : Dir8.West;
            }
            if (Math.Abs(dy) > Math.Abs(dx * 2)) {
                return (dy > 0) ? Dir8.North : Dir8.South;
            }

            // After this, |dx| and |dy| are both 1 whenever both are nonzero, so each parity
            // branch below always clears dx. The result is None only when start equals end.
            dx = (dx != 0) ? ((dx > 0) ? 1 : -1) : 0;
            dy = (dy != 0) ? ((dy > 0) ? 1 : -1) : 0;

            if ((start.Y & 1) == 0) { // even numbered rows are shifted to the left  
                if (Math.Abs(dy) > 0 && dx > 0) {
                    if (Math.Abs(dx) > Math.Abs(dy)) {
                        dy = 0;
                    } else {
                        dx = 0;
                    }
                }
            } else {   // odd numbered rows are shifted to the right
                if (Math.Abs(dy) > 0 && dx < 0) {
                    if (Math.Abs(dx) > Math.Abs(dy)) {
                        dy = 0;
                    } else {
                        dx = 0;
                    }
                }
            }
            return DxDyToMove(dx, dy);
        }

        /// <summary>
        /// Only the signs of dx and dy matter, so GetMovePath can pass raw coordinate differences
        /// between neighbouring squares.
        /// </summary>
        static Dir8 DxDyToMove(int dx, int dy) {
            if (dx == 0) {
                return (dy > 0) ? Dir8.North : (dy < 0) ? Dir8.South : Dir8.None;
            }
            if (dx > 0) {
                return (dy > 0) ? Dir8.NorthEast: (dy < 0) ? Dir8.SouthEast: Dir8.East;
            } 
            return (dy > 0) ? Dir8.NorthWest: (dy < 0) ? Dir8.SouthWest : Dir8.West;
        }

        /// <summary>
        /// Returns 1 for any position, step and caps; none of the arguments affect the result.
        /// </summary>
        internal static float TimeNeeded(SPos pos, Dir8 step, HexMoveCaps caps) {
            return 1.0f;
        }

        /// <summary>
        /// Follows DirectionToMoveIn from start until it reaches end. It returns null if a square
        /// is unexplored (unless AllowUnexplored is set), if the walk would leave a settlement
        /// square, or if a step's time is negative or above caps.GoodGoingTime, so GetPath falls
        /// back to A*.
        /// </summary>
        static HexMovePath GetSimplePath(SPos start, SPos end, Player player, HexMoveCaps caps, MovementRestriction mre, int maxTime) {
            float sum_time = 0;
            // Built with a null player and no restriction; GetPath sets PlayerIndex and the
            // restrictions afterwards.
            HexMovePath path = new HexMovePath(start, end, null, caps, MovementRestriction.None);
            for (SPos cur = start, next; cur != end; cur = next) {
                Dir8 move = DirectionToMoveIn(cur, end);
                if (move == Dir8.None) {
                    return null;
                }
                if ((mre & MovementRestriction.AllowUnexplored) == 0) {
                    if (!player.Knowledge.Explored(cur)) {
                        return null;
                    }
                }

                if (Settlement.Map[cur]) {
                    //we are trying to move out of a city
                    return null;
                }

                path.Steps.Add(move);
                next = StepFromPosition(cur, move);

                int time = caps.GetTime(cur, next);
                if (time < 0 || time > caps.GoodGoingTime) {
                    //this means we are trying to move through stuff we are not allowed
                    return null;
                }
                if (maxTime != float.MaxValue) {
                    sum_time += time;

                    // Returns the steps so far; End still holds the requested end, and GetPath's
                    // GetTime check rejects the path.
                    if (sum_time > maxTime) {
                        return path;
                    }
                }
            }
            // Counted only for walks that reach end.
            stats.totalPlainPathSegments++;
            return path;
        }


        /// <summary>
        /// A search node holds its last square, the total cost so far and a link to the previous
        /// node. Nodes branching from the same parent share that prefix. The same object is also an
        /// entry in the open list, a singly linked list through _nextInQueue kept in ascending
        /// order of priority.
        /// </summary>
        public class AStarPath : IEnumerable {
            public enum StepType {
                Normal = 0,
            }

            SPos _lastStep;
            int _totalCost;
            StepType _type;
            AStarPath previousSteps;
            AStarPath _nextInQueue;
            int _priorityInQueue;

            public AStarPath(SPos p)
                : this(p, null, 0, StepType.Normal) { }

            AStarPath(SPos p, AStarPath prev, int totalCost, StepType type) {
                _lastStep = p;
                previousSteps = prev;
                _totalCost = totalCost;
                _type = type;
            }

            //for debugging
            public int NumSteps {
                get {
                    int num = 1;
                    AStarPath p = previousSteps;
                    while (p != null) {
                        num++;
                        p = p.previousSteps;
                    }
                    return num;
                }
            }
            /// <summary>
            /// Returns a new node that extends this one and leaves this one unchanged, so several
            /// neighbours can branch from the same node.
            /// </summary>
            public AStarPath AddStep(SPos p, int cost) {
                return new AStarPath(p, this, _totalCost + cost, StepType.Normal);
            }

            public AStarPath AddStep(SPos p, int cost, StepType type) {
                return new AStarPath(p, this, _totalCost + cost, type);
            }

            /// <summary>
            /// Yields squares from the last one back to the start, which is the reverse of travel
            /// order.
            /// </summary>
            public IEnumerator GetEnumerator() {
                AStarPath p = this;
                while (p != null) {
                    yield return p.LastStep;
                    p = p.previousSteps;
                }
            }

            /// <summary>
            /// Walks the chain back one pair at a time, turns each coordinate difference into a
            /// Dir8, then reverses the list into travel order and appends it to p's steps.
            /// Consecutive nodes must be neighbours. Example: (2,4), (2,5), (3,5) gives North,
            /// East.
            /// </summary>
            public HexMovePath GetMovePath(HexMovePath p) {
                List<Dir8> moves = new List<Dir8>();
                SPos current = this.LastStep;
                AStarPath p2 = previousSteps;
                while (p2 != null) {
                    SPos prev = p2.LastStep;
                    int dx = current.X - prev.X;
                    int dy = current.Y - prev.Y;
                    moves.Add(DxDyToMove(dx, dy));
                    current = prev;
                    p2 = p2.previousSteps;
                }
                moves.Reverse();
                p.Steps.AddRange(moves);
                return p;
            }

            /// <summary>
            /// Called on the list head. It inserts newPath before the first entry whose priority is
            /// greater than or equal to newPath's, so a new entry goes ahead of equal ones. It
            /// returns the head, which is newPath if it goes first, so the caller must reassign the
            /// head. Example: inserting 5 into 3, 5, 5 gives 3, 5(new), 5, 5.
            /// </summary>
            public AStarPath Enqueue(AStarPath newPath, int priority) {
                newPath._priorityInQueue = priority;

                AStarPath previous = null;
                AStarPath item = this;
                do {
                    if (priority <= item._priorityInQueue) {
                        //insert here
                        if (previous == null) {
                            newPath._nextInQueue = item;
                            return newPath;
                        }
                        previous._nextInQueue = newPath;
                        newPath._nextInQueue = item;
                        return this;
                    }
                    previous = item;
                    item = item._nextInQueue;
                } while (item != null);

                // No entry had an equal or higher priority, so newPath is appended after the last
                // entry.
                previous._nextInQueue = newPath;
                return this;
            }
            public SPos LastStep {
                get {
                    return _lastStep;
                }
            }

            /// <summary>
            /// For the start node this returns its own square.
            /// </summary>
            public SPos PenultimateStep {
                get {
                    if (previousSteps == null) {
                        return _lastStep;
                    }
                    return previousSteps.LastStep;
                }
            }

            public int TotalCost {
                get { return _totalCost; }
            }

            public StepType Type {
                get {
                    return _type;
                }
            }

            public AStarPath NextInQueue {
                get { return _nextInQueue; }
            }

            public int PriorityInQueue {
                get { return _priorityInQueue; }
                set { _priorityInQueue = value; }
            }
        }

        /// <summary>
        /// A square counts as closed for the current search only while its byte equals closedTag.
        /// Moving the tag on after each search drops all marks at once without clearing the grid.
        /// </summary>
        static byte[,] closedNodes = null;
        static byte closedTag = 1;

        /// <summary>
        /// Best-first search over the open list, ordered by cost so far plus AStarEstimate.
        /// Settlement squares are entered only when they are controlled by the origin or
        /// destination settlement. From outside, only the destination may be entered, and only
        /// where CanEnterFrom allows; leaving the origin to open ground needs CanExitFrom. A node
        /// whose cost plus estimate exceeds maxTime is dropped.
        /// </summary>
        public static HexMovePath.AStarPath CreathPathNormalAStar(SPos start, SPos dest, Player player, HexMoveCaps caps, MovementRestriction mre, int maxTime) {

            int width = sMap.Width;
            int height = sMap.Height;
            // Milliseconds from TickCount, used only for the timing stats.
            int t1 = System.Environment.TickCount;
            int numOpened = 1;

            bool exploring = (mre & MovementRestriction.AllowUnexplored) == MovementRestriction.AllowUnexplored;
            bool fastCheck = false;
            Settlement origin = null;
            Settlement destin = null;
            if (Settlement.Map[start]) {
                origin = Settlement.Map.Get(start);
            }
            if (Settlement.Map[dest]) {
                destin = Settlement.Map.Get(dest);
            }
            // When the target is more than 12 squares away on either axis, differing move areas
            // end the search before anything is expanded.
            if (Math.Abs(start.X - dest.X) > 12 || Math.Abs(start.Y - dest.Y) > 12) {
                //speed up pathing by doing a quick sanity check on area if the dest is far away
                if (caps.GetMoveArea(start, player) != caps.GetMoveArea(dest, player)) {
                    return null;
                }
                fastCheck = true;
            }

            AStarPath path = null;
            AStarPath avp = null;
            AStarPath open = new AStarPath(start);
            while (open != null) {
                path = open;
                open = open.NextInQueue;
                // A square can be queued more than once because entries are never updated; once it
                // is closed, later copies are skipped.
                if (closedNodes[path.LastStep.X, path.LastStep.Y] == closedTag) {
                    continue;
                }
                // The goal is tested when a node is taken off the list, so the first dequeued node
                // at dest is the result.
                if (path.LastStep == dest) {
                    avp = path;
                    break;
                }
                closedNodes[path.LastStep.X, path.LastStep.Y] = closedTag;

                SPos current = path.LastStep;
                SPos prev = path.PenultimateStep;
                foreach (SPos neighb in current.Neighbours(width, height)) {
                    if (neighb == prev) {
                        // don't backtrack (it could have the same cost.  Like different corridors in an orthogonal maze)
                        continue;
                    }

                    if (!exploring) {
                        if (!player.Knowledge.Explored(neighb)) continue;
                    }

                    if (Settlement.Map[neighb]) {
                        // With neither end in a settlement, settlement squares are never entered.
                        if (origin == null && destin == null) {
                            continue;
                        }
                        Settlement neighbContoller = ControlMap.ControllingSettlement(neighb);
                        if (neighbContoller != origin && neighbContoller != destin) {
                            continue;
                        }
                        // Stepping from open ground into a settlement square is allowed only into
                        // the destination settlement.
                        if (!Settlement.Map[current]) {
                            if (neighbContoller != destin) {
                                continue;
                            }
                            if (!neighbContoller.CanEnterFrom(current, neighb)) {
                                continue;
                            }
                        }
                    }
                    else if (Settlement.Map[current]) {
                        // Leaving a settlement to open ground is allowed only from the origin
                        // settlement.
                        if (origin == null) {
                            continue;
                        }
                        if (!origin.CanExitFrom(current, neighb)) {
                            continue;
                        }
                    }

                    int cost = caps.GetTime(current, neighb);
                    // A cost of -1 marks a move the caps do not allow.
                    if (cost == -1) {
                        continue;
                    }
                    AStarPath nextNode = path.AddStep(neighb, cost);
                    int priority = AStarEstimate(neighb, dest, caps);
                    if (nextNode.TotalCost + priority > maxTime) {
                        continue;
                    }
                    // The list is empty, so the node becomes the head, and its priority is set
                    // directly because Enqueue needs an existing head.
                    if (open == null) {
                        open = nextNode;
                        nextNode.PriorityInQueue = nextNode.TotalCost + priority;
                    }
                    else {
                        open = open.Enqueue(nextNode, nextNode.TotalCost + priority);
                    }
                    numOpened++;
                }
                
                if (!fastCheck) {
                    // After 1000 opened nodes, a nearby search also checks move areas once and
                    // stops if they differ; avp then stays null.
                    if (numOpened > 1000) {
                        if (caps.GetMoveArea(start, player) != caps.GetMoveArea(dest, player)) {
                            break;
                        }
                        fastCheck = true;
                    }
                }
            }
            // Byte arithmetic wraps from 255 to 0, and 0 clears the grid and restarts at 1, so old
            // marks never match the tag.
            closedTag++;
            if (closedTag == 0) {
                ResetClosedNodes();
            }
            int time = System.Environment.TickCount - t1;
            stats.totalAStarTime += time;
            if (time > stats.maxAStarTime) {
                stats.maxAStarTime = time;
            }
            stats.totalAStarNodes += numOpened;
            if (numOpened > stats.maxAStarNodesOpened) {
                stats.maxAStarNodesOpened = numOpened;
            }
            stats.totalAStarSegments++;

            return avp;
        }

        /// <summary>
        /// Clears every mark and restarts the tag at 1.
        /// </summary>
        static void ResetClosedNodes() {            
            for (int i = 0; i < sMap.Width; i++) {
                for (int j = 0; j < sMap.Height; j++) {
                    closedNodes[i, j] = 0;
                }
            }
            closedTag = 1;
        }

        /// <summary>
        /// Must run before any A* search; it sizes the closed grid to the map and resets the stats.
        /// </summary>
        public static void InitForNewMap(SMap map) {
            sMap = map;
            closedNodes = new byte[sMap.Width, sMap.Height];
            closedTag = 1;
            stats = new Stats();
        }

        /// <summary>
        /// Counts hex steps between offset rows: each row change also covers up to half a column,
        /// plus one more column on odd row gaps when heading the way the row is shifted. Example:
        /// (0,0) to (3,2) gives dx 3 - 1 = 2 and a result of 4; odd (0,1) to (2,2) gives 1 + 1 = 2.
        /// </summary>
        public static int DistanceInSquares(SPos p1, SPos p2) {
            int dx = Math.Abs(p2.X - p1.X);
            int dy = Math.Abs(p2.Y - p1.Y);

            dx -= (dy / 2);

            if ((dy & 1) == 1) {
                if (p1.Y.IsOdd()) {
                    if (p2.X > p1.X) {
                        dx--;
                    }
                }
                else {
                    if (p2.X < p1.X) {
                        dx--;
                    }
                }
            }
            // Row moves alone can cover the horizontal offset, so it is not allowed to go below
            // zero.
            if (dx < 0) dx = 0;

            return dx + dy;
        }

        /// <summary>
        /// Hex distance multiplied by caps.RoadTime.
        /// </summary>
        static int AStarEstimate(SPos n, SPos dest, HexMoveCaps caps) {
            return DistanceInSquares(n, dest) * caps.RoadTime;
        }

        /// <summary>
        /// Removes and returns the pair that AIUtils.FindBestMin picks by its float value.
        /// </summary>
        static AStarPath DequeueBest(List<Pair<AStarPath, float>> open) {
            Pair<AStarPath, float> best = AIUtils.FindBestMin(open, x => x.second);
            open.Remove(best);
            return best.first;
        }

        /// <summary>
        /// Running counters; the A* fields are updated by CreathPathNormalAStar and
        /// totalPlainPathSegments by GetSimplePath.
        /// </summary>
        [Serializable]
        public class Stats {
            public int totalAStarTime;
            public int maxAStarTime;
            public int totalAStarNodes;
            public int maxAStarNodesOpened;
            public int totalAStarSegments;

            public int totalWHStarTime;
            public int maxWHStarTime;
            public int totalWHStarNodes;
            public int maxWHStarNodesOpened;
            public int totalWHStarSegments;
            public int whPathsFound;

            public int totalPlainPathSegments;
            public int teleportPathsFound;
        }
    }
}
