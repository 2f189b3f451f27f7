/*
 * Adds dogbone relief curves where two selected curves meet at a corner. The command loops over a
 * curve picker that also offers a position choice (first, second or both curves) and a bit
 * diameter. It checks that the two picks meet at their ends, then passes them to
 * CreateDogboneCurves. On success it adds the new curves and writes the trimmed replacements back
 * over the picked objects. It also stores the position and diameter so the next run starts with
 * them.
 */
namespace NorraNix
{
    using Cnc.Shared;
    using NorraNix.Shared;
    using Rhino;
    using Rhino.Commands;
    using Rhino.Display;
    using Rhino.Geometry;
    using Rhino.Geometry.Intersect;
    using Rhino.Input;
    using Rhino.Input.Custom;
    using System;
    using System.Linq;
    using static Cnc.Shared.Command;

    /// <summary>
    /// Creates dogbones, for the CNC to allow 90 degree cuts into an inside corner
    /// </summary>
    public class DogboneCommand : Rhino.Commands.Command
    {
        /// <summary>
        /// Settings keys for the last used position index and bit diameter. They are read at the
        /// start of a run and written only after a successful one.
        /// </summary>
        protected string persistentDogbonePositionKey = "DogbonePosition";
        protected string persistentStraightBitDiameterKey = "StraightBitDiameter";

        public override string EnglishName => "Dogbone";

        protected override Rhino.Commands.Result RunCommand(Rhino.RhinoDoc doc, RunMode mode)
        {
            double tolerance = doc.ModelAbsoluteTolerance;

            int currPos = Settings.GetInteger(persistentDogbonePositionKey, (int)IntCrnr.Both);
            // The stored diameter is used first; if there is none, the configured straight-bit
            // diameter is used, or 6.35 when the settings are null.
            double dia = Settings.GetDouble(persistentStraightBitDiameterKey, NorraNixPluginInfo.CncSettings?.StraightBitDiameter ?? 6.35);
            var guids = new Guid[2];
            Rhino.Geometry.Curve[] crvs = new Rhino.Geometry.Curve[2];
            var positionOptions = new string[] { "First", "Second", "Both" };
            var diameterOption = new OptionDouble(dia, min: 0, max: 50);

            RhinoApp.WriteLine("Dogbone will be applied onto the reflex-angle side of the intersection between two curves");

            var selectCrvs = new Rhino.Input.Custom.GetObject();
            selectCrvs.SetCommandPrompt("Select two curves to separate with dogbone curves with options");
            selectCrvs.GeometryFilter = Rhino.DocObjects.ObjectType.Curve;
            // Sub-object selection lets an edge or segment of a larger object be picked; Replace
            // below handles such picks differently.
            selectCrvs.SubObjectSelect = true;

            var intPt = new Point3d();

            while (true)
            {
                // Options are cleared and re-added on each pass so the picker shows the values
                // chosen so far.
                selectCrvs.ClearCommandOptions();
                var positionOptionsIdx = selectCrvs.AddOptionList("Dogbone_Position", positionOptions, currPos);
                var diameterOptionIdx = selectCrvs.AddOptionDouble("Diameter", ref diameterOption);

                // Exactly two curves are required. Clicking an option re-prompts. Any other
                // result, such as Escape, leaves the loop with the curves still null, and the
                // check after the loop turns that into Cancel.
                var res = selectCrvs.GetMultiple(minimumNumber: 2, maximumNumber: 2);

                if (res == Rhino.Input.GetResult.Object)
                {
                    guids[0] = selectCrvs.Object(0).ObjectId;
                    crvs[0] = (Rhino.Geometry.Curve)selectCrvs.Object(0).Geometry();
                    guids[1] = selectCrvs.Object(1).ObjectId;
                    crvs[1] = (Rhino.Geometry.Curve)selectCrvs.Object(1).Geometry();

                    // Validate the two curves are actually joined at one end, and get the intersect point
                    if (!ValidateInputCurves(crvs[0], crvs[1], tolerance, out intPt))
                    {
                        return Rhino.Commands.Result.Cancel;
                    }

                    break; // Basic validation complete
                }

                if (res == Rhino.Input.GetResult.Option)
                {
                    var option = selectCrvs.Option();

                    if (option != null)
                    {
                        if (option.Index == positionOptionsIdx)
                        {
                            currPos = option.CurrentListOptionIndex;
                        }
                        else if (option.Index == diameterOptionIdx)
                        {
                            dia = diameterOption.CurrentValue;
                        }
                    }
                }
                else
                {
                    break;
                }
            }

            // A zero diameter also cancels, since the option allows 0.
            if (crvs[0] == null || crvs[1] == null || dia == 0)
            {
                return Rhino.Commands.Result.Cancel;
            }

            var position = IntCrnr.Both;

            // Index 0 maps to First and 1 to Second; any other stored value, including 2, stays
            // Both.
            switch (currPos)
            {
                case 0: position = IntCrnr.First; break;
                case 1: position = IntCrnr.Second; break;
            }

            var res2 = CreateDogboneCurves(crvs, position, intPt, dia, tolerance, out var newCrvs, out var replacementCurves);

            if (res2?.Info?.Any() == true)
            {
                foreach (var msg in res2.Info)
                {
                    RhinoApp.WriteLine(msg);
                }
            }

            if (res2?.Errors?.Any() == true)
            {
                foreach (var error in res2.Errors)
                {
                    RhinoApp.WriteLine(error);
                }
            }

            if (res2.Success)
            {
                // Add the new curves into the document
                if (newCrvs != null && newCrvs.Any())
                {
                    foreach (var newCrv in newCrvs)
                    {
                        doc.Objects.AddCurve(newCrv);
                    }
                }

                // A picked edge or segment is only part of its object, so its new curve is added
                // beside that object, which is kept whole.
                void Replace(int pick, Curve curve)
                {
                    if (selectCrvs.Object(pick).GeometryComponentIndex.ComponentIndexType == ComponentIndexType.InvalidType)
                        doc.Objects.Replace(guids[pick], curve);
                    else
                        doc.Objects.AddCurve(curve);
                }

                // Replace the existing curves (both or one may will have been modified)
                if (position != IntCrnr.Second)
                {
                    // With one side chosen, the single modified curve comes back as
                    // replacementCurves[0], which replaces pick 0 for First and pick 1 for Second.
                    // For Both, indices 0 and 1 replace picks 0 and 1.
                    Replace(0, replacementCurves[0]);
                }
                if (position == IntCrnr.Both)
                {
                    Replace(1, replacementCurves[1]);
                }
                else if (position == IntCrnr.Second)
                {
                    Replace(1, replacementCurves[0]);
                }

                doc.Views.Redraw();

                // Settings are saved only on success, so a failed run keeps the previous defaults.
                Settings.SetInteger(persistentDogbonePositionKey, currPos);
                Settings.SetDouble(persistentStraightBitDiameterKey, dia);
            }

            try
            {
                // Errors are forwarded to tracking, and the empty catch keeps any tracking failure
                // from affecting the returned result.
                var rhinoVersion = Rhino.RhinoApp.Version.ToString();
                NorraNixPluginInfo.Tracker?.TrackCommand(EnglishName, "Rhino v" + rhinoVersion, res2?.Errors);
            }
            catch { }

            if (!res2.Success)
            {
                return Rhino.Commands.Result.Failure;
            }

            return Rhino.Commands.Result.Success;
        }

