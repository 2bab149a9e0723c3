// Stand-in for the MCat interface library (Ixvera.IFace.Mcat), written from its callers.
// Typed product-specific values of a media and of a print mode, and their enums. Every field is
// null when its parameter is absent. Enum member names are the stored snake_case values without
// underscores (parsed case-insensitively).
using System.Xml.Serialization;

namespace Ixvera.IFace.Mcat
{
    public class ProductSpecificParameters
    {
        public Surface? Surface { get; set; }
        public bool? Oriented { get; set; }
        public int? MeasuredXSheetSizeDeltaLef { get; set; }
        public int? MeasuredXSheetSizeDeltaSef { get; set; }
        public int? XElongation1Lef { get; set; }
        public int? Trapezium1Lef { get; set; }
        public int? XOffset1Lef { get; set; }
        public int? ZOffset1Lef { get; set; }
        public int? SAdjust1Lef { get; set; }
        public int? DiamondShapeAdjust1Lef { get; set; }
        public int? XNonLinearElongation11Lef { get; set; }
        public int? XNonLinearElongation12Lef { get; set; }
        public int? XNonLinearElongation13Lef { get; set; }
        public int? XNonLinearElongation14Lef { get; set; }
        public int? XNonLinearElongation15Lef { get; set; }
        public int? XNonLinearLength11Lef { get; set; }
        public int? XNonLinearLength12Lef { get; set; }
        public int? XNonLinearLength13Lef { get; set; }
        public int? XNonLinearLength14Lef { get; set; }
        public int? XNonLinearLength15Lef { get; set; }
        public int? XElongation2Lef { get; set; }
        public int? Trapezium2Lef { get; set; }
        public int? XOffset2Lef { get; set; }
        public int? ZOffset2Lef { get; set; }
        public int? SAdjust2Lef { get; set; }
        public int? DiamondShapeAdjust2Lef { get; set; }
        public int? XNonLinearElongation21Lef { get; set; }
        public int? XNonLinearElongation22Lef { get; set; }
        public int? XNonLinearElongation23Lef { get; set; }
        public int? XNonLinearElongation24Lef { get; set; }
        public int? XNonLinearElongation25Lef { get; set; }
        public int? XNonLinearLength21Lef { get; set; }
        public int? XNonLinearLength22Lef { get; set; }
        public int? XNonLinearLength23Lef { get; set; }
        public int? XNonLinearLength24Lef { get; set; }
        public int? XNonLinearLength25Lef { get; set; }
        public int? XElongation1Sef { get; set; }
        public int? Trapezium1Sef { get; set; }
        public int? XOffset1Sef { get; set; }
        public int? ZOffset1Sef { get; set; }
        public int? SAdjust1Sef { get; set; }
        public int? DiamondShapeAdjust1Sef { get; set; }
        public int? XNonLinearElongation11Sef { get; set; }
        public int? XNonLinearElongation12Sef { get; set; }
        public int? XNonLinearElongation13Sef { get; set; }
        public int? XNonLinearElongation14Sef { get; set; }
        public int? XNonLinearElongation15Sef { get; set; }
        public int? XNonLinearLength11Sef { get; set; }
        public int? XNonLinearLength12Sef { get; set; }
        public int? XNonLinearLength13Sef { get; set; }
        public int? XNonLinearLength14Sef { get; set; }
        public int? XNonLinearLength15Sef { get; set; }
        public int? XElongation2Sef { get; set; }
        public int? Trapezium2Sef { get; set; }
        public int? XOffset2Sef { get; set; }
        public int? ZOffset2Sef { get; set; }
        public int? SAdjust2Sef { get; set; }
        public int? DiamondShapeAdjust2Sef { get; set; }
        public int? XNonLinearElongation21Sef { get; set; }
        public int? XNonLinearElongation22Sef { get; set; }
        public int? XNonLinearElongation23Sef { get; set; }
        public int? XNonLinearElongation24Sef { get; set; }
        public int? XNonLinearElongation25Sef { get; set; }
        public int? XNonLinearLength21Sef { get; set; }
        public int? XNonLinearLength22Sef { get; set; }
        public int? XNonLinearLength23Sef { get; set; }
        public int? XNonLinearLength24Sef { get; set; }
        public int? XNonLinearLength25Sef { get; set; }
        public int? XShiftFront { get; set; }
        public int? ZShiftFront { get; set; }
        public int? XShiftBack { get; set; }
        public int? ZShiftBack { get; set; }
        public int? Side1Curl { get; set; }
        public int? Side2Curl { get; set; }
        public int? DuplexCurl { get; set; }
        public int? XElongation { get; set; }
        public Coating? Coated { get; set; }
        public string MediaFamily { get; set; }
        public bool? FrontPrintable { get; set; }
        public bool? BackPrintable { get; set; }
        public bool? SuitableForQa { get; set; }
        public bool? FrontSuitableForNfd { get; set; }
        public bool? BackSuitableForNfd { get; set; }
        public string OriginalMediaId { get; set; }
        public string Version { get; set; }
        public int? FixImpFanPressure { get; set; }
        public int? PbSepLefPushDelay { get; set; }
        public int? PbSepLefPushDuration { get; set; }
        public int? PbSepLefPushPressure { get; set; }
        public int? PbSepLefVerticalDelay { get; set; }
        public int? PbSepLefVerticalDuration { get; set; }
        public int? PbSepLefVerticalPressure { get; set; }
        public int? PbSepLefLowerDelay { get; set; }
        public int? PbSepLefLowerDuration { get; set; }
        public int? PbSepLefLowerPressure { get; set; }
        public int? PbSepLefLandingDelay { get; set; }
        public int? PbSepLefLandingDuration { get; set; }
        public int? PbSepLefLandingPressure { get; set; }
        public int? PbSepSefPushDelay { get; set; }
        public int? PbSepSefPushDuration { get; set; }
        public int? PbSepSefPushPressure { get; set; }
        public int? PbSepSefVerticalDelay { get; set; }
        public int? PbSepSefVerticalDuration { get; set; }
        public int? PbSepSefVerticalPressure { get; set; }
        public int? PbSepSefLowerDelay { get; set; }
        public int? PbSepSefLowerDuration { get; set; }
        public int? PbSepSefLowerPressure { get; set; }
        public int? PbSepSefLandingDelay { get; set; }
        public int? PbSepSefLandingDuration { get; set; }
        public int? PbSepSefLandingPressure { get; set; }
        public int? XOffsetLefPass1 { get; set; }
        public int? SOffsetLefPass1 { get; set; }
        public int? ZOffsetLefPass1 { get; set; }
        public int? XOffsetSefPass1 { get; set; }
        public int? SOffsetSefPass1 { get; set; }
        public int? ZOffsetSefPass1 { get; set; }
        public int? XOffsetLefPass2 { get; set; }
        public int? SOffsetLefPass2 { get; set; }
        public int? ZOffsetLefPass2 { get; set; }
        public int? XOffsetSefPass2 { get; set; }
        public int? SOffsetSefPass2 { get; set; }
        public int? ZOffsetSefPass2 { get; set; }
        public NfcDotgain? IpNfcDotgainType { get; set; }
        public int? IpNfcColorSettingStep2corC { get; set; }
        public int? IpNfcColorSettingStep2corM { get; set; }
        public int? IpNfcColorSettingKgwK { get; set; }
        public int? IpNfcColorSettingKgwC { get; set; }
        public int? IpNfcColorSettingKgwM { get; set; }
        public ColorCurve? IpColorCurveType { get; set; }
        public int? IpSideShooterTreshold { get; set; }
        public GroupCurve? IpGroupCurveType { get; set; }
        public int? IpNfcColorSettingStep2corMask { get; set; }
        public int? IpNfcColorSettingStep2corK { get; set; }
        public int? IpNfcColorSettingStep2corCEven { get; set; }
        public int? IpNfcColorSettingStep2corMEven { get; set; }
        public int? IpNfcColorSettingKgwKEven { get; set; }
        public int? IpNfcColorSettingKgwCEven { get; set; }
        public int? IpNfcColorSettingKgwMEven { get; set; }
        public int? IpNfcColorSettingStep2corMaskEven { get; set; }
        public int? IpNfcColorSettingStep2corKEven { get; set; }
        public int? IpSpitModeStrategy { get; set; }
        public int? SentryTriggerLevelPass1 { get; set; }
        public int? SentryTriggerLevelPass2 { get; set; }
        public bool? SentryDisableDuplex { get; set; }
        public Surface9000? Surface9000 { get; set; }
        public CustomShape? Shape { get; set; }
        public int? PickupAir { get; set; }
        public int? Side1TopRegist { get; set; }
        public int? Side1SideRegist { get; set; }
        public int? Side1Hmag { get; set; }
        public int? Side1Vmag { get; set; }
        public int? Side1EndTonerAdj { get; set; }
        public int? Side1EndToner { get; set; }
        public int? Transfer { get; set; }
        public int? Side2TopRegist { get; set; }
        public int? Side2SideRegist { get; set; }
        public int? Side2Hmag { get; set; }
        public int? Side2Vmag { get; set; }
        public int? Side2EndTonerAdj { get; set; }
        public int? Side2EndToner { get; set; }
        public int? Side2Transfer { get; set; }
        public Surfacea388? Surfacea388 { get; set; }
        public int? Type3Id { get; set; }
        public int? PunchHole { get; set; }
        public int? Saddle { get; set; }
        public int? Fold { get; set; }
        public int? SaddleFold { get; set; }
        public int? Gloss { get; set; }
        public bool? SideRegistAuto { get; set; }
        public int? FixSpeed { get; set; }
        public int? FixPressure { get; set; }
        public int? TransferBias { get; set; }
        public bool? TonerQuantity { get; set; }
        public int? ItbCleaningBias { get; set; }
        public int? Loop { get; set; }
        public int? RegistSpeed { get; set; }
        public int? TopBlank { get; set; }
        public int? BottomBlank { get; set; }
        public int? CarrierAir { get; set; }
        public bool? SecondSideOfTwoSidedSheet { get; set; }
        public int? Side1TiltBottom { get; set; }
        public int? Side1TiltLeft { get; set; }
        public int? Side1TiltRight { get; set; }
        public int? Side1TrapezHeight { get; set; }
        public int? Side1TrapezBottom { get; set; }
        public int? Side1TrapezTop { get; set; }
        public int? Side1RangleLength { get; set; }
        public int? Side1RangleBottom { get; set; }
        public int? Side1RangleTop { get; set; }
        public int? Side1EndTonerLevel { get; set; }
        public int? Side1EndTonerValue { get; set; }
        public int? Side1Transfer { get; set; }
        public int? Side2TiltBottom { get; set; }
        public int? Side2TiltLeft { get; set; }
        public int? Side2TiltRight { get; set; }
        public int? Side2TrapezHeight { get; set; }
        public int? Side2TrapezBottom { get; set; }
        public int? Side2TrapezTop { get; set; }
        public int? Side2RangleLength { get; set; }
        public int? Side2RangleBottom { get; set; }
        public int? Side2RangleTop { get; set; }
        public int? Side2EndTonerLevel { get; set; }
        public int? Side2EndTonerValue { get; set; }
        public int? TransferY { get; set; }
        public int? TransferM { get; set; }
        public int? TransferC { get; set; }
        public int? TransferK { get; set; }
        public bool? ReviseScrape { get; set; }
        public int? TiltFrontSide { get; set; }
        public int? TiltBackSide { get; set; }
        public int? TrapezoidFrontSide { get; set; }
        public int? TrapezoidBackSide { get; set; }
        public int? RightAngleFrontSide { get; set; }
        public int? RightAngleBackSide { get; set; }
        public Surfacea394? Surfacea394 { get; set; }
        public bool? Mirror { get; set; }
        public FiberDetection? Grain { get; set; }
        public bool? Side2TopAutoRegist { get; set; }
        public int? PickupAirSeparation { get; set; }
        public int? DuplicateDecurler { get; set; }
        public int? TransferBeltSpeed { get; set; }
        public int? Side1Skew { get; set; }
        public int? Side1TopBiasLevel { get; set; }
        public int? Side1TopBiasValue { get; set; }
        public int? TransferBiasSide2 { get; set; }
        public int? Side2Skew { get; set; }
        public int? Side2TopBiasLevel { get; set; }
        public int? Side2TopBiasValue { get; set; }
        public int? LTransBeltSpd { get; set; }
        public int? LFix1MotorSpd { get; set; }
        public int? LFix2MotorSpd { get; set; }
        public int? LExtMotorSpd { get; set; }
        public int? LBypassMotorSpd { get; set; }

