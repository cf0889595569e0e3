/*
 * Rail type marking derailment; each instance takes the next automatic ID.
 */
namespace TrainSimV0._2
{
    class DerailedRail : Rail
    {
        public DerailedRail() : base() { }
    }
}
