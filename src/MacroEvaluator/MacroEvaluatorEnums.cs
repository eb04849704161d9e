/*
 * Defines the shared enumerations for the macro evaluator, covering element kinds, expression and
 * function kinds, placement methods, editable field IDs, units, segment kinds, evaluation states
 * and drawing options. Several enums encode groups in their numeric values rather than only
 * listing cases. EElemType builds group values as bitwise ORs of single-bit kinds. EPlacementType
 * and EFieldID split their ranges by hundreds for each object kind. EDrawingFlags packs a page
 * number and option bits into one value.
 */
using System;
using System.Windows.Forms;

using XMLHelper;

namespace MacroEvaluator
{
    public enum EElemType
    {
        Unknown = 0x0000,

        Parameter = 0x0001,
        Variable = 0x0002,

        RefPoint = 0x0010,
        Line = 0x0020,
        Circle = 0x0040,

        /// <summary>
        /// Covers RefPoint, Line and Circle (0x0070) plus bit 0x0080, which no named kind here
        /// uses.
        /// </summary>
        GraphicObject = 0x00F0,

        RealSeg = 0x0100,
        VirtualSeg = 0x0200,

        Segment = 0x0300,

        AnyObject = 0x03F0,         // graphic objects and segments
        /// <summary>
        /// Equals AnyObject | Parameter | Variable, so the attribute bits 0x3000 are not included.
        /// </summary>
        AllDefinition = 0x03F3,     // every element

        AttribDist = 0x1000,
        AttribAng = 0x2000,

        /// <summary>
        /// AttribDist | AttribAng.
        /// </summary>
        Attribute = 0x3000,
    }

    public enum EElemFlags
    {
        None        = 0x0000,
        Highlighted = 0x0001,        
    }

    public enum EInputType
    {
        Empty,
        Integer,
        Float,
        Name,
        Attribute,
        /// <summary>
        /// Invalid is placed apart at 999, while the other members take 0 to 4 in declaration
        /// order.
        /// </summary>
        Invalid = 999
    }

    public enum EExpressionType
    {     
        Unknown,
        Generic,
        Operator,
        Variable,
        Number,
        Function,
        NPFunction   
    }

    public enum EFunction
    {
        /// <summary>
        /// Being 0, Unknown is what a default-initialized EFunction holds.
        /// </summary>
        Unknown = 0,

        NEG,
        MUL,
        DIV,
        ADD,
        SUB,
        ABS,
        SQR,
        SQRT,
        LOG,
        LN,
        SIN,
        COS,
        TAN,
        COTG,
        ARCSIN,
        ARCCOS,
        ARCTAN
    }

    /// <summary>
    /// Values are grouped by the object being placed: under 100 for reference points, 100s for
    /// lines and 200s for circles.
    /// </summary>
    public enum EPlacementType
    {
        Unknown = 0,

        RefPtCoord = 1,
        RefPtCarthOfs = 2,
        RefPtPolarOfs = 3,
        RefPtLineLine = 4,
        RefPtLineCircle = 5,
        RefPtLinePtDist = 6,
        RefPtCircleCircle = 7,
        RefPtCirclePtArc = 8,

        Line2Pts = 100,
        LinePtAngle = 101,
        LinePtAngleLine = 102,
        LinePtCircle = 103,
        Line2Circles = 104,
        LineDistLine = 105,

        CirclePtRadius = 200,
        CirclePtLine = 201,
        CirclePtCircle = 202,
        Circle2LinesRadius = 203,
        Circle2CirclesRadius = 204,
        CirclePtPt = 205,
        Circle2PtsRadius = 206,
    }

    /// <summary>
    /// Uses the same hundreds grouping as EPlacementType, with 300s added for segments, 900s for
    /// fields shared by all elements and 1001 for segment order.
    /// </summary>
    public enum EFieldID
    {
        Unknown = 0,
        