        [XmlIgnore]
        public bool HasMediaFamily => MediaFamily != null;

        internal ProductSpecificParameters Copy()
        {
            return (ProductSpecificParameters)MemberwiseClone();
        }
    }

    public class ProductSpecificPrintModeParameters
    {
        public PrintSpeedVpIseries? PrintSpeed { get; set; }
        public int? MaxNumberOfStamps { get; set; }
        public int? FixDrumTemperature { get; set; }
        public Halftoning? IpHalftoningType { get; set; }
        public int? IpSingleColorCoverageLimitation { get; set; }
        public int? IpTotalCoverageLimitation { get; set; }
        public int? IpPrimerImage { get; set; }
        public int? PuPrintgapMin { get; set; }
        public int? PuPrintgapMax { get; set; }

        internal ProductSpecificPrintModeParameters Copy()
        {
            return (ProductSpecificPrintModeParameters)MemberwiseClone();
        }
    }

    public enum Surface
    {
        Normal,
        Coated1Sided,
        Coated2Sided,
        Recycled,
        Embossed,
        FilmTransparency,
        Label,
        Postcard,
        Vellum,
        Cotton,
        Carbonless
    }

    public enum Surface7000
    {
        Normal,
        Coated1Sided,
        Coated2Sided,
        Recycled,
        Embossed,
        FilmTransparency,
        Label,
        Postcard,
        Vellum,
        Cotton
    }

