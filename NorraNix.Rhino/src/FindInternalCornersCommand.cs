/*
 * Lets the user pick any number of curves forming a loop, plus a choice of inside or outside. It
 * passes them to the shared FindInternalCorners routine, then prints that routine's messages and
 * the corner points it reports. The chosen side is stored under the CheckSide settings key: it is
 * read as the default and written back after a successful check.
 */
namespace NorraNix
{
    using Cnc.Shared;
    using NorraNix.Shared;
    using Rhino.Commands;
    using Rhino.Geometry;
    using Rhino.Input;
    using Rhino.Input.Custom;
    using System.Linq;

    /// <summary>
    /// Finds vertices which can not be cut (4 axis) with a straight bit
    /// </summary>
    public class FindInternalCornersCommand : Rhino.Commands.Command
    {
        protected string persistentSideToCheckKey = "CheckSide";

        public FindInternalCornersCommand()
        {
            Instance = this;
        }

        public static FindInternalCornersCommand Instance { get; private set; }

        public override string EnglishName => "FindInternalCorners";

        protected override Rhino.Commands.Result RunCommand(Rhino.RhinoDoc doc, RunMode mode)
        {
            var tolerance = doc.ModelAbsoluteTolerance;

            // Only Inside and Outside are offered, and the stored value defaults to Inside.
            PointContainment currCheckSide = Settings.GetEnumValue<PointContainment>(persistentSideToCheckKey, PointContainment.Inside);
            var options = new PointContainment[] { PointContainment.Inside, PointContainment.Outside };


            Rhino.Geometry.Curve[] crvs = null;

            var selectLines = new Rhino.Input.Custom.GetObject();
            selectLines.SetCommandPrompt("Select curves in a loop to check for internal corners");
            selectLines.GeometryFilter = Rhino.DocObjects.ObjectType.Curve;
            selectLines.SubObjectSelect = true;

            while (true)
            {
                selectLines.ClearCommandOptions();
                var idxChkSideOption = selectLines.AddOptionEnumList(persistentSideToCheckKey, currCheckSide, options);

                // A maximum of 0 puts no upper limit on the number of picks, and sub-object
                // selection allows edges or segments of other objects.
                var res = selectLines.GetMultiple(minimumNumber: 1, maximumNumber: 0);

                if (res == Rhino.Input.GetResult.Object)
                {
                    crvs = selectLines.Objects().Select(o => o.Geometry()).Cast<Rhino.Geometry.Curve>().ToArray();
                    break; // Basic validation complete
                }

                if (res == Rhino.Input.GetResult.Option)
                {
                    var option = selectLines.Option();

                    if (option != null)
                    {
                        if (option.Index == idxChkSideOption)
                        {
                            // The list index maps back through options, so the order of the
                            // options must match the array.
                            currCheckSide = options[option.CurrentListOptionIndex];
                        }
                    }
                }
                else
                {
                    break;
                }
            }

            // Cancelling leaves crvs null, and a pick whose Geometry() came back null gives a null
            // entry; both cases end the command with Cancel.
            if (crvs == null || !crvs.Any() || crvs.Any(c => c == null))
            {
                return Rhino.Commands.Result.Cancel;
            }

            var res2 = Cnc.Shared.Command.FindInternalCorners(crvs, currCheckSide, tolerance, out bool isAnyWithInternalCorner, out var intCrnrPts);


            if (res2?.Info?.Any() == true)
            {
                foreach (var msg in res2.Info)
                {
                    Rhino.RhinoApp.WriteLine(msg);
                }
            }

            if (res2?.Errors?.Any() == true)
            {
                foreach (var error in res2.Errors)
                {
                    Rhino.RhinoApp.WriteLine(error);
                }
            }

            if (res2.Success)
            {
                if (isAnyWithInternalCorner)
                {
                    // Points are printed only when the routine flags a corner and returns a
                    // non-empty list. Each point is wrapped in parentheses and joined with commas,
                    // for example "(0,0,0), (10,5,0)".
                    if (intCrnrPts != null && intCrnrPts.Any())
                    {
                        var commaSeparated = string.Join(", ", intCrnrPts.Select(c => "(" + c.ToString() + ")"));
                        Rhino.RhinoApp.WriteLine($"Found internal corners at {commaSeparated}");
                    }
                }
                else
                {
                    Rhino.RhinoApp.WriteLine($"Found no internal corners");
                }

                Settings.SetEnumValue<PointContainment>(persistentSideToCheckKey, currCheckSide);
            }

            try
            {
                var rhinoVersion = Rhino.RhinoApp.Version.ToString();
                // Tracking failures are swallowed by the empty catch.
                NorraNixPluginInfo.Tracker?.TrackCommand(EnglishName, "Rhino v" + rhinoVersion, res2?.Errors);
            }
            catch { }


            // Success is returned whatever the routine reported, so its failures reach the user
            // only as printed errors.
            return Rhino.Commands.Result.Success;
        }
    }
}
