/*
 * Checks Profile's plane geometry helpers on small hand-made shapes. It covers point-in-polygon
 * for both point types, the signs of the angle and the cross product, convexity, and the value
 * SelectOptimizedArc picks from candidate lists.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using MathNet.Spatial.Euclidean;
using Talrodex.Models;
using Xunit;

namespace Talrodex.Models.Tests
{
    public class GeometryTests
    {
        private static readonly PolyLine2D Square = new PolyLine2D(new[] { new Point2D(0, 0), new Point2D(2, 0), new Point2D(2, 2), new Point2D(0, 2) });

        [Fact]
        public void PointInPolygonTellsInsideFromOutside()
        {
            Assert.True(Profile.PointInPolygon(new Point2D(1, 1), Square));
            Assert.False(Profile.PointInPolygon(new Point2D(3, 1), Square));
            var points = new List<System.Windows.Point> { new System.Windows.Point(0, 0), new System.Windows.Point(2, 0), new System.Windows.Point(2, 2), new System.Windows.Point(0, 2) };
            Assert.True(Profile.PointInPolygon(1.5, 0.5, points));
            Assert.False(Profile.PointInPolygon(-0.5, 0.5, points));
        }

        [Fact]
        public void AngleAndCrossProductHaveTheTurnsSign()
        {
            // Each helper takes three points as x, y pairs with the middle point as the vertex.
            // Turning from (1, 0) to (0, 1) about the origin is counterclockwise, so the angle is
            // positive.
            Assert.Equal(System.Math.PI / 2, Profile.GetAngle(1, 0, 0, 0, 0, 1), 9);
            Assert.Equal(-System.Math.PI / 2, Profile.GetAngle(0, 1, 0, 0, 1, 0), 9);
            // With the middle point as the vertex, (2, 0) × (0, 1) = 2·1 − 0·0 = 2, and (0, 1) ×
            // (2, 0) = 0·0 − 1·2 = −2.
            Assert.Equal(2, Profile.CrossProductLength(2, 0, 0, 0, 0, 1), 9);
            Assert.Equal(-2, Profile.CrossProductLength(0, 1, 0, 0, 2, 0), 9);
        }

        [Fact]
        public void PolygonIsConvexRejectsAConcaveOutline()
        {
            // PolygonIsConvex is an instance method, and GetUninitializedObject makes a Profile
            // without running any constructor.
            var profile = (Profile)FormatterServices.GetUninitializedObject(typeof(Profile));
            Assert.True(profile.PolygonIsConvex(Square));
            var lShape = new PolyLine2D(new[] { new Point2D(0, 0), new Point2D(2, 0), new Point2D(2, 1), new Point2D(1, 1), new Point2D(1, 2), new Point2D(0, 2) });
            // The L shape turns the opposite way at its inner corner (1, 1).
            Assert.False(profile.PolygonIsConvex(lShape));
        }

        [Fact]
        public void SelectOptimizedArcTakesOneAveragesCloseAndKeepsTheLongestOfFarArcs()
        {
            // The expected picks are 0.5 from {0.5, 0.1}, the mean 0.5 of 0.496 and 0.504, 0.9
            // from {0.9, 0.5}, and 0 for an empty list.
            Assert.Equal(0.5, Profile.SelectOptimizedArc(new List<double> { 0.5, 0.1 }));
            Assert.Equal(0.5, Profile.SelectOptimizedArc(new List<double> { 0.496, 0.504 }));
            Assert.Equal(0.9, Profile.SelectOptimizedArc(new List<double> { 0.9, 0.5 }));
            Assert.Equal(0, Profile.SelectOptimizedArc(new List<double>()));
        }
    }
}
