/*
 * Maps a fixed set of named Guid keys to readable names. Each key is a static readonly field whose
 * Guid is parsed from a string literal when the class is initialized. The Names dictionary, built
 * later in that same initialization, pairs each listed Guid with its field's identifier through
 * nameof. Name looks a Guid up in Names and falls back to the Guid's own text when it is absent,
 * so callers can print any key, known or not. The fields must be set before Names is built, and
 * the declaration order guarantees this.
 */
using System;
using System.Collections.Generic;

namespace IxtaTix
{
    /// <summary>
    /// A static class holds only shared, read-only keys and one lookup, so it cannot be
    /// instantiated. Name, declared just below, uses TryGetValue on Names, so a missing key costs
    /// one failed hash lookup and never throws. For example, Name(BeamStart) finds its entry and
    /// returns "BeamStart". A Guid that no entry holds returns g.ToString(), which is 32 lowercase
    /// hex digits in hyphen-separated groups of 8-4-4-4-12, 36 characters in all.
    /// </summary>
    public static class RengaParams
    {
        // friendly name by Guid
        public static string Name(Guid g) =>
            Names.TryGetValue(g, out var n) ? n : g.ToString();

        /// <summary>
        /// Guid has no const form, so each key is a static readonly field parsed once by new
        /// Guid(string) during type initialization. A malformed literal here would throw
        /// FormatException at that point, and any later use of the class would then fail with
        /// TypeInitializationException. Parsing ignores letter case, so new Guid with this literal
        /// in upper case equals AssemblyHorizontalOffset, and Name returns
        /// "AssemblyHorizontalOffset" for it.
        /// </summary>
        public static readonly Guid AssemblyHorizontalOffset = new Guid("b3ea95e0-0119-4e90-b99f-d624c670d9c2");
        public static readonly Guid AssemblyId = new Guid("f13477e9-8b8a-4caf-880a-a53f6424f93c");
        public static readonly Guid AssemblyPositionRelativeToAxis = new Guid("a16d9553-3e5c-4a49-a801-92f1f98c35ff");
        public static readonly Guid AssemblyVerticalOffset = new Guid("2143d780-a8f3-4d2e-b8c0-46e5015441be");
        /// <summary>
        /// BeamStart and BeamEnd are two separate keys with different literals. A lookup made with
        /// one never matches an entry stored under the other, even though both names share the Beam
        /// prefix.
        /// </summary>
        public static readonly Guid BeamEnd = new Guid("db581da0-e180-4941-a208-abd4c912ad65");
        public static readonly Guid BeamHorizontalOffset = new Guid("b37dc31f-73c9-41f5-b74a-a5a444db9343");
        public static readonly Guid BeamPositionRelativeToAxis = new Guid("7fc532d9-3417-407e-ae9f-d1713959c294");
        public static readonly Guid BeamRotationAngle = new Guid("2786fb56-e27d-45f3-97af-bbd4ee816e96");
        /// <summary>
        /// Name(BeamStart) runs TryGetValue, finds the entry added for this field, and yields
        /// "BeamStart". The string comes from nameof, so renaming the field changes what Name
        /// prints without touching the dictionary line by hand.
        /// </summary>
        public static readonly Guid BeamStart = new Guid("60d1e1da-97e2-4fd3-ae10-0d5c506f6735");
        public static readonly Guid BeamStyleId = new Guid("a7ec11d7-1e94-47fe-a45b-63907f13e4bc");
        public static readonly Guid BeamVerticalOffset = new Guid("84b51ccf-4349-4a84-a76a-598ce086bd7c");
        /// <summary>
        /// Casing, CasingDepth and CasingWidth are three keys compared by their full 128-bit
        /// values. Their shared name prefix plays no part in lookups.
        /// </summary>
        public static readonly Guid Casing = new Guid("4600b575-13f9-45b9-b3b7-fcba74ffdde9");
        public static readonly Guid CasingDepth = new Guid("1bd8aceb-956f-4227-be65-b43ef525e544");
        public static readonly Guid CasingWidth = new Guid("e455205f-fd57-4d03-9e7d-d0900f25be64");
        /// <summary>
        /// Category and CategoryId are distinct keys. Name tells them apart only by the field
        /// identifiers that nameof stores for each.
        /// </summary>
        public static readonly Guid Category = new Guid("a20e9b64-d41e-4b2a-ac21-cce7078bf8cf");
        public static readonly Guid CategoryId = new Guid("3cba2582-30a2-44bf-b1af-8c570d33f303");
        /// <summary>
        /// A single key with no sibling fields. Name(Color) returns "Color" through the same
        /// TryGetValue path as the grouped keys.
        /// </summary>
        public static readonly Guid Color = new Guid("87d2df84-d69e-495f-a46e-4468185268c3");
        /// <summary>
        /// The Column keys repeat the suffix pattern seen in the Beam keys (HorizontalOffset,
        /// PositionRelativeToAxis, RotationAngle, StyleId, VerticalOffset), yet each has its own
        /// literal. A value stored under ColumnHorizontalOffset is therefore not found through
        /// BeamHorizontalOffset.
        /// </summary>
        public static readonly Guid ColumnHeight = new Guid("4f10003e-b0e4-4074-bd8e-84610c2fedec");
        public static readonly Guid ColumnHorizontalOffset = new Guid("12b1178c-4fcd-4e56-86c7-b1888db56ef3");
        public static readonly Guid ColumnPositionRelativeToAxis = new Guid("1ba67df5-c732-4f51-8924-318f39d3b713");
        public static readonly Guid ColumnRotationAngle = new Guid("4ed7f407-ee2c-4746-87fa-a56adbf0ce76");
        public static readonly Guid ColumnStyleId = new Guid("19bcc807-6ec4-46d7-b9c7-b4f24b0c65b8");
        public static readonly Guid ColumnVerticalOffset = new Guid("c02c4d9d-eb25-4482-bfef-2e9c103a11a8");
        /// <summary>
        /// The Conductor keys are ordered alphabetically by name. The order has no effect on Names,
        /// which hashes each key wherever its line sits.
        /// </summary>
        public static readonly Guid ConductorCoreMaterial = new Guid("43fbb416-de85-46dd-9d4e-94e743a32c7d");
        public static readonly Guid ConductorCrossSectionArea = new Guid("dd25ab13-22a3-431f-b71c-0ad9a0b8cd12");
        public static readonly Guid ConductorInsulationMaterial = new Guid("d450029f-cfaf-4537-ac5c-55d04c4ae67e");
        public static readonly Guid ConductorNumberCores = new Guid("bd296427-0056-48f9-a491-4d0e1e8e1800");
        public static readonly Guid ConductorOutsideDiameter = new Guid("d2734b95-752d-4e9a-b719-dc844985ea9e");
        public static readonly Guid ConductorRatedVoltage = new Guid("afefe768-042d-4407-8433-a05db2fad789");
        public static readonly Guid ConductorStyleId = new Guid("5560fb09-ae5b-4880-981a-1b78a4cefe82");
        public static readonly Guid ConductorTemperatureRating = new Guid("39e239be-858b-4b21-a6f8-9039bac53224");
        /// <summary>
        /// Inside the Names initializer, the identifier Count resolves to this static field, not to
        /// the dictionary's Count property. The collection initializer does not bring the
        /// dictionary's members into scope, so nameof(Count) yields the text "Count" and the key is
        /// this field's Guid.
        /// </summary>
        public static readonly Guid Count = new Guid("19384952-7a7a-464b-945c-c53b74ebc493");
        /// <summary>
        /// The four Dimension keys are separate Guids. A caller holding DimensionValue gets
        /// "DimensionValue" from Name, never "DimensionValueType", because equality is on the whole
        /// Guid and not on a name prefix.
        /// </summary>
        public static readonly Guid DimensionLandingLineOrientation = new Guid("083e1f0b-65a4-4a8b-82ff-e1ae64752623");
        public static readonly Guid DimensionTextStyleId = new Guid("09461f23-4de9-43f6-b82a-d979a9711d42");
        public static readonly Guid DimensionValue = new Guid("2aabbf4e-391c-4772-8ef7-c2b6d649f397");
        public static readonly Guid DimensionValueType = new Guid("4cc60599-572d-4571-816b-ff5e2ecf32d5");
        /// <summary>
        /// The DistributionBoard keys follow the same offset, axis, rotation and style suffixes as
        /// Column. Only the Guid decides which entry Name returns.
        /// </summary>
        public static readonly Guid DistributionBoardHorizontalOffset = new Guid("b96beec2-ac9f-49ff-971a-73bf0d087f64");
        public static readonly Guid DistributionBoardPositionRelativeToAxis = new Guid("8efc1cb7-4fe7-41e3-9200-862b17a07fdd");
        public static readonly Guid DistributionBoardRotationAngle = new Guid("fbdf0fa3-0e85-43d9-9a55-3e09ceb1e49b");
        public static readonly Guid DistributionBoardStyleId = new Guid("ba0b28ec-425c-4a93-b4f5-9360ca4b5c50");
        public static readonly Guid DistributionBoardVerticalOffset = new Guid("43247606-2519-4733-8a32-a923eca2a995");
        /// <summary>
        /// This key breaks the alphabetical run by appearing before DoorApertureShape, and its
        /// dictionary entry keeps the same position. Field and entry order matter only in that all
        /// fields must come before Names; lookups do not depend on position.
        /// </summary>
        public static readonly Guid DoorPositionRelativeToBaseline = new Guid("1db927b4-6229-4a51-9b8e-68f2c9f2be0d");
        public static readonly Guid DoorApertureShape = new Guid("155e84bd-1683-4f73-ba3d-df5f9fb67be9");
        public static readonly Guid DoorArcHeight = new Guid("020e7ba4-7fac-4cb6-a3ef-f1394f9ad6e3");
        public static readonly Guid DoorDepth = new Guid("92ae3b8f-43a8-4cbb-b62c-2f1f43c51064");
        /// <summary>
        /// The Door keys mirror the Window keys by name from WindowPositionRelativeToBaseline
        /// onward. Each Door key has its own literal, so a Door lookup never returns a Window name
        /// or the reverse.
        /// </summary>
        public static readonly Guid DoorHeight = new Guid("eae12886-6635-4292-b46e-e1a15b5df263");
        public static readonly Guid DoorLiningDepth = new Guid("e45ba130-29f8-4093-b98b-e8f957bb7a3c");
        public static readonly Guid DoorLiningThickness = new Guid("f5404c3c-811d-43d5-8897-9037d6a11a87");
        public static readonly Guid DoorOrientation = new Guid("6bbce8db-da25-4fc4-b780-851d4489f63b");
        public static readonly Guid DoorPosition = new Guid("7191fe35-692f-4e44-bf6d-17787a526a15");
        public static readonly Guid DoorStyleId = new Guid("dd5ce6b5-5cec-4782-bfd6-04492230bce0");
        public static readonly Guid DoorTrapeziumHeight = new Guid("6b1c4ab5-7d22-4320-8c96-fbcb112af45a");
        public static readonly Guid DoorWidth = new Guid("569911cd-d708-4274-bc17-107c6a5d47a1");
        /// <summary>
        /// DrawingLinkId sits among offset and rotation keys of the same prefix. For Name it is
        /// just another Guid, and it returns "DrawingLinkId" when passed this exact value.
        /// </summary>
        public static readonly Guid DrawingHorizontalOffset = new Guid("8ed4d93f-375a-4cc8-a712-1ff2b15b3eb2");
        public static readonly Guid DrawingLinkId = new Guid("c0b74f44-80d3-4f65-8c73-8c4dc14f1408");
        public static readonly Guid DrawingPositionRelativeToAxis = new Guid("a9737b96-4306-4a7f-b41c-038116a2d627");
        public static readonly Guid DrawingRotationAngle = new Guid("d03a1b14-a92a-4648-85db-941589d1e9c7");
        public static readonly Guid DrawingVerticalOffset = new Guid("0063fda0-d4b6-4f37-94be-0942777dd247");
        /// <summary>
        /// The Duct keys sit apart from the Pipe keys. DuctProfile and NominalDuctDiameter,
        /// declared further down, are separate entries that alphabetical position does not group
        /// with these.
        /// </summary>
        public static readonly Guid DuctAccessoryAngle = new Guid("3bf10e30-d2e9-43cc-a245-51d91a3b168a");
        public static readonly Guid DuctAccessoryStyleId = new Guid("398ee259-61a2-4a3f-b9ac-c4cde46c86ff");
        public static readonly Guid DuctAngle = new Guid("39c87104-937d-4865-b9c5-03c1f01a2316");
        public static readonly Guid DuctBendingRadius = new Guid("7a8f71b7-c1b9-4f9f-9573-ec090f4b3ffd");
        public static readonly Guid DuctFittingRotationAngle = new Guid("27941338-b9da-4057-9df8-d77b83e23cdf");
        public static readonly Guid DuctFittingStyleId = new Guid("ee6ed99b-c5bb-435a-bc6d-c5cc2bdcffab");
        /// <summary>
        /// DuctHeight and DuctWidth are distinct keys. Asking Name for one never returns the
        /// other's name, because the dictionary compares full Guid values.
        /// </summary>
        public static readonly Guid DuctHeight = new Guid("bcaf1283-bd77-4e5f-819c-d38cea395d0f");
        public static readonly Guid DuctStyleId = new Guid("3801dadb-62aa-4c7d-81a5-9e326973f3f0");
        public static readonly Guid DuctWallThickness = new Guid("017a87b5-2f94-4642-b93c-897a968364f4");
        public static readonly Guid DuctWidth = new Guid("8b9de7da-35e9-4414-8fd7-7bb3c0e7b026");
        /// <summary>
        /// The two Electrical keys do not share suffixes with the Conductor keys. Any relation
        /// between them is not expressed in this class, which only maps Guid to text.
        /// </summary>
        public static readonly Guid ElectricalCircuitLineStyleId = new Guid("ee4722a7-69c8-4e24-9824-8129a86d5453");
        public static readonly Guid ElectricalConductorNumber = new Guid("dc84e18c-ba6c-443f-94dc-c3c32683b435");
        /// <summary>
        /// The Element keys repeat the offset, axis and style suffixes and add Depth, Height and
        /// Width. As elsewhere, each name maps to exactly one literal.
        /// </summary>
        public static readonly Guid ElementDepth = new Guid("033f2b04-043b-4834-9116-43e8eb41d358");
        public static readonly Guid ElementHeight = new Guid("4277d6c3-2500-4622-ac57-a05b25e9f854");
        public static readonly Guid ElementHorizontalOffset = new Guid("04d46219-9902-4028-8960-8223cab3156c");
        public static readonly Guid ElementPositionRelativeToAxis = new Guid("f2b991da-3214-4a80-a5a2-d8fc3efdee9a");
        public static readonly Guid ElementStyleId = new Guid("3b962fce-2ad8-4c53-a077-c84439463ffd");
        public static readonly Guid ElementVerticalOffset = new Guid("3441dffb-0038-48df-a1ea-0c75c2c0548b");
        public static readonly Guid ElementWidth = new Guid("bdd2d8ba-ccd2-41c2-8348-68d12ccfe3de");
        /// <summary>
        /// ElevationName and EntityName are keys whose names end in Name. Name returns these
        /// identifiers, not any name value stored under them, since the dictionary only maps keys
        /// to their field identifiers.
        /// </summary>
        public static readonly Guid ElevationName = new Guid("a6630564-50f0-41db-ae8f-333e0612234e");
        public static readonly Guid EntityName = new Guid("7b57355d-ed38-4ad3-91db-ab538a9c1d98");
        /// <summary>
        /// The Equipment keys are separate from the MechanicalEquipment keys declared further down.
        /// The two sets do not collide, because lookups ignore name text and compare Guid values.
        /// </summary>
        public static readonly Guid EquipmentHorizontalOffset = new Guid("5f8b8139-5a6f-41ae-abdc-28b087056be1");
        public static readonly Guid EquipmentPositionRelativeToAxis = new Guid("a22862de-8efb-43bc-86e0-9baf1da11e78");
        public static readonly Guid EquipmentStyleId = new Guid("77527586-ce0b-40a0-af54-bfa1e3fac812");
        public static readonly Guid EquipmentVerticalOffset = new Guid("e99d2803-87b5-4a75-97db-f0cc66ad0eeb");
        /// <summary>
        /// FloorAngleOfReinforcement and FloorThickness start a short run of single-word prefixes.
        /// Name(FloorThickness) returns "FloorThickness" through a direct hash hit.
        /// </summary>
        public static readonly Guid FloorAngleOfReinforcement = new Guid("7cd15e34-0dd3-464d-967e-54ba21f24d38");
        public static readonly Guid FloorThickness = new Guid("f2712442-b9df-44fe-ac7b-c3524342c804");
        public static readonly Guid FrameDepth = new Guid("b635f0c6-e208-4181-b3d9-528a51061bbd");
        public static readonly Guid FrameThickness = new Guid("daf420d0-d617-4d0f-a3d5-2e249347158f");
        /// <summary>
        /// The GridLine and Hatch keys are independent entries. Adding another key here also needs
        /// a matching dictionary line, or Name prints the 36-character Guid text for it instead of
        /// its identifier.
        /// </summary>
        public static readonly Guid GridLineExtension = new Guid("01fd69be-1916-4070-b581-adf2bbd62963");
        public static readonly Guid GridLineName = new Guid("da64f3a9-4bb1-4ff8-bd50-706a2bdb81ad");
        public static readonly Guid HatchAngle = new Guid("b7e24921-ad0b-4a1d-84d9-618b4d72e88c");
        public static readonly Guid HatchScale = new Guid("dc034d13-f0af-4355-8318-bfbfca26e509");
        public static readonly Guid HatchStyleId = new Guid("15e8cb4a-081c-485e-9e69-0f50cb4d7b55");
        /// <summary>
        /// The Hole keys follow the same suffix pattern as the Column keys. HoleExtent and
        /// HoleDepth are distinct keys and are not tied to each other in any computation here.
        /// </summary>
        public static readonly Guid HoleDepth = new Guid("fcdc44a1-da23-4bb5-8ff6-30fc180bf92f");
        public static readonly Guid HoleExtent = new Guid("06a6b1fd-d15f-4cf2-8f9a-54d70abdfdf1");
        public static readonly Guid HoleHorizontalOffset = new Guid("a5887a6d-cce3-44f9-ab8c-ff155efccbf4");
        public static readonly Guid HolePositionRelativeToAxis = new Guid("3b42db33-2dd5-430d-95e2-e4d1fd12bccc");
        public static readonly Guid HoleRotationAngle = new Guid("1b6e054b-3819-4be7-a295-da484809555b");
        public static readonly Guid HoleStyleId = new Guid("fac47cef-2ef9-42ba-90ae-0af17651ad93");
        public static readonly Guid HoleVerticalOffset = new Guid("3bb2c73c-70c8-48de-a4c2-e00634bef4a3");
        /// <summary>
        /// HorizontalMullionThickness, MullionThickness and VerticalMullionThickness are three keys
        /// spread through the list by alphabetical position. Name distinguishes them only by their
        /// Guids.
        /// </summary>
        public static readonly Guid HorizontalMullionThickness = new Guid("6aea865f-37b6-44af-85ac-201b634babde");
        /// <summary>
        /// The Image keys include ImageLinkId beside geometric ones. The parallel DrawingLinkId,
        /// ModelLinkId and IfcLinkId are separate literals, so each LinkId key names only itself.
        /// </summary>
        public static readonly Guid ImageHeight = new Guid("2638f112-9878-4c89-8fab-486d3d555104");
        public static readonly Guid ImageHorizontalOffset = new Guid("4a486f0c-c7b7-4cc6-8119-6a31a5eaaf90");
        public static readonly Guid ImageLinkId = new Guid("4caf0535-ebee-452e-80e7-a481b3a5f044");
        public static readonly Guid ImagePositionRelativeToAxis = new Guid("238ce9db-d9df-481e-a945-b6b2edc40be2");
        public static readonly Guid ImageVerticalOffset = new Guid("043b71f7-834c-4c6b-bc46-42d017137019");
        public static readonly Guid ImageWidth = new Guid("cd142401-e73e-46eb-960a-f2c0200ab880");
        /// <summary>
        /// InsulationId stands alone. A caller passing any other Guid gets either another entry's
        /// name or the fallback Guid text, never "InsulationId".
        /// </summary>
        public static readonly Guid InsulationId = new Guid("4f89a40e-90fe-4213-8922-40ab870c1d50");
        /// <summary>
        /// The IsolatedFoundation keys include Top variants (DepthTop, WidthTop) that are separate
        /// from the plain Depth and Width keys. Each pair member has its own literal and its own
        /// dictionary entry.
        /// </summary>
        public static readonly Guid IsolatedFoundationDepth = new Guid("b0b6b553-0afb-406d-88c7-8ef70f4740af");
        public static readonly Guid IsolatedFoundationDepthTop = new Guid("cd27a2be-b01b-45b4-b1dd-8358ac797858");
        public static readonly Guid IsolatedFoundationHeight = new Guid("7207d83f-6ac3-4d6a-9396-0e752f53e475");
        public static readonly Guid IsolatedFoundationRotationAngle = new Guid("3c89ce34-0827-4b3c-b825-96aa28472f5c");
        public static readonly Guid IsolatedFoundationShape = new Guid("3bd7dd6a-3abd-4296-b054-5c66e4acd18f");
        public static readonly Guid IsolatedFoundationWidth = new Guid("00418c46-8f03-46b9-9d12-b08c0b4da78e");
        public static readonly Guid IsolatedFoundationWidthTop = new Guid("37a80a82-72b8-49ac-b3b8-7473c1f3dcc3");
        /// <summary>
        /// LayeredMaterialId and the three Level keys are independent. LevelId here differs from
        /// ViewDepthLevelId further down, whose longer name carries a separate literal.
        /// </summary>
        public static readonly Guid LayeredMaterialId = new Guid("2cbc4964-61a0-4553-8103-36e2dd2ab31c");
        public static readonly Guid LevelElevation = new Guid("440a20f8-42b8-4a5f-9000-39ef58e0302b");
        public static readonly Guid LevelId = new Guid("8cdf2e5b-03f7-4101-9b43-93b9da18f411");
        public static readonly Guid LevelName = new Guid("1bb1addf-a3c0-4356-9525-107ea7df1513");
        /// <summary>
        /// The LightingFixture keys repeat the rotation-capable suffix pattern of DistributionBoard
        /// and WiringAccessory. Each prefix group has its own literals.
        /// </summary>
        public static readonly Guid LightingFixtureHorizontalOffset = new Guid("ee3b7748-a98a-4067-bd09-ae60ab509406");
        public static readonly Guid LightingFixturePositionRelativeToAxis = new Guid("261a1e04-44c8-467a-8d63-89061ff50b78");
        public static readonly Guid LightingFixtureRotationAngle = new Guid("e745c7b2-62a6-41ad-ba61-5d396def7377");
        public static readonly Guid LightingFixtureStyleId = new Guid("3772a612-ccda-4ea0-aeb7-318c9265bf5d");
        public static readonly Guid LightingFixtureVerticalOffset = new Guid("07d761a1-d8f6-4746-9dc3-a977d91c3abb");
        /// <summary>
        /// LineScale follows LineThickness rather than sitting in alphabetical order, and the
        /// dictionary mirrors that. The mismatch in order has no effect on lookups.
        /// </summary>
        public static readonly Guid LineCaps = new Guid("752d0fff-cba3-45cb-ac5c-dfe97ece7af5");
        public static readonly Guid LineStyle = new Guid("9267e0dc-a3cf-4c84-896e-fce0d1c730f9");
        public static readonly Guid LineThickness = new Guid("dcc52af8-6911-4f11-98aa-582dd4074c35");
        public static readonly Guid LineScale = new Guid("c6decce2-d7f4-481d-8443-7aadf7eef350");
        /// <summary>
        /// Lining, LinkFileType, LoadType and Mark are single keys. Mark is distinct from
        /// ObjectMark and ParentObjectMark, which are separate literals further down.
        /// </summary>
        public static readonly Guid Lining = new Guid("5d171fa3-8f0c-4672-8984-bcd9a98031f7");
        public static readonly Guid LinkFileType = new Guid("709d1647-cf98-42a1-9b30-1dc9ff0e134d");
        public static readonly Guid LoadType = new Guid("e7e4bdf0-3806-427f-9254-2c5a5a1201c2");
        public static readonly Guid Mark = new Guid("99ffedaa-c1bb-4a48-b9c2-4ecc23866830");
        /// <summary>
        /// MassDensity, MaterialId and MaterialsList are separate keys. MaterialId differs from
        /// LayeredMaterialId in both name and Guid, so Name labels them apart.
        /// </summary>
        public static readonly Guid MassDensity = new Guid("469788e6-d7a6-4f73-90cc-fa756b14bc5c");
        public static readonly Guid MaterialId = new Guid("d5c738c4-7ffa-46cc-a440-52ba62de6ae0");
        public static readonly Guid MaterialsList = new Guid("fa7dcbaf-2880-4e2a-87c0-b68e405f2316");
        /// <summary>
        /// MaximumDuctLength and MaximumPipeLength pair by name with MinimumDuctLength and
        /// MinimumPipeLength below. No code here links the pairs or checks that one exceeds the
        /// other; they are plain keys.
        /// </summary>
        public static readonly Guid MaximumDuctLength = new Guid("9b804f59-99e2-4f48-99dd-f50be8348957");
        public static readonly Guid MaximumPipeLength = new Guid("077246d0-db76-40ed-8166-29327015c8ce");
        /// <summary>
        /// The MechanicalEquipment keys mirror the Equipment suffixes. The longer prefix makes the
        /// nameof text longer but does not change how the lookup works.
        /// </summary>
        public static readonly Guid MechanicalEquipmentHorizontalOffset = new Guid("ab9078f1-5965-4907-8527-c2c2787514a3");
        public static readonly Guid MechanicalEquipmentPositionRelativeToAxis = new Guid("3d9c5769-c050-4829-ac67-490c58782c3c");
        public static readonly Guid MechanicalEquipmentStyleId = new Guid("001480ae-c561-4ee4-bc20-caef5eda1936");
        public static readonly Guid MechanicalEquipmentVerticalOffset = new Guid("63def70c-fa3f-4cd3-a56e-fa620d88548f");
        /// <summary>
        /// PipeInsideDiameter and PipeWallThickness sit among the M keys instead of with the Pipe
        /// keys further down. The dictionary repeats this placement, and the position changes
        /// nothing for Name.
        /// </summary>
        public static readonly Guid PipeInsideDiameter = new Guid("fcc40878-8bf1-4467-9ff0-cd0c3c4532bd");
        public static readonly Guid PipeWallThickness = new Guid("0f9f88a7-9811-4270-a175-217e05bfb8da");
        /// <summary>
        /// The two Mep keys are plain Guids. Name(MepRouteSlope) returns "MepRouteSlope", while the
        /// similar RampSlope and StairSlope keys return their own names.
        /// </summary>
        public static readonly Guid MepRouteSlope = new Guid("8d85bc0d-caa5-49bc-93d9-fc57db36db29");
        public static readonly Guid MepSystemDesignation = new Guid("c8a35625-8e60-41ce-90a0-64ec2fbcdc80");
        /// <summary>
        /// These Minimum keys are declared after their Maximum partners. Static initialization runs
        /// in textual order, and all of these fields still precede Names, so each is set before the
        /// dictionary reads it.
        /// </summary>
        public static readonly Guid MinimumDuctLength = new Guid("8a5a30f2-2932-4cc4-a074-e8128b3c4bf1");
        public static readonly Guid MinimumPipeLength = new Guid("dfb9bd74-1b0b-41ad-82d3-456f771ce421");
        /// <summary>
        /// The Model keys include ModelOrientation, which is distinct from ModelViewDirection near
        /// the end. Name separates the two by Guid, not by their shared Model prefix.
        /// </summary>
        public static readonly Guid ModelHorizontalOffset = new Guid("7effd9e9-1b5c-4eda-a550-72eae33181be");
        public static readonly Guid ModelLinkId = new Guid("eccf2380-71f9-4ada-89e4-a0532656ef0c");
        public static readonly Guid ModelOrientation = new Guid("974b26a1-6686-49df-ab91-a96641962863");
        public static readonly Guid ModelPositionRelativeToAxis = new Guid("ee728a19-901e-4fc0-ad2c-89515cb96a54");
        public static readonly Guid ModelVerticalOffset = new Guid("ed3adfd9-7e81-46bf-b361-0e939a093668");
        /// <summary>
        /// MullionThickness is the unprefixed member of the three mullion keys. Passing
        /// HorizontalMullionThickness's Guid returns that longer name, not this one.
        /// </summary>
        public static readonly Guid MullionThickness = new Guid("41656e7b-b6fd-4b57-ab23-59e91d61f44c");
        /// <summary>
        /// A single key. Its long identifier is returned verbatim by Name, since nameof copies the
        /// identifier text exactly.
        /// </summary>
        public static readonly Guid MultipleOfCableBendingRadius = new Guid("b60c25ba-d313-4b98-a95d-3fd2da355206");
        /// <summary>
        /// ObjectName is placed among the N keys, and the dictionary matches that order.
        /// ObjectType, ObjectMark and ObjectViewDirection are separate literals at other positions.
        /// </summary>
        public static readonly Guid ObjectName = new Guid("a4bc7f50-463e-48f6-b829-795d4e0a1160");
        /// <summary>
        /// NominalDuctDiameter is separate from the Duct-prefixed keys. The two step-count keys are
        /// distinct, and Name tells NumberOfSteps and NumberOfStepsOnBalusters apart by Guid.
        /// </summary>
        public static readonly Guid NominalDuctDiameter = new Guid("474e1b1b-2a1f-49e2-b536-5d0ad0f36ea0");
        public static readonly Guid NumberOfSteps = new Guid("0b7c024e-9bae-40a6-8cae-e1d0b016b5bc");
        public static readonly Guid NumberOfStepsOnBalusters = new Guid("72e5d7b3-48cd-4e21-8616-66ef515f5079");
        /// <summary>
        /// NutationAngle, PrecessionAngle and SpinAngle are three keys declared far apart by
        /// alphabetical position. Name returns the matching identifier for each, with no ordering
        /// among them implied here.
        /// </summary>
        public static readonly Guid NutationAngle = new Guid("d6c8a1b4-9f2c-4ab3-bc51-9911dc1c2bd7");
        public static readonly Guid ObjectType = new Guid("56258623-9299-4db4-be67-1cca46c39225");
        /// <summary>
        /// Offset is the unprefixed key. Prefixed offsets such as WallHorizontalOffset or
        /// RailingOffset carry other literals and never resolve to "Offset".
        /// </summary>
        public static readonly Guid Offset = new Guid("337fd89b-763e-46dc-b1a9-7aecb253adbf");
        /// <summary>
        /// OpeningDepth and OutwardSill are separate keys. OutwardSill is distinct from Sill below,
        /// so a lookup of one never yields the other's name.
        /// </summary>
        public static readonly Guid OpeningDepth = new Guid("dc6c60c7-ec3d-4449-b43b-c36eb9db42ee");
        public static readonly Guid OutwardSill = new Guid("bc6373ad-b00e-4422-b57c-675bf425b363");
        /// <summary>
        /// The PageFormat keys and PageOrientation are independent entries. PageFormatReferenceName
        /// is a key whose identifier ends in Name, and Name returns that identifier, not a stored
        /// value.
        /// </summary>
        public static readonly Guid PageFormatHeight = new Guid("641c1eac-f603-47e8-be1d-7f3da7cdb238");
        public static readonly Guid PageFormatId = new Guid("7b547fdf-fdc8-4f1c-adb2-94ba8ec80657");
        public static readonly Guid PageFormatReferenceName = new Guid("aa67e611-c857-498f-a959-16ca18c175a3");
        public static readonly Guid PageFormatWidth = new Guid("140625f9-fcce-4456-8bf6-11211b849d4d");
        public static readonly Guid PageOrientation = new Guid("60143007-5763-4a98-9453-0d6e353dbaf3");
        /// <summary>
        /// PanelDepth and PanelOffset are separate keys. PanelOffset differs from the plain Offset
        /// key and from RailingOffset.
        /// </summary>
        public static readonly Guid PanelDepth = new Guid("57b4319e-29c3-465c-9a1e-248c86a93046");
        public static readonly Guid PanelOffset = new Guid("b4a75f46-30b5-4dbe-b3f5-87a9e0872ee7");
        /// <summary>
        /// The ParentObject keys parallel ObjectMark, ObjectName, ObjectType and UniqueId by name,
        /// but each has its own literal. A parent key therefore never resolves to the unprefixed
        /// name.
        /// </summary>
        public static readonly Guid ParentObjectMark = new Guid("960abe27-2ec5-4184-a0f3-6599ad1fc255");
        public static readonly Guid ParentObjectName = new Guid("26f7604a-ebaa-449c-8305-2ab01273d0eb");
        public static readonly Guid ParentObjectType = new Guid("c6209f02-f492-4979-81d1-816d6bc9fcae");
        public static readonly Guid ParentObjectUniqueId = new Guid("0d915b9f-2c28-4c3a-9d9f-4055fb7de95a");
        public static readonly Guid ParentObjectVerticalOffset = new Guid("7f49c82b-56e0-473c-9d47-923f755e5f7c");
        /// <summary>
        /// PathType and SavedPath share no Guid. Name returns each one's own identifier.
        /// </summary>
        public static readonly Guid PathType = new Guid("a689c330-07f4-4e01-a1e6-9d8df562039b");
        /// <summary>
        /// The main Pipe group, split from PipeInsideDiameter and PipeWallThickness declared
        /// earlier. Split placement does not matter, because only the dictionary entry ties a Guid
        /// to its text.
        /// </summary>
        public static readonly Guid PipeAccessoryAngle = new Guid("02cb07d5-4952-439f-8548-ed1ab17ec969");
        public static readonly Guid PipeAccessoryStyleId = new Guid("6192511a-c024-430c-9bb1-3998f1bff1a1");
        public static readonly Guid PipeBendingRadius = new Guid("1b94f771-9cbf-412d-bde9-e368dbbc5b6d");
        public static readonly Guid PipeFittingRotationAngle = new Guid("4f471879-0ef3-43a7-9488-94ac0464cede");
        public static readonly Guid PipeFittingStyleId = new Guid("d594d391-8538-48a2-acac-ac0814dddc1b");
        public static readonly Guid PipeOutsideDiameter = new Guid("174bb053-840f-46bd-8e15-280dcff91e13");
        public static readonly Guid PipeStyleId = new Guid("a1c5b3e9-3f6c-487a-9dce-5d46a6d15650");
        /// <summary>
        /// The Plate keys use PositionRelativeToInsertPoint where other groups use
        /// PositionRelativeToAxis or PositionRelativeToBaseline. These are different keys with
        /// different literals.
        /// </summary>
        public static readonly Guid PlateHorizontalOffset = new Guid("cd27d5e7-4e94-432b-a352-f9d558020b40");
        public static readonly Guid PlatePositionRelativeToInsertPoint = new Guid("eaa50b1d-1e0d-4ed4-a091-74b8201bc376");
        public static readonly Guid PlateStyleId = new Guid("701717d2-0a0e-466c-9521-abc20f7a3101");
        public static readonly Guid PlateThickness = new Guid("b722a124-e22e-4b67-a6b2-8504f2158ec4");
        public static readonly Guid PlateVerticalOffset = new Guid("5f2230fe-c119-4c1f-acd5-bce4333f9e88");
        /// <summary>
        /// The PlumbingFixture keys follow the Equipment-style suffix set without a rotation key.
        /// Name(PlumbingFixtureStyleId) returns "PlumbingFixtureStyleId".
        /// </summary>
        public static readonly Guid PlumbingFixtureHorizontalOffset = new Guid("7b809943-65b1-4dc9-90d5-026e601993c0");
        public static readonly Guid PlumbingFixturePositionRelativeToAxis = new Guid("b64b03d5-9e94-4758-b910-6b3251fe1c82");
        public static readonly Guid PlumbingFixtureStyleId = new Guid("2bdc59eb-f7c5-4b1e-b5bc-47074e5d4ab2");
        public static readonly Guid PlumbingFixtureVerticalOffset = new Guid("25daf4c3-2275-43b2-8c5d-1bbcfb1eb4e0");
        /// <summary>
        /// PrecessionAngle is the second of the three angle keys noted at NutationAngle. ProfileId
        /// and ProfileType follow as independent entries.
        /// </summary>
        public static readonly Guid PrecessionAngle = new Guid("27dc2ae1-b415-45ee-9095-224b2720262d");
        public static readonly Guid ProfileId = new Guid("6bfc8884-80d5-4aae-a86c-f2e5ae81a888");
        public static readonly Guid ProfileType = new Guid("d2bd289d-a74d-48f4-a992-fe27bedf1473");
        /// <summary>
        /// The Railing and Ramp keys share no Guids. RampSlope, like StairSlope, is a separate
        /// literal, even though both names end in Slope.
        /// </summary>
        public static readonly Guid RailingHeight = new Guid("1c91c0d5-9fc1-4ba4-966f-f38ce4c05b33");
        public static readonly Guid RailingOffset = new Guid("b7401826-2c51-4e35-909f-6fea6fc403f9");
        public static readonly Guid RampHeight = new Guid("7b188145-9ff5-4391-880d-de41624cc123");
        public static readonly Guid RampHorizontalOffset = new Guid("3407a9b9-a929-4238-ba5d-89ab3b80438d");
        public static readonly Guid RampPositionRelativeToBaseline = new Guid("9c905c9d-e625-4847-b603-758dbc95a4f7");
        public static readonly Guid RampShape = new Guid("ffa59127-4041-433a-8a70-803e82393754");
        public static readonly Guid RampSlope = new Guid("17b758b8-19ae-4779-a264-8419906838d1");
        public static readonly Guid RampThickness = new Guid("b20513cb-291c-4708-9ac5-e068e88b8965");
        public static readonly Guid RampWidth = new Guid("ce85dc8d-abd4-4c5c-971e-c5dc279250da");
        /// <summary>
        /// RebarDiameter, RebarStyleId and the Reinforcement keys are distinct.
        /// ReinforcementStyleId and RebarStyleId are two keys, and Name returns each one's own
        /// identifier.
        /// </summary>
        public static readonly Guid RebarDiameter = new Guid("f1910794-c7e0-4b3d-a20b-7c8b160e1690");
        public static readonly Guid RebarStyleId = new Guid("ac288f7a-24d6-4283-b6fa-43357234cb28");
        public static readonly Guid ReinforcementGradeId = new Guid("8f14deca-fe3c-4393-a2cc-8564bedbbe48");
        public static readonly Guid ReinforcementGradeTensileStrength = new Guid("24d17ec1-aa43-49c2-bfcf-f5c25589f56a");
        public static readonly Guid ReinforcementStyleId = new Guid("8f747ef8-457b-43e7-bc03-afbddcb5a40f");
        /// <summary>
        /// RiserHeight, RoofThickness and the Room keys are separate. RoomName and RoomNumber each
        /// return their own identifier from Name.
        /// </summary>
        public static readonly Guid RiserHeight = new Guid("2bbf0e20-8888-40ce-bebb-581eea1fe99a");
        public static readonly Guid RoofThickness = new Guid("b3bf56bc-b9c0-4554-93c2-67e7362468af");
        public static readonly Guid RoomHeight = new Guid("187c61e7-26dd-40e3-aeb6-3274aec082d2");
        public static readonly Guid RoomName = new Guid("aa18be09-18ef-43ec-b89d-3b245874dc39");
        public static readonly Guid RoomNumber = new Guid("b44d9acd-bd51-4ca4-96a8-2a3f92a685b5");
        public static readonly Guid RoutePointName = new Guid("ddb4eea0-87a2-4500-b0f6-2e2a11b5fd9f");
        /// <summary>
        /// Scale here differs from ScaleId further down, which is another literal. Name(Scale)
        /// returns "Scale" and Name(ScaleId) returns "ScaleId".
        /// </summary>
        public static readonly Guid SavedPath = new Guid("791b98f5-1539-478c-839b-aa0962bf59cf");
        public static readonly Guid Scale = new Guid("7addd038-13f4-4120-8ccb-1f9a9901f207");
        /// <summary>
        /// SectionLineExtension and SectionName precede the later Section keys (SectionPlaneOffset,
        /// SectionViewDepthPlaneOffset), which are separate entries.
        /// </summary>
        public static readonly Guid SectionLineExtension = new Guid("74f4c6f1-385d-4350-bf04-2f5266519ae7");
        public static readonly Guid SectionName = new Guid("a1fd12c6-ec78-4ea4-8945-78037fc7ba6e");
        /// <summary>
        /// LayoutStyleId sits among the S keys rather than the L keys, and its dictionary entry
        /// does the same. Its position has no effect on lookup.
        /// </summary>
        public static readonly Guid LayoutStyleId = new Guid("5930eba0-bae6-4d75-9df5-ab3c1daac783");
        /// <summary>
        /// Sill, SpaceBetweenBalusters and SpinAngle are independent keys. SpinAngle completes the
        /// three angle keys noted at NutationAngle.
        /// </summary>
        public static readonly Guid Sill = new Guid("0bbd7d96-686d-445e-b3ca-6f4f7c93c779");
        public static readonly Guid SpaceBetweenBalusters = new Guid("221e3dc2-9a4c-4fd3-84b5-e1b4284144ad");
        public static readonly Guid SpinAngle = new Guid("57d68133-6a1a-4a5c-b902-eb1831936e22");
        /// <summary>
        /// The Stair keys parallel the Ramp keys by suffix (Height, HorizontalOffset,
        /// PositionRelativeToBaseline, Shape, Slope, Thickness, Width). Each has its own literal.
        /// </summary>
        public static readonly Guid StairHeight = new Guid("6eb5fbe0-3b56-484b-8dde-06de32187a66");
        public static readonly Guid StairHorizontalOffset = new Guid("0ed9b3ea-b678-4e5c-926b-781c1b0bf769");
        public static readonly Guid StairPositionRelativeToBaseline = new Guid("4cbb39cd-aa0c-4baa-a72b-b23641abbfa0");
        public static readonly Guid StairShape = new Guid("823e63c8-cdc7-4345-b764-b04817a4b55b");
        public static readonly Guid StairSlope = new Guid("71c97fde-80f1-4467-9bae-b8f9e680abc8");
        public static readonly Guid StairThickness = new Guid("b4a21cc1-09fd-48dc-846e-a14ec5c06fdc");
        public static readonly Guid StairWidth = new Guid("9e975c41-3249-492d-b0d8-1f9c18b2e5e2");
        /// <summary>
        /// The System keys include SystemsList, named like MaterialsList. Name returns the
        /// identifier only; nothing here reads any list stored under either key.
        /// </summary>
        public static readonly Guid SystemCategory = new Guid("f1483fce-fada-4751-8a9a-c7f1ac2cbc65");
        public static readonly Guid SystemGroup = new Guid("c722882f-806d-4ce2-b0a9-1afbca243512");
        public static readonly Guid SystemsList = new Guid("a6f483fc-79c2-445f-9f4a-bb30c7b23b51");
        public static readonly Guid SystemStyleId = new Guid("ef1c119d-5ec0-417e-9376-7475f155f018");
        /// <summary>
        /// ThermalConductivity, Threshold and ThresholdThickness are separate. Threshold and
        /// ThresholdThickness are two keys, not one key with two names.
        /// </summary>
        public static readonly Guid ThermalConductivity = new Guid("7a332a5a-36c6-498d-9625-c3946f05a8df");
        public static readonly Guid Threshold = new Guid("974daa91-6ea6-4b45-b19f-fcbb71c976b6");
        public static readonly Guid ThresholdThickness = new Guid("bf912d3e-5e22-44f6-b121-0a81df66aed1");
        /// <summary>
        /// TopicId is a single key. A Guid parsed from its literal in any letter case finds this
        /// entry, because Guid parsing ignores case.
        /// </summary>
        public static readonly Guid TopicId = new Guid("3b7fdf99-6c5e-4fed-8a3c-42149fe5d8b4");
        /// <summary>
        /// TransomConstruction, TransomHeight and TreadDepth are independent keys. Name(TreadDepth)
        /// returns "TreadDepth" through a direct hash hit.
        /// </summary>
        public static readonly Guid TransomConstruction = new Guid("02e03c8d-aa6d-402e-98ef-aae40ff9e692");
        public static readonly Guid TransomHeight = new Guid("37e5836f-c238-4a83-8797-67ca468b76be");
        public static readonly Guid TreadDepth = new Guid("4d51c427-7a09-49b9-9a04-3ae9c267d8ca");
        /// <summary>
        /// UniqueId differs from ParentObjectUniqueId, which is declared earlier with its own
        /// literal. Name(UniqueId) returns "UniqueId".
        /// </summary>
        public static readonly Guid UniformScaling = new Guid("7ab77996-e99c-4002-8d56-959661a5f18f");
        public static readonly Guid UniqueId = new Guid("7047e50e-e970-40b2-9b41-9207117d28c1");
        /// <summary>
        /// Pinned sits among the U and V keys rather than alphabetically, and the dictionary
        /// mirrors this. Lookup is by hash, so the position changes nothing.
        /// </summary>
        public static readonly Guid Pinned = new Guid("35da2547-cd4b-4245-bd9c-a0538c402bb8");
        public static readonly Guid VerticalMullionThickness = new Guid("d62a1b9a-e08d-4429-b10f-299a34baf464");
        /// <summary>
        /// The WallFoundation keys include ThicknessTop beside Thickness, two separate literals, as
        /// with the IsolatedFoundation Top keys.
        /// </summary>
        public static readonly Guid WallFoundationHeight = new Guid("cf852b5f-0093-40f1-9e39-ca92f29e1d4c");
        public static readonly Guid WallFoundationHorizontalOffset = new Guid("ee342a4c-f6f4-40b1-bb03-5acd913324cb");
        public static readonly Guid WallFoundationPositionRelativeToBaseline = new Guid("731556d4-c01a-4104-ae07-c02a480cba7b");
        public static readonly Guid WallFoundationShape = new Guid("603278a7-5e3f-4016-bf02-4752b8afd696");
        public static readonly Guid WallFoundationThickness = new Guid("a49ab105-c600-42fa-a6f1-fe38f292230b");
        public static readonly Guid WallFoundationThicknessTop = new Guid("bcd7c414-3bda-4038-aafc-072a99d87a18");
        /// <summary>
        /// The Wall keys are separate from WallFoundation despite the shared prefix.
        /// Name(WallHeight) returns "WallHeight", not a WallFoundation name.
        /// </summary>
        public static readonly Guid WallHeight = new Guid("0c6c933c-e47c-40d2-ba84-b8ae5ccec6f1");
        public static readonly Guid WallHorizontalOffset = new Guid("3d036fa9-df4c-4344-bdd8-6e0939bcf774");
        public static readonly Guid WallPositionRelativeToBaseline = new Guid("3df76fae-fc0f-4378-a493-8506bb19deb5");
        public static readonly Guid WallThickness = new Guid("25548335-7030-43b1-b602-9898f3adc3b0");
        /// <summary>
        /// The Window keys mirror the Door keys name for name, starting with
        /// PositionRelativeToBaseline placed first. Each Window key has its own literal, so Window
        /// and Door lookups never cross.
        /// </summary>
        public static readonly Guid WindowPositionRelativeToBaseline = new Guid("d9f3cabe-fc2f-4ec6-a50d-9ea89c051afa");
        public static readonly Guid WindowApertureShape = new Guid("faf78a04-fda6-40ae-add6-dec437bdd1d8");
        public static readonly Guid WindowArcHeight = new Guid("5d398955-f7b3-4553-a743-c734538397b7");
        public static readonly Guid WindowDepth = new Guid("ab1c0193-b167-4710-ac54-27a879e6d738");
        public static readonly Guid WindowHeight = new Guid("c30a59c6-8bc7-4e33-befa-cd932735f84b");
        public static readonly Guid WindowLiningDepth = new Guid("d20c646c-57a5-4b55-a648-eed7517c7bbe");
        public static readonly Guid WindowLiningThickness = new Guid("bf7e5aa1-175b-4e3b-9aa9-43576ec59687");
        public static readonly Guid WindowOrientation = new Guid("607cffb7-bbac-4f43-9da4-6aab664aeb01");
        public static readonly Guid WindowPosition = new Guid("092b6206-94f8-4a2b-92fa-44d4ff53a2f5");
        public static readonly Guid WindowStyleId = new Guid("cb4882f5-ba8b-4690-8bf0-0e48b52561ae");
        public static readonly Guid WindowTrapeziumHeight = new Guid("32f08063-f77b-451d-b642-c57d74fa8b95");
        public static readonly Guid WindowWidth = new Guid("bb780525-6156-4a7c-8010-0fd88ced8979");
        /// <summary>
        /// The WiringAccessory keys repeat the rotation-capable suffix set. This block ends the
        /// alphabetical run; the keys after it are in no name order.
        /// </summary>
        public static readonly Guid WiringAccessoryHorizontalOffset = new Guid("d58bb345-5434-4243-bfbd-39b5ed5c78fc");
        public static readonly Guid WiringAccessoryPositionRelativeToAxis = new Guid("f8436b02-7295-40a5-a242-9e7ff3572587");
        public static readonly Guid WiringAccessoryRotationAngle = new Guid("a790444b-7fa9-47ec-a082-232a184a1d70");
        public static readonly Guid WiringAccessoryStyleId = new Guid("acd2f29b-f0c3-49c8-bde6-c623b979d0be");
        public static readonly Guid WiringAccessoryVerticalOffset = new Guid("64d04b41-4ba2-459a-8b92-e62b568ad25d");
        /// <summary>
        /// The keys from here on are not sorted by name, and the dictionary keeps the same order.
        /// New keys may go anywhere before Names, as long as each also gets a dictionary entry, or
        /// Name falls back to the Guid text.
        /// </summary>
        public static readonly Guid AttachmentToCoordinateSystem = new Guid("70c34145-5856-477e-a7e5-dbc38cf23c80");
        /// <summary>
        /// IfcLinkId joins the other LinkId keys as a separate literal. Name(IfcLinkId) returns
        /// "IfcLinkId".
        /// </summary>
        public static readonly Guid IfcLinkId = new Guid("2ed6fe0c-4afc-4e60-8225-c6250537f3d6");
        public static readonly Guid DuctProfile = new Guid("ae2a530a-db64-4d8e-b7f9-0bc2ae255b5b");
        /// <summary>
        /// ObjectMark sits apart from ObjectName and ObjectType declared earlier. It also differs
        /// from Mark and ParentObjectMark, and each resolves only to its own identifier.
        /// </summary>
        public static readonly Guid ObjectMark = new Guid("4b2c66a3-fed5-4359-a7d9-37cb352febe5");
        public static readonly Guid ObjectViewDirection = new Guid("383ad817-f0b7-4114-a83a-b4ba1f0265ee");
        /// <summary>
        /// ViewName and VisualStyle are independent keys. ViewName's identifier ends in Name, but
        /// Name returns that identifier, not any view's name.
        /// </summary>
        public static readonly Guid ViewName = new Guid("f323c5e5-bef0-4853-9f81-ea964f1bc07e");
        public static readonly Guid VisualStyle = new Guid("9fed6025-d923-4ea5-9df5-5da8f756e4d9");
        /// <summary>
        /// SectionPlaneOffset and ViewDepthPlaneOffset are distinct. ObjectPartBeyondViewDepthPlane
        /// is a further separate key despite the similar wording.
        /// </summary>
        public static readonly Guid SectionPlaneOffset = new Guid("150d3511-5b87-4149-b589-b1d9a048a3d4");
        public static readonly Guid ViewDepthPlaneOffset = new Guid("3df096c7-27c4-4b61-b38e-ed0b16a0e2f6");
        public static readonly Guid ObjectPartBeyondViewDepthPlane = new Guid("fd3155d6-9d98-418b-bd07-9bed07a03189");
        /// <summary>
        /// ScaleId, FilterId and DisplayStyleId are plain keys. ScaleId differs from Scale, each
        /// with its own literal and entry.
        /// </summary>
        public static readonly Guid ScaleId = new Guid("4cb51b12-a2b1-4394-87bb-1a979162cdae");
        public static readonly Guid FilterId = new Guid("b53bdd4b-873f-40d6-ab92-78be7560c903");
        public static readonly Guid DisplayStyleId = new Guid("e3556e56-377d-443c-846a-9da782229b50");
        /// <summary>
        /// ModelViewDirection and ObjectViewDirection are separate keys, each distinct from
        /// ModelOrientation.
        /// </summary>
        public static readonly Guid ModelViewDirection = new Guid("c20fb8c3-d498-4c56-98ba-ad2e5bb95784");
        /// <summary>
        /// RepresentedEntityId, ProjectionType and AxonometricAxesOrientation are independent
        /// entries that Name resolves by exact Guid.
        /// </summary>
        public static readonly Guid RepresentedEntityId = new Guid("a5262c11-f83f-46a0-a8d7-23703adcdf17");
        public static readonly Guid ProjectionType = new Guid("0b6dedd8-c36a-4dbf-ae09-3cbc3bf9164e");
        public static readonly Guid AxonometricAxesOrientation = new Guid("386619bb-4f22-4a2d-837b-dd35e0eef72b");
        /// <summary>
        /// ViewDepthLevelId, LevelViewDepthPlaneOffset and SectionViewDepthPlaneOffset are three
        /// keys beside ViewDepthPlaneOffset. Their similar names do not make them equal, because
        /// Names compares Guid values.
        /// </summary>
        public static readonly Guid ViewDepthLevelId = new Guid("112b13a7-9d72-4925-999b-2545a9023a63");
        public static readonly Guid LevelViewDepthPlaneOffset = new Guid("cd9da89a-4368-4690-b443-0e1aaa91f1af");
        public static readonly Guid SectionViewDepthPlaneOffset = new Guid("1dc3b72c-e492-4e3c-9dde-3a3c1b54b281");
        /// <summary>
        /// TableId, ScheduleId, LegendStyleId and EmbeddedViewId are the last keys, declared just
        /// before Names. Any key added after Names would still be an unset Guid when the dictionary
        /// is built.
        /// </summary>
        public static readonly Guid TableId = new Guid("2d12ad89-51c0-4415-8683-fa212eb9f2bf");
        public static readonly Guid ScheduleId = new Guid("25fcf8b4-f910-4635-ab51-d3495a72865b");
        public static readonly Guid LegendStyleId = new Guid("41c07417-e0ad-4424-ab44-876d298315cc");
        public static readonly Guid EmbeddedViewId = new Guid("e9531571-21ab-42cf-ab4d-2b26dff1133f");

