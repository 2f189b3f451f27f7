/*
 * Extension helpers: a list add that skips null items, and shortcuts that read a Rhino object's
 * curve or brep through an ObjRef, or its layer index through its attributes.
 */
using System.Collections.Generic;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace Cnc
{
    public static class CncExtensions
    {
        public static void AddIfNotNull<T>(this List<T> list, T obj)
        {
            if (obj != null)
                list.Add(obj);
        }
        public static Curve ToCurve(this RhinoObject obj) => new ObjRef(obj).Curve();
        public static Brep ToBrep(this RhinoObject obj) => new ObjRef(obj).Brep();
        public static int LayerIndex(this RhinoObject obj) => obj.Attributes.LayerIndex;
    }
}
