/*
 * Base for validators that make area milling layers. Each subclass fixes the milling side, which
 * later decides whether the layer counts as the outside profile, the inside profile or a pocket.
 * CreateCncLayer builds such a layer with a straight bit of the same radius at both depths, from
 * depthFromTop down to 0.
 */
using System.Collections.Generic;
using JetBrains.Annotations;

namespace Cnc.Shared
{
    public abstract class CncLayerValidatorProfilePocketBase : CncLayerValidatorBase
    {
        protected MillingSide millingSide;

        protected CncLayerValidatorProfilePocketBase(MillingSide millingSide)
        {
            this.millingSide = millingSide;
        }

        [Pure]
        protected CncLayer CreateCncLayer(double depthFromTop = 0)
        {
            return new CncLayer {
                Purpose = CncPurpose.MillingInstruction,

                BitRadii = new List<double> {6.35, 6.35},
                BitRadiusDepths = new List<double> {depthFromTop, 0},

                BitType = BitType.Straight,
                Representation = Representation.Area,
                MillingSide = millingSide,
                DepthFromTop = depthFromTop
            };
        }
    }
}
