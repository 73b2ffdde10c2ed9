using System;

namespace ValheimMjolnir.Core.Gameplay
{
    /// <summary>Pure conductor point sufficient for deterministic chain sorting.</summary>
    public readonly struct ConductorPoint
    {
        public ConductorPoint(float x, float y, float z) { X = x; Y = y; Z = z; }
        public float X { get; }
        public float Y { get; }
        public float Z { get; }
        public float DistanceTo(in ConductorPoint other)
        {
            float dx = X - other.X, dy = Y - other.Y, dz = Z - other.Z;
            return (float)Math.Sqrt(dx * dx + dy * dy + dz * dz);
        }
    }

    /// <summary>An authoritative conductive interaction candidate with a stable identifier.</summary>
    public readonly struct LightningConductor
    {
        public LightningConductor(int id, LightningConductorKind kind, in ConductorPoint position) { Id = id; Kind = kind; Position = position; }
        public int Id { get; }
        public LightningConductorKind Kind { get; }
        public ConductorPoint Position { get; }
        /// <summary>True when this conductor can become the authoritative next jump target.</summary>
        public bool IsJumpTarget => Kind != LightningConductorKind.Ground;
    }
}
