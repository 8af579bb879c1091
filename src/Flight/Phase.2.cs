/*
 * Names the stages of a flight, declared from Preflight to OnBlock.
 */
namespace WelneRix.Flight;

public enum Phase
{
    /// <summary>
    /// Underlying values follow declaration order, starting at Preflight = 0.
    /// </summary>
    Preflight, Pushback, TaxiOut, TakeoffRoll, Climb,
    Cruise, Descent, Approach, Landed, TaxiIn, OnBlock
}
