/*
 * Geometry for a nine-strike barrage. Sample gives a fixed unit direction for each strike index.
 * StagingDistance picks a distance between two bounds from a 0..1 sample. SegmentIntersectsSphere
 * tests whether a straight strike path passes through a spherical target. Each method returns a
 * safe default on NaN or infinite input.
 */
namespace ValheimMjolnir.Core.Gameplay
{
    public readonly struct BarrageDirection
    {
        internal BarrageDirection(float x, float y, float z)
        {
            // Normalises to unit length. A vector of length 0.0001 or less cannot be normalised,
            // so it becomes straight +Z.
            var length = (float)System.Math.Sqrt(x * x + y * y + z * z);
            if (length <= 0.0001f)
            {
                X = 0f;
                Y = 0f;
                Z = 1f;
                return;
            }

            X = x / length;
            Y = y / length;
            Z = z / length;
        }

        public float X { get; }
        public float Y { get; }
        public float Z { get; }
    }

    public static class MultiAngleBarrageMath
    {
        public const int StrikeCount = 9;

        /// <summary>
        /// The bounds can come in either order and the lower one is clamped to at least 0. For
        /// first 12, second 4 and sample 0.5, low is 4, high is 12 and the result is 8.
        /// </summary>
        public static float StagingDistance(float first, float second, float sample)
        {
            if (!Finite(first) || !Finite(second) || !Finite(sample))
            {
                return 0f;
            }
            var low = System.Math.Max(0f, System.Math.Min(first, second));
            var high = System.Math.Max(low, System.Math.Max(first, second));
            var fraction = System.Math.Max(0f, System.Math.Min(1f, sample));
            return low + (high - low) * fraction;
        }

        public static BarrageDirection Sample(int index)
        {
            // Indices 0 to 3 are the four horizontal compass directions tilted up by 0.45. Index 4
            // is straight up. Indices 5 to 8 are the four diagonals tilted by 0.8. After
            // normalising, (0, 0.45, 1) becomes about (0, 0.41, 0.91).
            switch (index)
            {
                case 0: return new BarrageDirection(0f, 0.45f, 1f);
                case 1: return new BarrageDirection(1f, 0.45f, 0f);
                case 2: return new BarrageDirection(0f, 0.45f, -1f);
                case 3: return new BarrageDirection(-1f, 0.45f, 0f);
                case 4: return new BarrageDirection(0f, 1f, 0f);
                case 5: return new BarrageDirection(1f, 0.8f, 1f);
                case 6: return new BarrageDirection(1f, 0.8f, -1f);
                case 7: return new BarrageDirection(-1f, 0.8f, -1f);
                case 8: return new BarrageDirection(-1f, 0.8f, 1f);
                // Other indices wrap into 0..8, so 9 repeats index 0 and -1 gives index 8.
                default: return Sample(PositiveModulo(index, StrikeCount));
            }
        }

        public static bool SegmentIntersectsSphere(
            float fromX, float fromY, float fromZ,
            float toX, float toY, float toZ,
            float centerX, float centerY, float centerZ,
            float radius)
        {
            if (!Finite(fromX) || !Finite(fromY) || !Finite(fromZ)
                || !Finite(toX) || !Finite(toY) || !Finite(toZ)
                || !Finite(centerX) || !Finite(centerY) || !Finite(centerZ)
                || !Finite(radius) || radius < 0f)
            {
                return false;
            }

            var dx = toX - fromX;
            var dy = toY - fromY;
            var dz = toZ - fromZ;
            var lengthSquared = dx * dx + dy * dy + dz * dz;
            var amount = 0f;
            // Projects the centre onto the segment and clamps to its ends. A segment shorter than
            // about 0.001 is treated as its start point. A centre exactly radius away counts as a
            // hit.
            if (lengthSquared > 0.000001f)
            {
                amount = ((centerX - fromX) * dx + (centerY - fromY) * dy + (centerZ - fromZ) * dz)
                    / lengthSquared;
                amount = System.Math.Max(0f, System.Math.Min(1f, amount));
            }

            var nearestX = fromX + dx * amount;
            var nearestY = fromY + dy * amount;
            var nearestZ = fromZ + dz * amount;
            var offsetX = centerX - nearestX;
            var offsetY = centerY - nearestY;
            var offsetZ = centerZ - nearestZ;
            return offsetX * offsetX + offsetY * offsetY + offsetZ * offsetZ <= radius * radius;
        }

        private static int PositiveModulo(int value, int divisor)
        {
            var result = value % divisor;
            return result < 0 ? result + divisor : result;
        }

        private static bool Finite(float value)
        {
            return !float.IsNaN(value) && !float.IsInfinity(value);
        }
    }
}
