using System;

namespace ValheimMjolnir.Core.Net;

/// <summary>
/// A rotation as a plain value.
///
/// ``UnityEngine.Quaternion`` is the natural choice inside the mod, but it is
/// a Unity type and so cannot be constructed or compared here.  Keeping a
/// plain value keeps the wire format independent of the engine.
///
/// ``IsValid`` guards against a stray zero quaternion.
/// </summary>
public readonly struct NetRotation : IEquatable<NetRotation>
{
    /// <summary>X component.</summary>
    public readonly float X;

    /// <summary>Y component.</summary>
    public readonly float Y;

    /// <summary>Z component.</summary>
    public readonly float Z;

    /// <summary>W component.</summary>
    public readonly float W;

    /// <summary>
    /// Initializes a new instance of the <see cref="NetRotation"/> struct.
    /// </summary>
    /// <param name="x">X component.</param>
    /// <param name="y">Y component.</param>
    /// <param name="z">Z component.</param>
    /// <param name="w">W component.</param>
    public NetRotation(float x, float y, float z, float w)
    {
        X = x;
        Y = y;
        Z = z;
        W = w;
    }

    /// <summary>
    /// Gets the identity rotation.
    /// </summary>
    public static NetRotation Identity => new NetRotation(0f, 0f, 0f, 1f);

    /// <summary>
    /// Gets a value indicating whether the rotation is usable.
    ///
    /// NaN and infinite magnitudes are rejected explicitly, as is a magnitude
    /// too close to zero.
    /// </summary>
    public bool IsValid
    {
        get
        {
            // This is the squared length. The 1e-6 threshold therefore means a length above 1e-3:
            // (0, 0, 0, 0.0005) squares to 2.5e-7 and is invalid.
            float magnitude = X * X + Y * Y + Z * Z + W * W;
            // Finite components can still overflow once squared. Any component above about 1.8e19
            // makes the sum infinite, and the rotation is invalid.
            return !float.IsNaN(magnitude) && !float.IsInfinity(magnitude) && magnitude > 1e-6f;
        }
    }

    /// <summary>
    /// Gets the unit-length version of the rotation, or identity when the
    /// rotation is not <see cref="IsValid"/> rather than dividing by zero.
    /// </summary>
    public NetRotation Normalized
    {
        get
        {
            if (!IsValid)
            {
                return Identity;
            }

            // The sum is squared in float and only then widened for the square root. Example: (0,
            // 0, 0, 2) has length 2 and becomes (0, 0, 0, 1).
            float length = (float)Math.Sqrt(X * X + Y * Y + Z * Z + W * W);
            return new NetRotation(X / length, Y / length, Z / length, W / length);
        }
    }

    /// <inheritdoc />
    public bool Equals(NetRotation other)
    {
        // This compares component by component. NaN equals NaN here, and q and -q describe the
        // same orientation but compare unequal.
        return X.Equals(other.X) && Y.Equals(other.Y) && Z.Equals(other.Z) && W.Equals(other.W);
    }

    /// <inheritdoc />
    public override bool Equals(object obj)
    {
        return obj is NetRotation other && Equals(other);
    }

    /// <inheritdoc />
    public override int GetHashCode()
    {
        unchecked
        {
            // Multiply-xor with 397 inside unchecked, so overflow wraps instead of throwing.
            int hash = X.GetHashCode();
            hash = hash * 397 ^ Y.GetHashCode();
            hash = hash * 397 ^ Z.GetHashCode();
            hash = hash * 397 ^ W.GetHashCode();
            return hash;
        }
    }

    /// <inheritdoc />
    public override string ToString()
    {
        // Output is rounded to three decimals, so two unequal rotations can print the same text.
        return $"({X:0.###}, {Y:0.###}, {Z:0.###}, {W:0.###})";
    }
}
