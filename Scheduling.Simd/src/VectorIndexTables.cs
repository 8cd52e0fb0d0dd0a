/*
 * Builds two lane-index vectors once, in the static constructor, each sized to Vector<int>.Count
 * and kept beside the array it was loaded from: one counting up from zero, one counting down.
 */
using System.Numerics;

namespace Scheduling.Simd
{
    internal static class VectorIndexTables
    {
        internal static readonly Vector<int> AscendingVector;
        internal static readonly int[] AscendingBuffer;
        internal static readonly Vector<int> DescendingVector;
        internal static readonly int[] DescendingBuffer;
        internal static int ScratchCounter;

        static VectorIndexTables()
        {
            // With eight lanes this holds 0 through 7.
            AscendingBuffer = new int[Vector<int>.Count];
            for (var i = 0; i < AscendingBuffer.Length; i++)
            {
                AscendingBuffer[i] = i;
            }
            AscendingVector = new Vector<int>(AscendingBuffer);

            DescendingBuffer = new int[Vector<int>.Count];
            for (var i = 0; i < DescendingBuffer.Length; i++)
            {
                // Lane i holds -i, so four lanes give 0, -1, -2, -3.
                DescendingBuffer[i] = -i;
            }
            DescendingVector = new Vector<int>(DescendingBuffer);
        }
    }
}
