// Stand-in for the Moza wheelbase SDK (MOZA_API_CSharp.dll) and the base behind it, built only off
// Windows, where neither the vendor's DLL nor a base can be had. Written from the program's callers
// (MozaSdk calls these static members by name): the base's settings are held in memory for the life of
// the process, so they survive removeMozaSDK/installMozaSDK; for a short moment after install the base
// is still connecting and every getter reads 0; without install every call answers NOT_INSTALLED.
using System;
using System.Collections.Generic;

namespace mozaAPI;

public enum ERRORCODE { OK, NOT_INSTALLED, CONNECTING, OUT_OF_RANGE }

public static class mozaAPI
{
    private const int ConnectMs = 1500;
    private static readonly object Gate = new();
    // Tick count from which the base answers; -1 while the SDK isn't installed.
    private static long _readyAt = -1;

    private static readonly Dictionary<string, int> Settings = new()
    {
        ["LimitAngle"] = 900, ["GameAngle"] = 900, ["FfbStrength"] = 80, ["NaturalDamper"] = 20,
        ["NaturalFriction"] = 15, ["SpringStrength"] = 0, ["NaturalInertia"] = 100, ["PeakTorque"] = 9,
        ["RoadSensitivity"] = 5, ["LimitWheelSpeed"] = 100, ["SpeedDamping"] = 0,
        ["SpeedDampingStartPoint"] = 0, ["NaturalInertiaRatio"] = 100, ["HandsOffProtection"] = 1,
        ["FfbReverse"] = 0,
    };

    public static void installMozaSDK()
    {
        lock (Gate) _readyAt = Environment.TickCount64 + ConnectMs;
    }

    public static void removeMozaSDK()
    {
        lock (Gate) _readyAt = -1;
    }

    private static ERRORCODE State() =>
        _readyAt < 0 ? ERRORCODE.NOT_INSTALLED : Environment.TickCount64 < _readyAt ? ERRORCODE.CONNECTING : ERRORCODE.OK;

    private static int Get(string name, ref ERRORCODE error)
    {
        lock (Gate)
        {
            error = State();
            return error == ERRORCODE.OK ? Settings[name] : 0;
        }
    }

    private static ERRORCODE Set(int min, int max, params (string Name, int Value)[] values)
    {
        lock (Gate)
        {
            var state = State();
            if (state != ERRORCODE.OK) return state;
            foreach (var (_, value) in values)
                if (value < min || value > max) return ERRORCODE.OUT_OF_RANGE;
            foreach (var (name, value) in values) Settings[name] = value;
            return ERRORCODE.OK;
        }
    }

    /// <summary>(limit angle, game angle) in degrees.</summary>
    public static Tuple<int, int> getMotorLimitAngle(ref ERRORCODE error) =>
        Tuple.Create(Get("LimitAngle", ref error), Get("GameAngle", ref error));

    public static int getMotorFfbStrength(ref ERRORCODE error) => Get("FfbStrength", ref error);
    public static int getMotorNaturalDamper(ref ERRORCODE error) => Get("NaturalDamper", ref error);
    public static int getMotorNaturalFriction(ref ERRORCODE error) => Get("NaturalFriction", ref error);
    public static int getMotorSpringStrength(ref ERRORCODE error) => Get("SpringStrength", ref error);
    public static int getMotorNaturalInertia(ref ERRORCODE error) => Get("NaturalInertia", ref error);
    public static int getMotorPeakTorque(ref ERRORCODE error) => Get("PeakTorque", ref error);
    public static int getMotorRoadSensitivity(ref ERRORCODE error) => Get("RoadSensitivity", ref error);
    public static int getMotorLimitWheelSpeed(ref ERRORCODE error) => Get("LimitWheelSpeed", ref error);
    public static int getMotorSpeedDamping(ref ERRORCODE error) => Get("SpeedDamping", ref error);
    public static int getMotorSpeedDampingStartPoint(ref ERRORCODE error) => Get("SpeedDampingStartPoint", ref error);
    public static int getMotorNaturalInertiaRatio(ref ERRORCODE error) => Get("NaturalInertiaRatio", ref error);
    public static int getMotorHandsOffProtection(ref ERRORCODE error) => Get("HandsOffProtection", ref error);
    public static int getMotorFfbReverse(ref ERRORCODE error) => Get("FfbReverse", ref error);

    public static ERRORCODE setMotorLimitAngle(int limitAngle, int gameAngle) =>
        Set(90, 2000, ("LimitAngle", limitAngle), ("GameAngle", gameAngle));

    public static ERRORCODE setMotorFfbStrength(int value) => Set(0, 100, ("FfbStrength", value));
    public static ERRORCODE setMotorNaturalDamper(int value) => Set(0, 100, ("NaturalDamper", value));
    public static ERRORCODE setMotorNaturalFriction(int value) => Set(0, 100, ("NaturalFriction", value));
}
