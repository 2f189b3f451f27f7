/*
 * Contract that gathers stock with rout groups, then subtracts, exposing final and failed Breps.
 */
using System.Collections.Generic;
using Rhino.Geometry;

namespace Cnc.Shared.Subtraction
{
	public interface ISubtractor
	{
		Brep FinalBrep { get; }
		List<Brep> Failed { get; }
		void Add(Brep stock, IEnumerable<RoutGroup> routGroups);
		Result SubtractFromStock();
	}
}
