/*
 * Defines the 3D build step that CncSimCommandBase calls: it takes the grouped curves and
 * settings, returns a result, and sets the final brep and any failed breps as out values.
 */
namespace NorraNix
{
    using Cnc.Shared;
    using Cnc.Shared.Loggers;
    using Cnc.Shared.Subtraction;
    using Rhino.Geometry;
    using System.Collections.Generic;

    public delegate Cnc.Shared.Result Make3dDelegate(
        double thickness,
        CncCurvePieceGroup cncCurvePieceGroup,
        RoutFactory routFactory,
        CncLayerManagerBase lm,
        List<ISubtractor> subtractors,
        double tolerance,
        IDebugLogger logger,
        bool isDebug,
        out Brep finalBrep,
        out Brep[] failedBreps);
}
