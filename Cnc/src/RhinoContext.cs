/*
 * Wraps one Rhino document behind a process-wide singleton so geometry steps can use interactive
 * picking and Rhino's own command-line Join, Explode, Split and Cap. Initialise must run first: it
 * stores the document and the first layer whose purpose is the 3D view, and every instance add and
 * script wrapper puts its objects on that layer. Each instance script wrapper locks the document,
 * adds its inputs as objects, snapshots the brep ids on the 3D layer, and runs a command by
 * script. Ids that appear afterwards count as the command's output; their geometry is copied out
 * before those objects are deleted.
 */
using Cnc.Shared;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace Cnc
{
    public class RhinoContext
    {
        /// <summary>
        /// Created once by the static constructor. Doc and the 3D layer stay unset until Initialise
        /// runs.
        /// </summary>
        public static RhinoContext Instance { get; }
        static RhinoContext()
        {
            Instance = new RhinoContext();
        }

        public RhinoDoc Doc { get; set; }
        /// <summary>
        /// Receives every object the instance methods add. It is null until Initialise succeeds, so
        /// the add and script methods need Initialise first.
        /// </summary>
        CncLayer threeDLayer;


        private RhinoContext()
        {
        }
        /// <summary>
        /// Doc is stored even when the method then fails for lack of a 3D-purpose layer. When
        /// several layers have that purpose, the first one listed is used.
        /// </summary>
        public Result Initialise(RhinoDoc doc, CncLayerManagerBase lm)
        {
            #region Get single operation layers
            Doc = doc;
            //Get required Layers
            var threeDLayers = lm.FindByPurpose(CncPurpose.ThreeDimensionView);
            if (threeDLayers == null || threeDLayers.Count() == 0)
            {
                return new Result(false, "No 3D layer");
            }
            threeDLayer = threeDLayers.First();

            return new Result(true);
            #endregion //Get single operation layers
        }
        #region RhinoFunctions
        #region GetObject Functions
        /// <summary>
        /// Lets the user pick one brep. Any other outcome, such as cancelling, prints a message and
        /// returns false with objRef null. The picked object is then deselected in the document.
        /// </summary>
        public bool GetSingleObject(string command, out ObjRef objRef)
        {
            objRef = null;
            using (GetObject getObject = new GetObject())
            {

                getObject.SetCommandPrompt(command);
                getObject.GeometryFilter = ObjectType.Brep;

                if (getObject.Get() != GetResult.Object)
                {
                    RhinoApp.WriteLine("Invalid selection");
                    return false;
                }
                objRef = getObject.Object(0);
                objRef.Object().Select(false);
            }
            return true;
        }
        /// <summary>
        /// Lists only normal curve objects, leaving out locked, hidden, reference and deleted
        /// curves.
        /// </summary>
        public List<RhinoObject> GetAllCurveObjectsInDocument()
        {
            ObjectEnumeratorSettings settings = new ObjectEnumeratorSettings();

            settings.DeletedObjects = false;
            settings.ObjectTypeFilter = ObjectType.Curve;
            settings.IncludeLights = false;
            settings.IncludeGrips = false;
            settings.NormalObjects = true;
            settings.LockedObjects = false;
            settings.HiddenObjects = false;
            settings.ReferenceObjects = false;

            return Doc.Objects.GetObjectList(settings).ToList();
        }

        /// <summary>
        /// Accepts surfaces, polysurfaces and meshes, with at least one pick and no upper limit.
        /// When objects were preselected, preselection is switched off and the prompt runs again so
        /// the user can add to the same set. Cancelling either prompt returns false with objRefs
        /// null.
        /// </summary>
        public bool GetMultipleObjects(string command, out List<ObjRef> objRefs)
        {

            using GetObject go = new GetObject();
            go.SetCommandPrompt(command);
            go.GeometryFilter = ObjectType.Surface | ObjectType.PolysrfFilter | ObjectType.Mesh;
            go.GroupSelect = true;
            go.SubObjectSelect = false;
            go.EnableClearObjectsOnEntry(false);
            go.EnableUnselectObjectsOnExit(false);
            go.DeselectAllBeforePostSelect = false;

            bool bHavePreselectedObjects = false;

            for (; ; )
            {
                var res = go.GetMultiple(1, 0);

                if (res != Rhino.Input.GetResult.Object)
                {
                    objRefs = null;
                    return false;
                }



                if (go.ObjectsWerePreselected)
                {
                    bHavePreselectedObjects = true;
                    go.EnablePreSelect(false, true);
                    continue;
                }

                break;
            }

            // Every picked object is deselected and the views redrawn before the references are
            // returned.
            if (bHavePreselectedObjects)
            {
                for (int i = 0; i < go.ObjectCount; i++)
                {
                    var rhinoObj = go.Object(i).Object();
                    if (rhinoObj != null)
                        rhinoObj.Select(false);
                }
                Doc.Views.Redraw();
            }

            objRefs = go.Objects().ToList();
            return true;
        }
        #endregion //GetObject Functions
        /// <summary>
        /// Adds the brep to the 3D layer under the document lock and returns the new object's id.
        /// </summary>
        public Guid AddBrep(Brep b)
        {

            lock (Doc)
            {
                return Doc.Objects.AddBrep(b, new ObjectAttributes() { LayerIndex = threeDLayer.Index });
            }
        }
        public Guid AddCurve(Curve c)
        {

            lock (Doc)
            {
                return Doc.Objects.AddCurve(c, new ObjectAttributes() { LayerIndex = threeDLayer.Index });
            }
        }

        public void RemoveObject(RhinoObject o)
        {

            lock (Doc)
            {
                Doc.Objects.Delete(o, true);
            }
        }
        /// <summary>
        /// All deletions happen inside one lock, so no other locked operation runs between them.
        /// </summary>
        public void RemoveObjects(IEnumerable<RhinoObject> objs)
        {
            lock (Doc)
            {
                foreach (var obj in objs)
                {
                    Doc.Objects.Delete(obj, true);
                }
            }
        }
        /// <summary>
        /// Joins temporary copies with Rhino's Join and returns a capped copy of the result. It
        /// returns null when the brep count on the 3D layer is unchanged. The inputs are grouped
        /// under a random name so the script can select exactly them with SelGroup.
        /// </summary>
        public Brep RhinoJoin(IEnumerable<Brep> breps)
        {
            lock (Doc)
            {
                var currentLayerIndex = Doc.Layers.CurrentLayerIndex;

                if (currentLayerIndex != threeDLayer.Index)
                {
                    Doc.Layers.SetCurrentLayerIndex(threeDLayer.Index, true);
                }


                var guids = breps.Select(b => Doc.Objects.AddBrep(b, new ObjectAttributes { LayerIndex = threeDLayer.Index })).ToList();
                var groupName = Guid.NewGuid().ToString();
                Doc.Groups.Add(groupName, guids);
                Doc.Objects.UnselectAll();

                // New objects are found by comparing the brep ids on the layer, inputs included,
                // before and after the command runs.
                var guidsBefore = GetObjectsOnLayer(threeDLayer.Index, ObjectType.Brep).Select(o => o.Id).ToList();



                RhinoApp.RunScript($"-SelGroup {groupName}", false);
                RhinoApp.ExecuteCommand(Doc, "Join");

                var guidsAfter = GetObjectsOnLayer(threeDLayer.Index, ObjectType.Brep).Select(o => o.Id).ToList();

                // If the count is unchanged, no join took place: the inputs are removed and null
                // is returned.
                if (guidsAfter.Count() == guidsBefore.Count())
                {
                    guids.ForEach(g => Doc.Objects.Delete(g, true));
                    return null;
                }

                // Example: with 5 breps already on the layer and 3 inputs, the before list holds 8
                // ids. If all three join, the after list holds 6, and removing the 8 old ids
                // leaves only the joined brep. When several new ids remain, the last one listed is
                // taken.
                guidsAfter.RemoveAll(a => guidsBefore.Any(b => b == a));

                var joinedGuid = guidsAfter.Last();

                // Cap runs twice on the joined object, selected by id, before its geometry is
                // read.
                RhinoApp.RunScript($"-_SelId {joinedGuid} _Cap _Enter _Cap _Enter", true);

                // The duplicate is a separate copy from the document object deleted next.
                var brep = Doc.Objects.Find(joinedGuid).ToBrep().DuplicateBrep();

                Doc.Objects.Delete(joinedGuid, true);


                if (currentLayerIndex != threeDLayer.Index)
                {
                    Doc.Layers.SetCurrentLayerIndex(currentLayerIndex, true);
                }


                return brep;


            }

        }
        /// <summary>
        /// Explodes one brep with Rhino's Explode and returns copies of the pieces. The snapshot is
        /// taken before the input is added, so if Explode leaves the input whole, its id counts as
        /// new and a copy of it is returned. Example: with 4 breps on the layer, a box that
        /// explodes into 6 faces leaves 6 new ids and 6 returned breps.
        /// </summary>
        public List<Brep> RhinoExplode(Brep brep)
        {
            List<Brep> breps = new List<Brep>();
            lock (Doc)
            {
                var currentLayerIndex = Doc.Layers.CurrentLayerIndex;
                if (currentLayerIndex != threeDLayer.Index)
                {
                    // Waits until the host reports the 3D layer as current before running Explode,
                    // unless the layer could not be made current.
                    if (Doc.Layers.SetCurrentLayerIndex(threeDLayer.Index, true))
                        while (Doc.Layers.CurrentLayer.Index != threeDLayer.Index)
                        {
                            Thread.Sleep(10);
                        }
                }
                var guidsBefore = GetObjectsOnLayer(threeDLayer.Index, ObjectType.Brep).Select(o => o.Id).ToList();

                var guid = Doc.Objects.AddBrep(brep, new ObjectAttributes { LayerIndex = threeDLayer.Index });

                Doc.Objects.UnselectAll();
                RhinoApp.RunScript($"_Explode _SelId {guid} _Enter", false);

                var guidsAfter = GetObjectsOnLayer(threeDLayer.Index, ObjectType.Brep).Select(o => o.Id).ToList();

                if (guidsAfter.Count() == guidsBefore.Count())
                {
                    breps.Add(brep.DuplicateBrep());
                }
                else
                {
                    guidsAfter.RemoveAll(a => guidsBefore.Any(b => b == a));

                    foreach (var g in guidsAfter)
                    {
                        // AddIfNotNull drops any piece whose duplicate comes back null.
                        breps.AddIfNotNull(Doc.Objects.Find(g).ToBrep().DuplicateBrep());
                    }

                    guidsAfter.ForEach(g => Doc.Objects.Delete(g, true));
                }
                Doc.Objects.Delete(guid, true);

                if (currentLayerIndex != threeDLayer.Index)
                {
                    Doc.Layers.SetCurrentLayerIndex(currentLayerIndex, true);
                }
            }



            return breps;

        }
        /// <summary>
        /// Explodes all given breps in one Explode run, selecting each by id in the same script.
        /// The result holds copies of every brep that is new on the 3D layer since before the
        /// inputs were added. An input that does not explode is therefore returned as a copy of
        /// itself. The inputs are deleted by their ids afterwards.
        /// </summary>
        public List<Brep> RhinoExplode(List<Brep> breps)
        {
            List<Brep> explodedBreps = new List<Brep>();
            lock (Doc)
            {
                var currentLayerIndex = Doc.Layers.CurrentLayerIndex;

                if (currentLayerIndex != threeDLayer.Index)
                {
                    Doc.Layers.SetCurrentLayerIndex(threeDLayer.Index, true);
                }
                Doc.Objects.UnselectAll();
                var guidsBefore = GetObjectsOnLayer(threeDLayer.Index, ObjectType.Brep).Select(o => o.Id).ToList();
                var currentGuids = new List<Guid>();
                var currentGuidsScriptList = new List<string>();
                foreach (var b in breps)
                {

                    var guid = Doc.Objects.AddBrep(b, new ObjectAttributes { LayerIndex = threeDLayer.Index });
                    currentGuids.Add(guid);
                    currentGuidsScriptList.Add($"_selId {guid}");
                }

                RhinoApp.RunScript($"{string.Join(" ", currentGuidsScriptList)} _Explode _Enter", false);


                var explodedGuids = GetObjectsOnLayer(threeDLayer.Index, ObjectType.Brep).Select(o => o.Id).ToList();
                explodedGuids.RemoveAll(a => guidsBefore.Any(b => b == a));



                foreach (var g in explodedGuids)
                {
                    explodedBreps.AddIfNotNull(Doc.Objects.Find(g).ToBrep().DuplicateBrep());
                }
                explodedGuids.ForEach(g => Doc.Objects.Delete(g, true));

                currentGuids.ForEach(g => Doc.Objects.Delete(g, true));


                if (currentLayerIndex != threeDLayer.Index)
                {
                    Doc.Layers.SetCurrentLayerIndex(currentLayerIndex, true);
                }
            }

            return explodedBreps;

        }



        /// <summary>
        /// Adds the cutting curves to the 3D layer once, as one group, and splits each brep by that
        /// group. The curves are deleted after all breps are done. Curve objects do not disturb the
        /// snapshots, which count breps only.
        /// </summary>
        public List<Brep> RhinoSplit(List<Brep> breps, List<Curve> curves)
        {
            var splitBreps = new List<Brep>();
            lock (Doc)
            {
                var guids = curves.Select(c => Doc.Objects.AddCurve(c, new ObjectAttributes { LayerIndex = threeDLayer.Index })).ToList();
                var groupName = Guid.NewGuid().ToString();
                Doc.Groups.Add(groupName, guids);
                foreach (var brep in breps)
                {
                    // The inner call locks Doc again. C# locks are re-entrant on the same thread,
                    // so this does not block.
                    splitBreps.AddRange(RhinoSplit(brep, groupName));


                }
                guids.ForEach(g => Doc.Objects.Delete(g, true));
            }
            return splitBreps;
        }


        /// <summary>
        /// Splits one brep by the named curve group. Here the snapshot is taken after the input is
        /// added, so an unchanged count means Split left the brep whole, and a copy of the input is
        /// returned. Example: with 4 other breps the snapshot holds 5; a split into 3 pieces gives
        /// 7 ids, and the 3 not in the snapshot are returned.
        /// </summary>
        private List<Brep> RhinoSplit(Brep brep, string curveGroupName)
        {
            List<Brep> breps = new List<Brep>();
            lock (Doc)
            {
                var currentLayerIndex = Doc.Layers.CurrentLayerIndex;

                if (currentLayerIndex != threeDLayer.Index)
                {
                    Doc.Layers.SetCurrentLayerIndex(threeDLayer.Index, true);
                }

                var guid = Doc.Objects.AddBrep(brep, new ObjectAttributes { LayerIndex = threeDLayer.Index });

                var guidsBefore = GetObjectsOnLayer(threeDLayer.Index, ObjectType.Brep).Select(o => o.Id).ToList();

                Doc.Objects.UnselectAll();

                RhinoApp.RunScript($"_Split _SelId {guid} _Enter -_SelGroup {curveGroupName} _Enter", false);



                var guidsAfter = GetObjectsOnLayer(threeDLayer.Index, ObjectType.Brep).Select(o => o.Id).ToList();

                if (guidsAfter.Count() == guidsBefore.Count())
                {
                    breps.Add(brep.DuplicateBrep());
                }
                else
                {
                    guidsAfter.RemoveAll(a => guidsBefore.Any(b => b == a));

                    foreach (var g in guidsAfter)
                    {
                        breps.AddIfNotNull(Doc.Objects.Find(g).ToBrep().DuplicateBrep());
                    }

                    guidsAfter.ForEach(g => Doc.Objects.Delete(g, true));
                }
                Doc.Objects.Delete(guid, true);

                if (currentLayerIndex != threeDLayer.Index)
                {
                    Doc.Layers.SetCurrentLayerIndex(currentLayerIndex, true);
                }
            }
            return breps;
        }




        #region Private
        /// <summary>
        /// Get all RhinoObjects that are on the specified layer
        /// </summary>
        /// <param name="layer"></param>
        /// <param name="objectType"></param>
        /// <returns></returns>
        private List<RhinoObject> GetObjectsOnLayer(int layer, ObjectType objectType)
        {
            // Only normal, unlocked, visible, non-reference objects are listed, so the before and
            // after counts in the script wrappers ignore locked or hidden breps on the layer.
            ObjectEnumeratorSettings settings = new ObjectEnumeratorSettings();

            settings.DeletedObjects = false;
            settings.ObjectTypeFilter = objectType;
            settings.IncludeLights = false;
            settings.IncludeGrips = false;
            settings.NormalObjects = true;
            settings.LockedObjects = false;
            settings.HiddenObjects = false;
            settings.ReferenceObjects = false;
            settings.LayerIndexFilter = layer;
            lock (Doc)
            {
                return Doc.Objects.GetObjectList(settings).ToList();
            }
        }
        #endregion //Private

        #endregion //RhinoFunctions
        #region Static Utils
        /// <summary>
        /// This function creates a Headless doc to perform a join but doesnt affect the original document
        /// 
        /// </summary>
        /// <param name="breps"></param>
        /// <returns></returns>
        public static Brep RhinoScriptJoin(IEnumerable<Brep> breps)
        {
            // Needs neither Initialise nor the instance document. The headless document is
            // disposed on every exit from the using block, including the early null return.
            Brep brep = null;
            using (RhinoDoc workDoc = RhinoDoc.CreateHeadless(null))
            {
                // Scripts are sent to the headless document through its runtime serial number.
                var sn = workDoc.RuntimeSerialNumber;
                var guidsBefore = new List<Guid>();
                foreach (var b in breps)
                {
                    var id = workDoc.Objects.Add(b);
                    guidsBefore.Add(id);
                }

                RhinoApp.RunScript(sn, $"-SelAll _Enter Join _Enter", false);

                var guidsAfter = workDoc.Objects.GetObjectList(ObjectType.Brep).Select(o => o.Id).ToList();
                // guidsBefore holds only the inputs, so an unchanged count means nothing joined.
                // Example: four inputs joined into one leave a single id that is not among the
                // inputs, and it becomes the result.
                if (guidsAfter.Count() == guidsBefore.Count())
                {
                    return null;
                }

                guidsAfter.RemoveAll(a => guidsBefore.Any(b => b == a));

                var joinedGuid = guidsAfter.Last();

                RhinoApp.RunScript(sn, $"-_SelId {joinedGuid} _Cap _Enter _Cap _Enter", true);

                // The copy is taken before the headless document is disposed at the end of the
                // using block.
                brep = workDoc.Objects.Find(joinedGuid).ToBrep().DuplicateBrep();

            }
            return brep;
        }
        #endregion
    }

}
