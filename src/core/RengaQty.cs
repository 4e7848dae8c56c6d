/*
 * Gives fixed Guid constants for Renga quantity characteristics and a reverse table from id to the
 * constant's own name. Each constant is a static readonly Guid parsed from text once, when the
 * class is first touched. Names pairs the constants with nameof of the same field, so the text
 * matches the C# identifier even after a rename. Name is the lookup callers use: it returns that
 * identifier for a known id and the id's plain text otherwise, so unknown input does not throw.
 */
using System;
using System.Collections.Generic;
using Renga;

namespace IxtaTix
{
    /// <summary>
    /// Имена GUID-характеристик Renga (реплика таблицы QuantityType).
    /// </summary>
    public static class RengaQty
    {
        /// <summary>
        /// Static initializers run in textual order, so these fields must stay declared above
        /// Names; moved below it, Names would read default Guid values, hit duplicate keys and fail
        /// type initialization. A malformed Guid string would likewise throw when the class is
        /// first used.
        /// </summary>
        public static readonly Guid Area = new Guid("025f4cef-7b6d-45d9-99e6-2cd851306e03");
        public static readonly Guid Count = new Guid("ca9715c4-6111-4fb7-a159-2405f5a0bb92");
        public static readonly Guid CrossSectionOverallHeight = new Guid("c1e657ad-9dfe-4b17-84dc-5a0802498536");
        public static readonly Guid CrossSectionOverallWidth = new Guid("2952d91e-bc58-4a94-832b-f583c22efb44");
        public static readonly Guid GlazingArea = new Guid("11e1deb2-2030-4f37-b633-3a7ae162437a");
        /// <summary>
        /// Gross and Net variants are separate ids; nothing here relates one to the other, and Name
        /// returns only the field whose Guid matches exactly.
        /// </summary>
        public static readonly Guid GrossArea = new Guid("69b66c34-d411-422d-bd4a-cac3f6846fd8");
        public static readonly Guid GrossCeilingArea = new Guid("3e5395c2-5f6b-4d58-8349-1419a29a47b9");
        public static readonly Guid GrossCrossSectionArea = new Guid("b38f4236-165a-45ab-8b96-ec0175343404");
        public static readonly Guid GrossFloorArea = new Guid("89ab9b57-91b1-4f4a-9a45-9c935882231d");
        public static readonly Guid GrossMass = new Guid("e074e28b-0537-4e37-845a-c7315843ee73");
        public static readonly Guid GrossPerimeter = new Guid("eb5bd744-3c80-46a2-b491-2ca4f11dd13d");
        public static readonly Guid GrossSideArea = new Guid("0003e98a-a2f7-4477-89c9-3e9ef6533be3");
        /// <summary>
        /// The left and right side-area ids are keys of their own, not derived from GrossSideArea.
        /// </summary>
        public static readonly Guid GrossSideAreaLeft = new Guid("269e7b41-3dd9-42d1-b0d0-074e89a3a283");
        public static readonly Guid GrossSideAreaRight = new Guid("9c34e7be-27f7-4950-a51d-dc2d5da8f3e8");
        public static readonly Guid GrossVolume = new Guid("da41f09a-0e02-40c7-9547-2a0f55b60078");
        public static readonly Guid GrossWallArea = new Guid("4144973d-c4b7-4f11-ab48-8794c9beae43");
        public static readonly Guid InnerSurfaceArea = new Guid("a5ca8dfb-13c6-408c-a1c0-61e67026b36b");
        public static readonly Guid InnerSurfaceExternalArea = new Guid("7a643dc2-5524-489d-97b3-7011dcbfff48");
        public static readonly Guid InnerSurfaceInternalArea = new Guid("1201a2e0-bfb7-4b28-88f6-923571972890");
        public static readonly Guid NetArea = new Guid("0aab4bb0-4645-48d6-9dcb-2aca48577e47");
        public static readonly Guid NetCeilingArea = new Guid("e6265c5c-7692-49bd-b7a1-0a5f452feedd");
        public static readonly Guid NetCrossSectionArea = new Guid("5f1efe77-5e2e-450a-a426-efef5b346ecc");
        public static readonly Guid NetFloorArea = new Guid("ea60d526-b527-4896-8e4c-c84a8462b3cc");
        public static readonly Guid NetFootprintArea = new Guid("65bf3096-b610-4fb0-b603-9e1fd5c21095");
        public static readonly Guid NetMass = new Guid("f9230d52-3d8d-42f0-b498-5f8037610c01");
        public static readonly Guid NetPerimeter = new Guid("3560988c-ca06-4028-a821-726bab038536");
        public static readonly Guid NetSideArea = new Guid("6d692b46-fc72-4696-a55e-1d3469aa9d8e");
        public static readonly Guid NetSideAreaLeft = new Guid("015076c9-4040-45a0-87be-fa4124f6cd4e");
        public static readonly Guid NetSideAreaRight = new Guid("23e7d323-fc29-4b06-8ce7-1bcd2a20f029");
        public static readonly Guid NetVolume = new Guid("043401f3-0b2f-402a-aca0-826436822405");
        public static readonly Guid NetWallArea = new Guid("c2975e1e-3293-4ad1-8136-316d191b75cc");
        /// <summary>
        /// Nominal and Overall dimension ids are distinct as well; a caller tells them apart only
        /// by the name Name returns.
        /// </summary>
        public static readonly Guid NominalArea = new Guid("fb351198-1a4f-4815-953e-177c17e7641c");
        public static readonly Guid NominalHeight = new Guid("e8f1a615-3b0c-401c-ad1f-7526f2f073e2");
        public static readonly Guid NominalLength = new Guid("452f15e3-50e0-4da6-9155-567a00d2d5b7");
        public static readonly Guid NominalThickness = new Guid("d74737a8-dfce-4966-b044-2c20ae9f52fb");
        public static readonly Guid NominalWidth = new Guid("17b09070-9ffe-4b1f-bcc9-6cb23fb1d6ec");
        public static readonly Guid NumberOfRiser = new Guid("e1052ec8-bbfe-4a20-b093-c2752613ae80");
        public static readonly Guid NumberOfTreads = new Guid("5cb8445e-8543-484a-b4ba-0f3343aa1f3a");
        public static readonly Guid OuterSurfaceArea = new Guid("de1b2227-310d-4652-a793-c799c5be7036");
        public static readonly Guid OverallDepth = new Guid("9210a311-a2f8-4741-aa51-bf04ae4d8425");
        public static readonly Guid OverallHeight = new Guid("ff5dea01-7a9a-447b-9542-14b651dd8484");
        public static readonly Guid OverallLength = new Guid("337e5138-9799-45cf-94f3-5fb6b4ae3de5");
        public static readonly Guid OverallWidth = new Guid("c5501a9d-2f69-4990-bbf2-bfdaaf6e16da");
        public static readonly Guid Perimeter = new Guid("2c072284-132e-4440-8178-e04f64b73320");
        public static readonly Guid ReinforcementUnitCount = new Guid("91acc5e5-c678-4224-aa1d-f569a9e5ecbf");
        /// <summary>
        /// The four relative elevation ids differ only by the Baseline and Top/Bottom parts of
        /// their names; each has its own entry in Names.
        /// </summary>
        public static readonly Guid RelativeObjectBaselineBottomElevation = new Guid("8745b6cc-fb9d-4171-84c1-3ff0d88eae16");
        public static readonly Guid RelativeObjectBaselineTopElevation = new Guid("3c9de0a7-be69-43f7-9eb4-72b2313502f4");
        public static readonly Guid RelativeObjectBottomElevation = new Guid("e17d805b-0164-480a-849b-64fd022ec17a");
        public static readonly Guid RelativeObjectTopElevation = new Guid("3ca98238-a2b5-424a-a579-6a0d66ef075a");
        /// <summary>
        /// Every id must be unique across the class: a repeat would make the Add calls of the Names
        /// initializer throw and the whole class fail to load.
        /// </summary>
        public static readonly Guid SheetCount = new Guid("ec396134-52c2-4527-90ea-462999f02f1c");
        public static readonly Guid SheetNumber = new Guid("4c19f51b-9732-4d4a-956d-ce0aba12859d");
        public static readonly Guid SlopeAngle = new Guid("653f7d66-5890-426d-a89d-13ab0d7a1cc1");
        public static readonly Guid TotalLengthOfConductors = new Guid("6686a358-9951-4d62-a44f-9a10fa18628e");
        public static readonly Guid TotalRebarLength = new Guid("198ff2a0-1c0e-4808-8945-734f6f83dce7");
        public static readonly Guid TotalRebarMass = new Guid("f1f263af-3a0f-490c-8946-7e1fce328179");
        public static readonly Guid TotalSurfaceArea = new Guid("63afa0b2-3dc4-4500-9ca5-f46fc0ae935a");
        /// <summary>
        /// A field added after this one also needs an entry in Names; without it Name returns the
        /// Guid text instead of the field name.
        /// </summary>
        public static readonly Guid Volume = new Guid("6e63058d-0ab3-4abd-a9ba-574e1746c5ad");

