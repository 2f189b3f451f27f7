/*
 * Checks that the remote 3D build refuses an unauthorised call with an empty piece group and a
 * one-layer manager. The call must fail with exactly one fixed error message and leave both the
 * result brep and the failed list null.
 */
extern alias GH;
using System;
using System.Collections.Generic;
using Cnc.Shared;
using Xunit;

namespace NorraNix.Tests
{
    /// <summary>The remote 3D build on the NorraNix Rhino Compute service.</summary>
    public class RemoteTests
    {
        [Fact]
        public void UnauthorisedUserIsRefusedAndNothingIsSent()
        {
            var lm = new GH::Cnc.CncLayerManagerGrasshopper(new List<string> { "Profile Outside" }, new Cnc.Shared.Settings());
            var r = NorraNix.RhinoCompute.Command.Make3dFnRemote(false, Guid.NewGuid(), 18, new CncCurvePieceGroup(), lm, 0.001, null, false, out var brep, out var failed);
            Assert.False(r.Success);
            Assert.Equal("This user is not authorised to use the extended functionality of the NorraNix Rhino Compute service", Assert.Single(r.Errors));
            Assert.Null(brep);
            Assert.Null(failed);
        }
    }
}