        /// <summary>
        /// Declared after all the key fields because static initializers run in textual order. If
        /// it were moved above them, each key would still be an unset Guid at that point, the
        /// repeated Add calls in the initializer would throw ArgumentException, and the class would
        /// fail with TypeInitializationException. Two fields sharing one literal would fail the
        /// same way. The readonly modifier fixes only the reference: entries can still be added or
        /// removed at run time, and Name sees such changes.
        /// </summary>
        public static readonly Dictionary<Guid, string> Names = new()
        {
            { AssemblyHorizontalOffset, nameof(AssemblyHorizontalOffset) },
            { AssemblyId, nameof(AssemblyId) },
            { AssemblyPositionRelativeToAxis, nameof(AssemblyPositionRelativeToAxis) },
            { AssemblyVerticalOffset, nameof(AssemblyVerticalOffset) },
            { BeamEnd, nameof(BeamEnd) },
            { BeamHorizontalOffset, nameof(BeamHorizontalOffset) },
            { BeamPositionRelativeToAxis, nameof(BeamPositionRelativeToAxis) },
            { BeamRotationAngle, nameof(BeamRotationAngle) },
            { BeamStart, nameof(BeamStart) },
            { BeamStyleId, nameof(BeamStyleId) },
            { BeamVerticalOffset, nameof(BeamVerticalOffset) },
            { Casing, nameof(Casing) },
            { CasingDepth, nameof(CasingDepth) },
            { CasingWidth, nameof(CasingWidth) },
            { Category, nameof(Category) },
            { CategoryId, nameof(CategoryId) },
            { Color, nameof(Color) },
            { ColumnHeight, nameof(ColumnHeight) },
            { ColumnHorizontalOffset, nameof(ColumnHorizontalOffset) },
            { ColumnPositionRelativeToAxis, nameof(ColumnPositionRelativeToAxis) },
            { ColumnRotationAngle, nameof(ColumnRotationAngle) },
            { ColumnStyleId, nameof(ColumnStyleId) },
            { ColumnVerticalOffset, nameof(ColumnVerticalOffset) },
            { ConductorCoreMaterial, nameof(ConductorCoreMaterial) },
            { ConductorCrossSectionArea, nameof(ConductorCrossSectionArea) },
            { ConductorInsulationMaterial, nameof(ConductorInsulationMaterial) },
            { ConductorNumberCores, nameof(ConductorNumberCores) },
            { ConductorOutsideDiameter, nameof(ConductorOutsideDiameter) },
            { ConductorRatedVoltage, nameof(ConductorRatedVoltage) },
            { ConductorStyleId, nameof(ConductorStyleId) },
            { ConductorTemperatureRating, nameof(ConductorTemperatureRating) },
            { Count, nameof(Count) },
            { DimensionLandingLineOrientation, nameof(DimensionLandingLineOrientation) },
            { DimensionTextStyleId, nameof(DimensionTextStyleId) },
            { DimensionValue, nameof(DimensionValue) },
            { DimensionValueType, nameof(DimensionValueType) },
            { DistributionBoardHorizontalOffset, nameof(DistributionBoardHorizontalOffset) },
            { DistributionBoardPositionRelativeToAxis, nameof(DistributionBoardPositionRelativeToAxis) },
            { DistributionBoardRotationAngle, nameof(DistributionBoardRotationAngle) },
            { DistributionBoardStyleId, nameof(DistributionBoardStyleId) },
            { DistributionBoardVerticalOffset, nameof(DistributionBoardVerticalOffset) },
            { DoorPositionRelativeToBaseline, nameof(DoorPositionRelativeToBaseline) },
            { DoorApertureShape, nameof(DoorApertureShape) },
            { DoorArcHeight, nameof(DoorArcHeight) },
            { DoorDepth, nameof(DoorDepth) },
            { DoorHeight, nameof(DoorHeight) },
            { DoorLiningDepth, nameof(DoorLiningDepth) },
            { DoorLiningThickness, nameof(DoorLiningThickness) },
            { DoorOrientation, nameof(DoorOrientation) },
            { DoorPosition, nameof(DoorPosition) },
            { DoorStyleId, nameof(DoorStyleId) },
            { DoorTrapeziumHeight, nameof(DoorTrapeziumHeight) },
            { DoorWidth, nameof(DoorWidth) },
            { DrawingHorizontalOffset, nameof(DrawingHorizontalOffset) },
            { DrawingLinkId, nameof(DrawingLinkId) },
            { DrawingPositionRelativeToAxis, nameof(DrawingPositionRelativeToAxis) },
            { DrawingRotationAngle, nameof(DrawingRotationAngle) },
            { DrawingVerticalOffset, nameof(DrawingVerticalOffset) },
            { DuctAccessoryAngle, nameof(DuctAccessoryAngle) },
            { DuctAccessoryStyleId, nameof(DuctAccessoryStyleId) },
            { DuctAngle, nameof(DuctAngle) },
            { DuctBendingRadius, nameof(DuctBendingRadius) },
            { DuctFittingRotationAngle, nameof(DuctFittingRotationAngle) },
            { DuctFittingStyleId, nameof(DuctFittingStyleId) },
            { DuctHeight, nameof(DuctHeight) },
            { DuctStyleId, nameof(DuctStyleId) },
            { DuctWallThickness, nameof(DuctWallThickness) },
            { DuctWidth, nameof(DuctWidth) },
            { ElectricalCircuitLineStyleId, nameof(ElectricalCircuitLineStyleId) },
            { ElectricalConductorNumber, nameof(ElectricalConductorNumber) },
            { ElementDepth, nameof(ElementDepth) },
            { ElementHeight, nameof(ElementHeight) },
            { ElementHorizontalOffset, nameof(ElementHorizontalOffset) },
            { ElementPositionRelativeToAxis, nameof(ElementPositionRelativeToAxis) },
            { ElementStyleId, nameof(ElementStyleId) },
            { ElementVerticalOffset, nameof(ElementVerticalOffset) },
            { ElementWidth, nameof(ElementWidth) },
            { ElevationName, nameof(ElevationName) },
            { EntityName, nameof(EntityName) },
            { EquipmentHorizontalOffset, nameof(EquipmentHorizontalOffset) },
            { EquipmentPositionRelativeToAxis, nameof(EquipmentPositionRelativeToAxis) },
            { EquipmentStyleId, nameof(EquipmentStyleId) },
            { EquipmentVerticalOffset, nameof(EquipmentVerticalOffset) },
            { FloorAngleOfReinforcement, nameof(FloorAngleOfReinforcement) },
            { FloorThickness, nameof(FloorThickness) },
            { FrameDepth, nameof(FrameDepth) },
            { FrameThickness, nameof(FrameThickness) },
            { GridLineExtension, nameof(GridLineExtension) },
            { GridLineName, nameof(GridLineName) },
            { HatchAngle, nameof(HatchAngle) },
            { HatchScale, nameof(HatchScale) },
            { HatchStyleId, nameof(HatchStyleId) },
            { HoleDepth, nameof(HoleDepth) },
            { HoleExtent, nameof(HoleExtent) },
            { HoleHorizontalOffset, nameof(HoleHorizontalOffset) },
            { HolePositionRelativeToAxis, nameof(HolePositionRelativeToAxis) },
            { HoleRotationAngle, nameof(HoleRotationAngle) },
            { HoleStyleId, nameof(HoleStyleId) },
            { HoleVerticalOffset, nameof(HoleVerticalOffset) },
            { HorizontalMullionThickness, nameof(HorizontalMullionThickness) },
            { ImageHeight, nameof(ImageHeight) },
            { ImageHorizontalOffset, nameof(ImageHorizontalOffset) },
            { ImageLinkId, nameof(ImageLinkId) },
            { ImagePositionRelativeToAxis, nameof(ImagePositionRelativeToAxis) },
            { ImageVerticalOffset, nameof(ImageVerticalOffset) },
            { ImageWidth, nameof(ImageWidth) },
            { InsulationId, nameof(InsulationId) },
            { IsolatedFoundationDepth, nameof(IsolatedFoundationDepth) },
            { IsolatedFoundationDepthTop, nameof(IsolatedFoundationDepthTop) },
            { IsolatedFoundationHeight, nameof(IsolatedFoundationHeight) },
            { IsolatedFoundationRotationAngle, nameof(IsolatedFoundationRotationAngle) },
            { IsolatedFoundationShape, nameof(IsolatedFoundationShape) },
            { IsolatedFoundationWidth, nameof(IsolatedFoundationWidth) },
            { IsolatedFoundationWidthTop, nameof(IsolatedFoundationWidthTop) },
            { LayeredMaterialId, nameof(LayeredMaterialId) },
            { LevelElevation, nameof(LevelElevation) },
            { LevelId, nameof(LevelId) },
            { LevelName, nameof(LevelName) },
            { LightingFixtureHorizontalOffset, nameof(LightingFixtureHorizontalOffset) },
            { LightingFixturePositionRelativeToAxis, nameof(LightingFixturePositionRelativeToAxis) },
            { LightingFixtureRotationAngle, nameof(LightingFixtureRotationAngle) },
            { LightingFixtureStyleId, nameof(LightingFixtureStyleId) },
            { LightingFixtureVerticalOffset, nameof(LightingFixtureVerticalOffset) },
            { LineCaps, nameof(LineCaps) },
            { LineStyle, nameof(LineStyle) },
            { LineThickness, nameof(LineThickness) },
            { LineScale, nameof(LineScale) },
            { Lining, nameof(Lining) },
            { LinkFileType, nameof(LinkFileType) },
            { LoadType, nameof(LoadType) },
            { Mark, nameof(Mark) },
            { MassDensity, nameof(MassDensity) },
            { MaterialId, nameof(MaterialId) },
            { MaterialsList, nameof(MaterialsList) },
            { MaximumDuctLength, nameof(MaximumDuctLength) },
            { MaximumPipeLength, nameof(MaximumPipeLength) },
            { MechanicalEquipmentHorizontalOffset, nameof(MechanicalEquipmentHorizontalOffset) },
            { MechanicalEquipmentPositionRelativeToAxis, nameof(MechanicalEquipmentPositionRelativeToAxis) },
            { MechanicalEquipmentStyleId, nameof(MechanicalEquipmentStyleId) },
            { MechanicalEquipmentVerticalOffset, nameof(MechanicalEquipmentVerticalOffset) },
            { PipeInsideDiameter, nameof(PipeInsideDiameter) },
            { PipeWallThickness, nameof(PipeWallThickness) },
            { MepRouteSlope, nameof(MepRouteSlope) },
            { MepSystemDesignation, nameof(MepSystemDesignation) },
            { MinimumDuctLength, nameof(MinimumDuctLength) },
            { MinimumPipeLength, nameof(MinimumPipeLength) },
            { ModelHorizontalOffset, nameof(ModelHorizontalOffset) },
            { ModelLinkId, nameof(ModelLinkId) },
            { ModelOrientation, nameof(ModelOrientation) },
            { ModelPositionRelativeToAxis, nameof(ModelPositionRelativeToAxis) },
            { ModelVerticalOffset, nameof(ModelVerticalOffset) },
            { MullionThickness, nameof(MullionThickness) },
            { MultipleOfCableBendingRadius, nameof(MultipleOfCableBendingRadius) },
            { ObjectName, nameof(ObjectName) },
            { NominalDuctDiameter, nameof(NominalDuctDiameter) },
            { NumberOfSteps, nameof(NumberOfSteps) },
            { NumberOfStepsOnBalusters, nameof(NumberOfStepsOnBalusters) },
            { NutationAngle, nameof(NutationAngle) },
            { ObjectType, nameof(ObjectType) },
            { Offset, nameof(Offset) },
            { OpeningDepth, nameof(OpeningDepth) },
            { OutwardSill, nameof(OutwardSill) },
            { PageFormatHeight, nameof(PageFormatHeight) },
            { PageFormatId, nameof(PageFormatId) },
            { PageFormatReferenceName, nameof(PageFormatReferenceName) },
            { PageFormatWidth, nameof(PageFormatWidth) },
            { PageOrientation, nameof(PageOrientation) },
            { PanelDepth, nameof(PanelDepth) },
            { PanelOffset, nameof(PanelOffset) },
            { ParentObjectMark, nameof(ParentObjectMark) },
            { ParentObjectName, nameof(ParentObjectName) },
            { ParentObjectType, nameof(ParentObjectType) },
            { ParentObjectUniqueId, nameof(ParentObjectUniqueId) },
            { ParentObjectVerticalOffset, nameof(ParentObjectVerticalOffset) },
            { PathType, nameof(PathType) },
            { PipeAccessoryAngle, nameof(PipeAccessoryAngle) },
            { PipeAccessoryStyleId, nameof(PipeAccessoryStyleId) },
            { PipeBendingRadius, nameof(PipeBendingRadius) },
            { PipeFittingRotationAngle, nameof(PipeFittingRotationAngle) },
            { PipeFittingStyleId, nameof(PipeFittingStyleId) },
            { PipeOutsideDiameter, nameof(PipeOutsideDiameter) },
            { PipeStyleId, nameof(PipeStyleId) },
            { PlateHorizontalOffset, nameof(PlateHorizontalOffset) },
            { PlatePositionRelativeToInsertPoint, nameof(PlatePositionRelativeToInsertPoint) },
            { PlateStyleId, nameof(PlateStyleId) },
            { PlateThickness, nameof(PlateThickness) },
            { PlateVerticalOffset, nameof(PlateVerticalOffset) },
            { PlumbingFixtureHorizontalOffset, nameof(PlumbingFixtureHorizontalOffset) },
            { PlumbingFixturePositionRelativeToAxis, nameof(PlumbingFixturePositionRelativeToAxis) },
            { PlumbingFixtureStyleId, nameof(PlumbingFixtureStyleId) },
            { PlumbingFixtureVerticalOffset, nameof(PlumbingFixtureVerticalOffset) },
            { PrecessionAngle, nameof(PrecessionAngle) },
            { ProfileId, nameof(ProfileId) },
            { ProfileType, nameof(ProfileType) },
            { RailingHeight, nameof(RailingHeight) },
            { RailingOffset, nameof(RailingOffset) },
            { RampHeight, nameof(RampHeight) },
            { RampHorizontalOffset, nameof(RampHorizontalOffset) },
            { RampPositionRelativeToBaseline, nameof(RampPositionRelativeToBaseline) },
            { RampShape, nameof(RampShape) },
            { RampSlope, nameof(RampSlope) },
            { RampThickness, nameof(RampThickness) },
            { RampWidth, nameof(RampWidth) },
            { RebarDiameter, nameof(RebarDiameter) },
            { RebarStyleId, nameof(RebarStyleId) },
            { ReinforcementGradeId, nameof(ReinforcementGradeId) },
            { ReinforcementGradeTensileStrength, nameof(ReinforcementGradeTensileStrength) },
            { ReinforcementStyleId, nameof(ReinforcementStyleId) },
            { RiserHeight, nameof(RiserHeight) },
            { RoofThickness, nameof(RoofThickness) },
            { RoomHeight, nameof(RoomHeight) },
            { RoomName, nameof(RoomName) },
            { RoomNumber, nameof(RoomNumber) },
            { RoutePointName, nameof(RoutePointName) },
            { SavedPath, nameof(SavedPath) },
            { Scale, nameof(Scale) },
            { SectionLineExtension, nameof(SectionLineExtension) },
            { SectionName, nameof(SectionName) },
            { LayoutStyleId, nameof(LayoutStyleId) },
            { Sill, nameof(Sill) },
            { SpaceBetweenBalusters, nameof(SpaceBetweenBalusters) },
            { SpinAngle, nameof(SpinAngle) },
            { StairHeight, nameof(StairHeight) },
            { StairHorizontalOffset, nameof(StairHorizontalOffset) },
            { StairPositionRelativeToBaseline, nameof(StairPositionRelativeToBaseline) },
            { StairShape, nameof(StairShape) },
            { StairSlope, nameof(StairSlope) },
            { StairThickness, nameof(StairThickness) },
            { StairWidth, nameof(StairWidth) },
            { SystemCategory, nameof(SystemCategory) },
            { SystemGroup, nameof(SystemGroup) },
            { SystemsList, nameof(SystemsList) },
            { SystemStyleId, nameof(SystemStyleId) },
            { ThermalConductivity, nameof(ThermalConductivity) },
            { Threshold, nameof(Threshold) },
            { ThresholdThickness, nameof(ThresholdThickness) },
            { TopicId, nameof(TopicId) },
            { TransomConstruction, nameof(TransomConstruction) },
            { TransomHeight, nameof(TransomHeight) },
            { TreadDepth, nameof(TreadDepth) },
            { UniformScaling, nameof(UniformScaling) },
            { UniqueId, nameof(UniqueId) },
            { Pinned, nameof(Pinned) },
            { VerticalMullionThickness, nameof(VerticalMullionThickness) },
            { WallFoundationHeight, nameof(WallFoundationHeight) },
            { WallFoundationHorizontalOffset, nameof(WallFoundationHorizontalOffset) },
            { WallFoundationPositionRelativeToBaseline, nameof(WallFoundationPositionRelativeToBaseline) },
            { WallFoundationShape, nameof(WallFoundationShape) },
            { WallFoundationThickness, nameof(WallFoundationThickness) },
            { WallFoundationThicknessTop, nameof(WallFoundationThicknessTop) },
            { WallHeight, nameof(WallHeight) },
            { WallHorizontalOffset, nameof(WallHorizontalOffset) },
            { WallPositionRelativeToBaseline, nameof(WallPositionRelativeToBaseline) },
            { WallThickness, nameof(WallThickness) },
            { WindowPositionRelativeToBaseline, nameof(WindowPositionRelativeToBaseline) },
            { WindowApertureShape, nameof(WindowApertureShape) },
            { WindowArcHeight, nameof(WindowArcHeight) },
            { WindowDepth, nameof(WindowDepth) },
            { WindowHeight, nameof(WindowHeight) },
            { WindowLiningDepth, nameof(WindowLiningDepth) },
            { WindowLiningThickness, nameof(WindowLiningThickness) },
            { WindowOrientation, nameof(WindowOrientation) },
            { WindowPosition, nameof(WindowPosition) },
            { WindowStyleId, nameof(WindowStyleId) },
            { WindowTrapeziumHeight, nameof(WindowTrapeziumHeight) },
            { WindowWidth, nameof(WindowWidth) },
            { WiringAccessoryHorizontalOffset, nameof(WiringAccessoryHorizontalOffset) },
            { WiringAccessoryPositionRelativeToAxis, nameof(WiringAccessoryPositionRelativeToAxis) },
            { WiringAccessoryRotationAngle, nameof(WiringAccessoryRotationAngle) },
            { WiringAccessoryStyleId, nameof(WiringAccessoryStyleId) },
            { WiringAccessoryVerticalOffset, nameof(WiringAccessoryVerticalOffset) },
            { AttachmentToCoordinateSystem, nameof(AttachmentToCoordinateSystem) },
            { IfcLinkId, nameof(IfcLinkId) },
            { DuctProfile, nameof(DuctProfile) },
            { ObjectMark, nameof(ObjectMark) },
            { ObjectViewDirection, nameof(ObjectViewDirection) },
            { ViewName, nameof(ViewName) },
            { VisualStyle, nameof(VisualStyle) },
            { SectionPlaneOffset, nameof(SectionPlaneOffset) },
            { ViewDepthPlaneOffset, nameof(ViewDepthPlaneOffset) },
            { ObjectPartBeyondViewDepthPlane, nameof(ObjectPartBeyondViewDepthPlane) },
            { ScaleId, nameof(ScaleId) },
            { FilterId, nameof(FilterId) },
            { DisplayStyleId, nameof(DisplayStyleId) },
            { ModelViewDirection, nameof(ModelViewDirection) },
            { RepresentedEntityId, nameof(RepresentedEntityId) },
            { ProjectionType, nameof(ProjectionType) },
            { AxonometricAxesOrientation, nameof(AxonometricAxesOrientation) },
            { ViewDepthLevelId, nameof(ViewDepthLevelId) },
            { LevelViewDepthPlaneOffset, nameof(LevelViewDepthPlaneOffset) },
            { SectionViewDepthPlaneOffset, nameof(SectionViewDepthPlaneOffset) },
            { TableId, nameof(TableId) },
            { ScheduleId, nameof(ScheduleId) },
            { LegendStyleId, nameof(LegendStyleId) },
            { EmbeddedViewId, nameof(EmbeddedViewId) }
        };
    }
}