        /// <summary>
        /// Uses only the first intersection event, which must be a point rather than an overlap;
        /// intPt is taken on the first curve. The point must lie within tolerance of an end of each
        /// curve. For curves (0,0)-(10,0) and (10,0)-(10,5), the point (10,0) passes. For
        /// (0,0)-(10,0) and (10,-5)-(10,5), the same point is the middle of the second curve, so
        /// the check fails.
        /// </summary>
        private bool ValidateInputCurves(Curve crv0, Curve crv1, double tolerance, out Point3d intPt)
        {
            intPt = new Point3d();

            var cis = Intersection.CurveCurve(crv0, crv1, tolerance, tolerance);

            if (cis == null || cis.Count == 0)
            {
                RhinoApp.WriteLine("No intersection found.");
                return false;
            }

            if (!cis.First().IsPoint)
            {
                RhinoApp.WriteLine("No intersection found.");
                return false;
            }

            intPt = cis.First().PointA;

            if ((intPt.DistanceTo(crv0.PointAtStart) > tolerance && intPt.DistanceTo(crv0.PointAtEnd) > tolerance)
                || (intPt.DistanceTo(crv1.PointAtStart) > tolerance && intPt.DistanceTo(crv1.PointAtEnd) > tolerance))
            {
                RhinoApp.WriteLine("Intersection is not at the end of at least one of the selected curves.");
                return false;
            }

            return true;
        }
    }
}
