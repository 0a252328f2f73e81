/*
 * Declares a static batch entry point that takes a project directory, scanner work status, a gauge
 * polyline and a mileage range which by default spans all doubles, stepped by 1.00.
 */
using MathNet.Spatial.Euclidean;
using NetTopologySuite.Features;
using NetTopologySuite.Geometries;
using System;
using Talrodex.Core;
using Talrodex.ScannerService;

namespace Talrodex.Models
{
    /// <summary>
    /// isr+g
    /// </summary>
    public class Gauge
    {
        public static void BatchCalculateGauge(ProjectDirectory projectDirectory, ScannerWorkStatus scannerWorkStatus, PolyLine2D gaugePolyLine, double startMileage = Double.MinValue, double endMileage = Double.MaxValue, double mileageInterval = 1.00)
        {
        }
    }
}
