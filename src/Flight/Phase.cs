/*
 * Flight stages in order, from preflight through to on-block.
 */
namespace WelneRix.Flight;

public enum Phase
{
    Preflight,
    Pushback,
    TaxiOut,
    TakeoffRoll,
    Climb,
    Cruise,
    Descent,
    Approach,
    Landed,
    TaxiIn,
    OnBlock
}