        RefPtXPos = 1,
        RefPtYPos = 2,
        RefPtBasePtName = 3,
        RefPtXOfs = 4,
        RefPtYOfs = 5,
        RefPtAngleOfs = 6,
        RefPtDistOfs = 8,
        RefPtIntersectLine = 9,
        RefPtIntersectCircle = 10,
        RefPtLineCircIntersectNo = 11,
        RefPtCircCircIntersectNo = 12,
        RefPtBaseDistance = 13,        
        RefPtAngleDistance = 14,        
        RefPtBaseLine = 15,
        RefPtBaseCircle = 16,

        LineXPos = 101,
        LineYPos = 102,
        LineX2Pos = 103,
        LineY2Pos = 104,
        LineRefLine = 105,
        LineAngle = 106,        
        LineTangCircle = 107,
        LineTangCircle2 = 108,
        LineCircleTangNo = 109,
        LineCircCircTangNo = 110,
        LineParLineDist = 111,

        CircleCenterX = 201,
        CircleCenterY = 202,        
        CircleRadius = 203,
        CircleTangLine = 204,
        CircleTangLine2 = 205,
        CircleTangCircle = 206,
        CircleTangCircle2 = 207,
        CircleByCenterCircleTangNo = 208,
        CircleBy2LinesTangNo = 209,
        CircleBy2CirclesTangNo = 210,
        CircleCirclePoint = 211,
        CircleCirclePoint2 = 212,
        CircleBy2PtsPlaceNo = 213,

        SegmentStartPt = 301,
        SegmentEndPt = 302,
        SegmentBaseObject = 303,
        SegmentStartX = 310,
        SegmentStartY = 311,
        SegmentEndX = 312,
        SegmentEndY = 313,
        SegmentLength = 314,
        SegmentAngle = 315,
        SegmentRadius = 316,
        SegmentCenterX = 317,
        SegmentCenterY = 318,
        SegmentStartAngle = 319,
        SegmentEndAngle = 320,

        Name = 901,
        Value = 902,

        SegNameOrder = 1001,
    }

    public enum EValidationResult
    {
        OK,
        InvalidSyntax,
        DuplicitName
    }

    public enum EDimensionType
    {
        Adaptive = -1,

        Unknown = 0,
        Custom = 1
    }

    public enum EUnitType
    {
        /// <summary>
        /// Unknown is -1 here, so a default-initialized EUnitType is None rather than Unknown.
        /// </summary>
        Unknown = -1,

        None = 0, 
        Percents = 1,
        Meters = 2,
        Milimeters = 3,
        Inches = 4,
        Degrees = 5,
        Radians = 6,
    }

    public enum ECompensation
    {
        None,
        Left,
        Right
    }

    public enum ESegmentType
    {
        Unknown,
        Point,
        Point2Point,
        Linear,
        Arc,
        Virtual
    }
    
    public enum EEvaluationStatus
    {
        NotEvaluated,
        InProgress,
        Evaluated,
        Error        
    }

    public enum EDirection
    {
        Unknown = 0,
        Positive = 1,
        Negative = 2
    }

    /// <summary>
    /// The low four bits hold one page number from 1 to 6, not independent bits, and PagesMask
    /// extracts it, e.g. PageSegments | ShowCompensation = 0x0025, and 0x0025 &amp; PagesMask =
    /// 0x0005 = PageSegments.
    /// </summary>
    public enum EDrawingFlags
    {   
        None                = 0x0000, //no flags
        
        PageGeneral         = 0x0001,
        PageParameters      = 0x0002,
        PageExpressions     = 0x0003,
        PageObjects         = 0x0004,
        PageSegments        = 0x0005,
        PageSegOrder        = 0x0006,

        PagesMask           = 0x000F,

        /// <summary>
        /// The display options sit above the page nibble, so they can be combined with any page
        /// value without changing it.
        /// </summary>
        ShowVirtSegs        = 0x0010,
        ShowCompensation    = 0x0020,

        UseLastFlags        = 0x8000,
        
    }

}//MacroEvaluator namespace
