/*
 * Keeps a set of Breps and merges them into larger solids by boolean union within a fixed
 * tolerance. Integrate adds one candidate at a time and unites it with the first existing brep it
 * touches or overlaps. Union unites pairs already in the list until no further progress is made.
 * Both replace the united pieces with the result after NbMergeCoplanarFaces. IsAllFinal and
 * NumFinal use IsValidSolidBrep to report how far the merging got.
 */
using Rhino.Geometry;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Cnc.Shared
{
    public class BrepGroup
    {
        /// <summary>
        /// Union assigns a new list here, so any reference taken before a Union call keeps pointing
        /// at the old list.
        /// </summary>
        public List<Brep> Breps = new List<Brep>();

        /// <summary>
        /// Passed to every intersection, union and face-merge call in this class.
        /// </summary>
        private double tolerance;

        public BrepGroup(double tolerance)
        {
            this.tolerance = tolerance;
        }

        /// <summary>
        /// True only when exactly one brep is left and it is a valid solid; an empty list or
        /// several solids give false.
        /// </summary>
        public bool IsAllFinal()
        {
            if (Breps.Count() == 1)
            {
                return Breps.All(r => r.IsValidSolidBrep());
            }
            return false;
        }

        public int NumFinal()
        {
            return Breps.Where(r => r.IsValidSolidBrep()).Count();
        }

        /// <summary>
        /// Returns false only when the candidate meets no existing brep. If it meets one but the
        /// union fails, it still returns true and the candidate is kept as a separate brep.
        /// </summary>
        public bool Integrate(Brep candidate, bool nativeUnion = true)
        {
            Brep match = null;
            Brep[] unionOfitems = null;
            foreach (var item in Breps)
            {
                // A touch at an edge counts as a match at once, without trying the simple union.
                // An overlap counts only when NbBooleanUnionSimple reports both success and an
                // actual union.
                var intersectionOccured = item.Intersects(candidate, tolerance, out bool intersectAtEdge);
                if (intersectionOccured)
                {
                    if (intersectAtEdge)
                    {
                        match = item;
                        break;
                    }
                    else
                    {
                        var unionSucceded = CncHelper.NbBooleanUnionSimple(item, candidate, tolerance, out unionOfitems, out bool thereWasUnion);
                        if (unionSucceded && thereWasUnion)
                        {
                            match = item;
                            break;
                        }
                    }
                }
            }

            if (match == null)
                return false;
            var success = false;
            // With nativeUnion set, the RhinoCommon union of match and candidate replaces whatever
            // NbBooleanUnionSimple produced; without it, that earlier output is used.
            if (nativeUnion)
                unionOfitems = Brep.CreateBooleanUnion(new Brep[] { match, candidate }, tolerance);
            var union = unionOfitems != null;
            if (union && unionOfitems.ContainsValidSolidBreps())
            {
                // Only the first brep of the union result replaces the match.
                var finalBrep = unionOfitems.First();
                finalBrep = finalBrep.NbMergeCoplanarFaces(tolerance);
                Breps.Remove(match);
                Breps.Add(finalBrep);
                success = true;
            }
            if (!success)
            {
                Breps.Add(candidate);
            }
            return true;
        }


        /// <summary>
        /// Repeatedly unions pairs until one brep remains or no untried pair is left. Pairs that
        /// failed are remembered so they are not retried.
        /// </summary>
        public bool Union()
        {
            if (Breps == null)
                return false;
            // A single brep needs no union and counts as success.
            if (Breps.Count() == 1)
                return true;



            int numberOfUnions = 0;
            int numberOfErrors = 0;
            // Works on a copy, so Breps is reassigned only after the loop ends.
            var breps = new List<Brep>(Breps);
            var invalidUnions = new List<Brep>();
            var unionsError = new List<Tuple<Brep, Brep>>();
            // Pairs are matched by reference in either order.
            bool HasFailed(Brep a, Brep b) => unionsError.Any(t => (t.Item1 == a && t.Item2 == b) || (t.Item1 == b && t.Item2 == a));
            // Each success rebuilds the list and restarts, so every pass begins with index 0
            // paired with the first other brep; a pass that only fails goes on to the untried pairs.
            do
            {
                numberOfUnions = 0;
                // Snapshot of the failure count, so a pass that records new failures counts as
                // progress even without a union.
                numberOfErrors = unionsError.Count();
                for (int i = 0, end = breps.Count(); i < end; i++)
                {
                    Brep candidate1 = breps[i];
                    // The first other brep not yet failed with breps[i] is tried as its partner;
                    // the rest go to "other".
                    Brep candidate2 = null;
                    var other = new List<Brep>();
                    for (int j = 0; j < breps.Count(); j++)
                    {
                        if (i == j)
                            continue;
                        if (candidate2 == null && !HasFailed(candidate1, breps[j]))
                        {
                            candidate2 = breps[j];
                        }
                        else
                        {
                            other.Add(breps[j]);
                        }
                    }
                    // Every other brep has already failed with candidate1, so the next index is
                    // tried.
                    if (candidate2 == null)
                        continue;
                    var layers = new List<string>
                    {
                        candidate1.GetUserString("RoutClass"),
                        candidate2.GetUserString("RoutClass"),
                    };
                    // A failed pair is skipped on later passes.
                    if (!HasFailed(candidate1, candidate2))
                    {
                        var unionSucceded = CncHelper.NbBooleanUnionSimple(candidate1, candidate2, tolerance, out Brep[] union, out bool thereWasUnion);
                        // Only a union that yields exactly one brep counts; any other outcome
                        // marks the pair as failed.
                        if (unionSucceded && union.Count() == 1)
                        {
                            var unionFinal = union.First();
                            unionFinal = unionFinal.NbMergeCoplanarFaces(tolerance);
                            // Example: for [A, B, C] with A∪B succeeding, the list becomes [AB, C]
                            // and the next pass pairs AB with C.
                            breps = new List<Brep>();
                            if (unionFinal.IsValidSolidBrep())
                            {
                                breps.Add(unionFinal);
                                if (other.ContainsValidItems())
                                {
                                    breps.AddRange(other);
                                }
                            }
                            else
                            {
                                // An invalid union result is set aside in invalidUnions and excluded
                                // from further unions, but is still returned at the end.
                                invalidUnions.Add(unionFinal);
                                if (other.ContainsValidItems())
                                {
                                    breps.AddRange(other);
                                }
                            }
                            numberOfUnions++;
                            // Leaves the for loop so the next pass starts over on the rebuilt
                            // list.
                            break;
                        }
                        else
                        {
                            unionsError.Add(new Tuple<Brep, Brep>(candidate1, candidate2));
                        }
                    }
                }
            }
            while (breps.Count() >= 2 && (numberOfUnions > 0 || unionsError.Count() > numberOfErrors));
            Breps = breps;
            // Invalid union results are placed after the merged breps.
            Breps.AddRange(invalidUnions);
            return true;
        }

    }
}
