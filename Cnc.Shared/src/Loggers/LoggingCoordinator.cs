/*
 * Fans every debug-log call out to a list of registered loggers, so callers can hold a single
 * IDebugLogger and still reach several of them. Add filters out nulls and duplicates. Each Log
 * overload and PreservePreviousLayers then forwards its arguments unchanged to each registered
 * logger, in the order the loggers were added.
 */
namespace Cnc.Shared.Loggers
{
	using System;
	using System.Collections.Generic;
	using Rhino.Geometry;
	using System.Linq;
	

	public class LoggingCoordinator : IDebugLogger
	{
		readonly List<IDebugLogger> loggers = new List<IDebugLogger>();

		public void Add(IDebugLogger logger)
		{
			if (logger == null) 
				return;
			
			// Duplicates are judged by exact runtime type, not by instance, so a second logger of
			// an already registered class is dropped even if it is set up differently.
			if (this.loggers.Select(l => l.GetType()).Contains(logger.GetType()))
				return;
			
			this.loggers.Add(logger);
		}

		public void Clear()
		{
			this.loggers.Clear();
		}

		public void Log (IEnumerable<Brep> breps, string layerNameWithoutDebugPrefix)
		{
			// List.ForEach stops at the first exception, so a throwing logger keeps the loggers
			// after it from receiving the call.
			this.loggers.ForEach(l => l.Log(breps, layerNameWithoutDebugPrefix));
		}

		public void Log(Brep brep, string layerNameWithoutDebugPrefix)
		{
			this.loggers.ForEach(l => l.Log(brep, layerNameWithoutDebugPrefix));
		}

		public void Log (IEnumerable<Curve> curves, string layerNameWithoutDebugPrefix)
		{
			this.loggers.ForEach(l => l.Log(curves, layerNameWithoutDebugPrefix));
		}

		public void Log(Curve curve, string layerNameWithoutDebugPrefix)
		{
			this.loggers.ForEach(l => l.Log(curve, layerNameWithoutDebugPrefix));
		}

		public void Log(Point3d point, string layerNameWithoutDebugPrefix)
		{
			this.loggers.ForEach(l => l.Log(point, layerNameWithoutDebugPrefix));
		}

		public void Log(IEnumerable<Point3d> points, string layerNameWithoutDebugPrefix)
		{
			this.loggers.ForEach(l => l.Log(points, layerNameWithoutDebugPrefix));
		}
		
		public void PreservePreviousLayers()
		{
			this.loggers.ForEach(l => l.PreservePreviousLayers());
		}
	}
}
