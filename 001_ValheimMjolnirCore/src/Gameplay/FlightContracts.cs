/*
 * Two plain structs carry flight environment readings and input values, and FlightPhase names the
 * flight states. The structs have only public fields, so a default value has every flag false and
 * every distance and vector zero. Inactive is the default phase.
 */
namespace ValheimMjolnir.Core.Gameplay
{
    public struct FlightEnvironment
    {
        public float GroundDistance;
        public bool HasGround;
        public FlightVector GroundNormal;
        public float GroundSurfaceAngle;
        public bool ValidLandingSurface;
        public bool Grounded;
        public bool Blocked;
        public float BlockDistance;
        public FlightVector BlockNormal;
        public float Headroom;
        public bool PoseReady;
    }

    public struct FlightInputs
    {
        public float Forward;
        public float Strafe;
        public float Vertical;
        public FlightVector CameraForward;
        public bool Sprint;
        public bool Brake;
        public bool FlightHeld;
    }

    public enum FlightPhase
    {
        Inactive,
        Entering,
        Hover,
        Cruise,
        HighSpeed,
        Pulling,
        Braking,
        MomentumGlide,
        ControlledDescent,
        LandingAssist,
        Grounded,
        SlamWindup,
        Cancelled
    }
}
