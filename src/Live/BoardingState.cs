/*
 * Call progress states and a traffic aircraft's position and attitude.
 */
namespace WelneRix.Live;

public enum CallState { Idle, Dialing, RingingOut, RingingIn, Up }

public struct TrafficPose { public double Lat, Lon, AltFt, Hdg, Pitch, Bank; }
