/*
 * Checks how a layer manager turns a layer's name into its purpose, representation, milling side,
 * bit type, depth and blade angle. Each check builds a manager over a single name and looks that
 * same name up again, so an unrecognised name comes back as null rather than as a layer. The
 * culture test switches the process-wide current culture to German and restores it in a finally
 * block, so later tests parse with the culture they started with. The last test works on the
 * simple manager directly to check how it assigns indices after a delete.
 */
extern alias GH;
using System.Collections.Generic;
using System.Globalization;
using Cnc.Shared;
using Xunit;

namespace NorraNix.Tests
{
    /// <summary>The layer-name rules that the validators apply through a layer manager.</summary>
    public class LayerNameTests
    {
        /// <summary>
        /// Builds a Grasshopper layer manager whose only name is the one given, with default
        /// settings, and returns whatever FindByName gives back; UnknownNameGivesNoLayer relies on
        /// that being null.
        /// </summary>
        static CncLayer Layer(string name)
        {
            var lm = new GH::Cnc.CncLayerManagerGrasshopper(new List<string> { name }, new Cnc.Shared.Settings());
            return lm.FindByName(name);
        }

        [Fact]
        public void ProfilesAreStockAndThroughCuts()
        {
            var outside = Layer("Profile Outside");
            Assert.Equal(CncPurpose.MillingInstruction, outside.Purpose);
            Assert.Equal(Representation.Area, outside.Representation);
            Assert.Equal(MillingSide.Outside, outside.MillingSide);
            Assert.Equal(MillingSide.Inside, Layer("Profile Inside").MillingSide);
        }

        [Fact]
        public void PocketTakesItsDepthFromTheName()
        {
            var pocket = Layer("Pocket 6mm");
            Assert.Equal(Representation.Area, pocket.Representation);
            Assert.Equal(MillingSide.Indeterminate, pocket.MillingSide);
            // The number before mm becomes the depth, so a layer named Pocket 6mm is cut 6 deep
            // from the top.
            Assert.Equal(6, pocket.DepthFromTop);
        }

        [Fact]
        public void EngravingsAreReadWithTheirBit()
        {
            var vbit = Layer("Vbit 90deg 3mm");
            Assert.Equal(Representation.Engraving, vbit.Representation);
            // The mm figure in a V-bit name is the depth, while the deg figure is read as the
            // blade angle, as the culture test checks with 22.5deg.
            Assert.Equal(3, vbit.DepthFromTop);
            var straight = Layer("Straight 3mm depth");
            Assert.Equal(Representation.Engraving, straight.Representation);
            Assert.Equal(BitType.Straight, straight.BitType);
            Assert.Equal(3, straight.DepthFromTop);
        }

        [Fact]
        public void ModelAndDebugLayersHaveTheirPurpose()
        {
            Assert.Equal(CncPurpose.ThreeDimensionView, Layer("3D").Purpose);
            Assert.Equal(CncPurpose.Debug, Layer("Debug").Purpose);
        }

        [Fact]
        public void UnknownNameGivesNoLayer()
        {
            Assert.Null(Layer("Dimensions"));
        }

        [Fact]
        public void FractionsReadTheSameWhereTheCommaIsTheDecimalSeparator()
        {
            // Kept so that the finally block can put it back: in de-DE the comma is the decimal
            // separator, so reading the period in 6.5 by the current culture would not give 6.5.
            var culture = CultureInfo.CurrentCulture;
            CultureInfo.CurrentCulture = new CultureInfo("de-DE");
            try
            {
                Assert.Equal(6.5, Layer("Pocket 6.5mm").DepthFromTop);
                Assert.Equal(22.5, Layer("Vbit 22.5deg 3mm").BladeAngle);
            }
            finally
            {
                CultureInfo.CurrentCulture = culture;
            }
        }

        [Fact]
        public void ALayerCreatedAfterADeleteTakesAnUnusedIndex()
        {
            var lm = new Cnc.CncLayerManagerSimple(new List<string> { "Profile Outside", "Pocket 6mm", "3D" }, new Settings());
            lm.DeleteLayers(new[] { lm.FindByName("Profile Outside") });
            var debug = new CncLayer { Name = "Debug" };
            // Deleting the first of three layers leaves two layers that still hold their indices,
            // and the new Debug layer must not take either of them.
            lm.CreateLayer(debug);
            Assert.DoesNotContain(lm.Layers, l => l != debug && l.Index == debug.Index);
        }
    }
}
