/*
 * Checks, lane by lane, that the ascending index vector holds 0, 1, 2, … and the descending one
 * holds 0, −1, −2, …, for this machine's Vector<int> lane count.
 */
using System.Numerics;
using Scheduling.Simd;

namespace Framework.Tests;

public class SchedulingSimdTests {
    [Fact]
    public void TheIndexVectorsCountUpAndDownFromZeroInEveryLane() {
        for (var i = 0; i < Vector<int>.Count; i++) {
            Assert.Equal(i, VectorIndexTables.AscendingVector[i]);
            Assert.Equal(-i, VectorIndexTables.DescendingVector[i]);
        }
    }
}
