/*
 * Declares the signature of a routine that, given a thickness, a curve piece group, layers and
 * subtractors, returns a Result plus the final Brep and any failed Breps.
 */
using System.Collections.Generic;
using Rhino;
using Cnc.Shared.Subtraction;
using Cnc.Shared.Loggers;
using Cnc.Shared;

namespace NorraNix
{
    public delegate Result Make3dDelegate(double thickness, CncCurvePieceGroup cncCurvePieceGroup, RoutFactory routFactory, CncLayerManagerBase lm, List<ISubtractor> subtractors, double tolerance, IDebugLogger logger, 
                                          bool isDebug, out Rhino.Geometry.Brep finalBrep, out Rhino.Geometry.Brep[] failedBreps);
}
