/*
 * Declares the shared enums for bit shape, layer purpose, milling side, representation and
 * position relative to a Brep. It also declares the contracts for turning lower-cased layer name
 * parts into a CncLayer, for rout geometry with a depth and 3D build step, and for grouping stock
 * with routs before a subtraction pass.
 */
using System.Collections.Generic;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;

namespace Cnc.Shared
{
	public enum BitType
	{
		Unknown,
		Straight,
		Fillet,
		ChamferVbit,
		Roundnose,
		Dovetail,
	}

	public enum CncPurpose
	{
		MillingInstruction,
		SheetOutline,
		ThreeDimensionView,
		Debug,
	}

	public interface ICncLayerValidator
	{
		CncLayer ToCncLayer(List<string> namePartsLower, Settings settings, CncLayer parent = null);
	}

	public enum MillingSide
	{
		Unknown,
		Inside,
		Outside,
		Indeterminate
	}

	public enum Representation
	{
		Unknown,
		Area,
		Engraving
	}

	public enum RelativeBrepPosition
	{
		Unknown,
		Inside,
		Outside,
		OnSurface
	}

	public interface ISubtractionCoordinator
	{
		IEnumerable<Brep> Failed { get; }
		IEnumerable<Brep> FinalBreps { get; }
		/// <summary>
		/// Each group pairs one stock Brep with its simple and complex rout lists under a Guid, and
		/// Subtract then runs over all groups added so far.
		/// </summary>
		Result AddGroup(Brep stock, List<IRout> SimpleRouts, List<IRout> ComplexRouts, System.Guid guid);
		Result Subtract(bool useRhinoContext = true);
	}

	public interface IRout
	{
		Brep Brep { get; }
		double Depth { get; }
		Result Make3d();
		void Dispose();
	}

	public interface IRoutArea : IRout
	{
		CncCurveArea CncCurveArea { get; }
	}

	public interface IRoutEngraving : IRout
	{
		CncCurve Outline { get; }
	}

}