        /// <summary>id -> имя.</summary>
        public static readonly Dictionary<Guid, string> Names =
            new Dictionary<Guid, string>
            {
                { Area, nameof(Area) },
                { Count, nameof(Count) },
                { CrossSectionOverallHeight, nameof(CrossSectionOverallHeight) },
                { CrossSectionOverallWidth, nameof(CrossSectionOverallWidth) },
                { GlazingArea, nameof(GlazingArea) },
                { GrossArea, nameof(GrossArea) },
                { GrossCeilingArea, nameof(GrossCeilingArea) },
                { GrossCrossSectionArea, nameof(GrossCrossSectionArea) },
                { GrossFloorArea, nameof(GrossFloorArea) },
                { GrossMass, nameof(GrossMass) },
                { GrossPerimeter, nameof(GrossPerimeter) },
                { GrossSideArea, nameof(GrossSideArea) },
                { GrossSideAreaLeft, nameof(GrossSideAreaLeft) },
                { GrossSideAreaRight, nameof(GrossSideAreaRight) },
                { GrossVolume, nameof(GrossVolume) },
                { GrossWallArea, nameof(GrossWallArea) },
                { InnerSurfaceArea, nameof(InnerSurfaceArea) },
                { InnerSurfaceExternalArea, nameof(InnerSurfaceExternalArea) },
                { InnerSurfaceInternalArea, nameof(InnerSurfaceInternalArea) },
                { NetArea, nameof(NetArea) },
                { NetCeilingArea, nameof(NetCeilingArea) },
                { NetCrossSectionArea, nameof(NetCrossSectionArea) },
                { NetFloorArea, nameof(NetFloorArea) },
                { NetFootprintArea, nameof(NetFootprintArea) },
                { NetMass, nameof(NetMass) },
                { NetPerimeter, nameof(NetPerimeter) },
                { NetSideArea, nameof(NetSideArea) },
                { NetSideAreaLeft, nameof(NetSideAreaLeft) },
                { NetSideAreaRight, nameof(NetSideAreaRight) },
                { NetVolume, nameof(NetVolume) },
                { NetWallArea, nameof(NetWallArea) },
                { NominalArea, nameof(NominalArea) },
                { NominalHeight, nameof(NominalHeight) },
                { NominalLength, nameof(NominalLength) },
                { NominalThickness, nameof(NominalThickness) },
                { NominalWidth, nameof(NominalWidth) },
                { NumberOfRiser, nameof(NumberOfRiser) },
                { NumberOfTreads, nameof(NumberOfTreads) },
                { OuterSurfaceArea, nameof(OuterSurfaceArea) },
                { OverallDepth, nameof(OverallDepth) },
                { OverallHeight, nameof(OverallHeight) },
                { OverallLength, nameof(OverallLength) },
                { OverallWidth, nameof(OverallWidth) },
                { Perimeter, nameof(Perimeter) },
                { ReinforcementUnitCount, nameof(ReinforcementUnitCount) },
                { RelativeObjectBaselineBottomElevation, nameof(RelativeObjectBaselineBottomElevation) },
                { RelativeObjectBaselineTopElevation, nameof(RelativeObjectBaselineTopElevation) },
                { RelativeObjectBottomElevation, nameof(RelativeObjectBottomElevation) },
                { RelativeObjectTopElevation, nameof(RelativeObjectTopElevation) },
                { SheetCount, nameof(SheetCount) },
                { SheetNumber, nameof(SheetNumber) },
                { SlopeAngle, nameof(SlopeAngle) },
                { TotalLengthOfConductors, nameof(TotalLengthOfConductors) },
                { TotalRebarLength, nameof(TotalRebarLength) },
                { TotalRebarMass, nameof(TotalRebarMass) },
                { TotalSurfaceArea, nameof(TotalSurfaceArea) },
                { Volume, nameof(Volume) },
            };

        /// <summary>
        /// Exact Guid lookup: Name(RengaQty.Volume) returns "Volume", while an unlisted id comes
        /// back as its hyphenated lowercase "D" text without braces, unlike the braced form
        /// RSrc.Label prints.
        /// </summary>
        public static string Name(Guid g) { string n; return Names.TryGetValue(g, out n) ? n : g.ToString(); }
    }
}