    public enum Surface9000
    {
        Normal,
        Coated1Sided,
        Coated2Sided,
        Recycled,
        Embossed,
        FilmTransparency,
        Label,
        Postcard,
        Vellum,
        Cotton
    }

    public enum Surfacea388
    {
        Normal,
        Coated1Sided,
        Coated2Sided,
        Recycled,
        Embossed,
        FilmTransparency,
        Label,
        Postcard,
        Vellum,
        Cotton,
        Matte,
        TransparentFilm
    }

    public enum Surfacea394
    {
        Normal,
        Coated1Sided,
        Coated2Sided,
        Recycled,
        Embossed,
        FilmTransparency,
        Label,
        Postcard,
        Vellum,
        Cotton,
        Matte,
        TransparentFilm,
        TranslucentFilm
    }

    public enum Coating
    {
        Uncoated,
        Coated
    }

    public enum FiberDetection
    {
        Off,
        Horizontal,
        Vertical
    }

    public enum CustomShape
    {
        Normal,
        Envelope,
        LetterHead
    }

    public enum Halftoning
    {
        Ds3,
        Ds4
    }

    public enum NfcDotgain
    {
        Uncoated,
        InkjetCoated,
        OffsetCoated,
        Custom
    }

    public enum ColorCurve
    {
        Uncoated,
        InkjetCoated,
        OffsetCoated,
        Linear
    }

    public enum GroupCurve
    {
        Linear,
        Group0,
        Group1,
        Group2,
        Group3,
        Group4,
        Group5,
        Group6,
        Group7,
        Group8
    }

    public enum PrintSpeedVpIseries
    {
        Speed1250,
        Speed833,
        Speed625
    }
}
