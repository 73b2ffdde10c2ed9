using System;
namespace ValheimMjolnir.Core.Gameplay;

public readonly struct HammerSite
{
    public HammerSite(float x,float z,int attempt){X=x;Z=z;Attempt=attempt;}
    public float X{get;} public float Z{get;} public int Attempt{get;}
    /// <summary>
    /// This is the distance from the origin in the X/Z plane.
    /// </summary>
    public float DistanceFromStart=>(float)Math.Sqrt(X*X+Z*Z);
    public override string ToString()=>$"({X:0.#}, {Z:0.#}) attempt {Attempt}";
}

/// <summary>
/// Deterministic candidate sequence derived from the world seed. Attempt zero is
/// the primary site; later attempts are fallback candidates at radii between
/// MinimumRadius and MaximumRadius.
/// </summary>
public static class HammerSiteLocator
{
    public const float MinimumRadius=35f,MaximumRadius=150f;
    public const int MaximumAttempts=32;
    public static HammerSite Candidate(long worldSeed,int attempt)
    {
        // Negative attempts become attempt 0. Candidate accepts any larger attempt, and only
        // HasCandidate enforces MaximumAttempts.
        if(attempt<0)attempt=0;
        // A negative seed is reinterpreted bit for bit, not rejected.
        uint h=Hash(unchecked((ulong)worldSeed));
        // The low 16 hash bits give the base angle. Each attempt then rotates by the golden angle
        // in radians.
        double theta=(h&0xFFFF)/65536.0*Math.PI*2.0+attempt*2.39996322972865332;
        double a=((h>>16)&0xFFFF)/65536.0;
        // The radius fraction shifts by attempt % 8 eighths, wrapping at 1. Attempts 8 apart
        // therefore share a radius and differ only in angle.
        double offset=(attempt%8)/8.0;
        double unit=(a+offset)%1.0;
        double radius=MinimumRadius+unit*(MaximumRadius-MinimumRadius);
        return new HammerSite((float)(Math.Cos(theta)*radius),(float)(Math.Sin(theta)*radius),attempt);
    }
    public static HammerSite Primary(long worldSeed)=>Candidate(worldSeed,0);
    public static bool HasCandidate(int attempt)=>attempt>=0&&attempt<MaximumAttempts;
    private static uint Hash(ulong seed)
    {
        // splitmix64; deliberately independent of System.Random implementation.
        ulong x=seed+0x9E3779B97F4A7C15UL;
        x=(x^(x>>30))*0xBF58476D1CE4E5B9UL;
        x=(x^(x>>27))*0x94D049BB133111EBUL;
        x^=x>>31;
        return (uint)(x^(x>>32));
    }
}
