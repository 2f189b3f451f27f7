/*
 * Contract for logging Breps, curves and points, one or many at a time, to layers that are named
 * without their debug prefix, with a call that preserves earlier layers.
 */
using Rhino.Geometry;
using System.Collections.Generic;

namespace Cnc.Shared.Loggers
{
	public interface IDebugLogger
	{
		void PreservePreviousLayers();
		void Log(IEnumerable<Brep> breps, string layerNameWithoutDebugPrefix);
		void Log(Brep brep, string layerNameWithoutDebugPrefix);
		void Log(IEnumerable<Curve> curves, string layerNameWithoutDebugPrefix);
		void Log(Curve curve, string layerNameWithoutDebugPrefix);
		void Log(Point3d point, string layerNameWithoutDebugPrefix);
		void Log(IEnumerable<Point3d> points, string layerNameWithoutDebugPrefix);
	}
}
