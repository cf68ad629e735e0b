using System;
using Antlr4.Runtime.Misc;
using Antlr4.Runtime.Tree;

namespace Bve5_Parsing.MapGrammar.V2Parser.SyntaxDefinitions
{
    /// <summary>
    /// This interface defines a complete generic visitor for a parse tree produced
    /// by <see cref="MapGrammarV2Parser"/>.
    /// </summary>
    /// <typeparam name="Result">The return type of the visit operation.</typeparam>
    [System.CodeDom.Compiler.GeneratedCode("ANTLR", "4.6.6")]
    [System.CLSCompliant(false)]
    public interface IMapGrammarV2ParserVisitor<Result> : IParseTreeVisitor<Result> {
        /// <summary>
        /// Visit a parse tree produced by the <c>structureState</c>
        /// labeled alternative in <see cref="MapGrammarV2Parser.stateExpr"/>.
        /// </summary>
        /// <param name="context">The parse tree.</param>
        /// <return>The visitor result.</return>
        Result VisitStructureState([NotNull] MapGrammarV2Parser.StructureStateContext context);
        /// <summary>
        /// Visit a parse tree produced by the <c>cabilluminanceState</c>
        /// labeled alternative in <see cref="MapGrammarV2Parser.stateExpr"/>.
        /// </summary>
        /// <param name="context">The parse tree.</param>
        /// <return>The visitor result.</return>
        Result VisitCabilluminanceState([NotNull] MapGrammarV2Parser.CabilluminanceStateContext context);
        /// <summary>
        /// Visit a parse tree produced by the <c>stationState</c>
        /// labeled alternative in <see cref="MapGrammarV2Parser.stateExpr"/>.
        /// </summary>
        /// <param name="context">The parse tree.</param>
        /// <return>The visitor result.</return>
        Result VisitStationState([NotNull] MapGrammarV2Parser.StationStateContext context);
        /// <summary>
        /// Visit a parse tree produced by the <c>speedlimitState</c>
        /// labeled alternative in <see cref="MapGrammarV2Parser.stateExpr"/>.
        /// </summary>
        /// <param name="context">The parse tree.</param>
        /// <return>The visitor result.</return>
        Result VisitSpeedlimitState([NotNull] MapGrammarV2Parser.SpeedlimitStateContext context);
        /// <summary>
        /// Visit a parse tree produced by the <c>legacyState</c>
        /// labeled alternative in <see cref="MapGrammarV2Parser.stateExpr"/>.
        /// </summary>
        /// <param name="context">The parse tree.</param>
        /// <return>The visitor result.</return>
        Result VisitLegacyState([NotNull] MapGrammarV2Parser.LegacyStateContext context);
        /// <summary>
        /// Visit a parse tree produced by the <c>trainState</c>
        /// labeled alternative in <see cref="MapGrammarV2Parser.stateExpr"/>.
        /// </summary>
        /// <param name="context">The parse tree.</param>
        /// <return>The visitor result.</return>
        Result VisitTrainState([NotNull] MapGrammarV2Parser.TrainStateContext context);
        /// <summary>
        /// Visit a parse tree produced by the <c>curveState</c>
        /// labeled alternative in <see cref="MapGrammarV2Parser.stateExpr"/>.
        /// </summary>
        /// <param name="context">The parse tree.</param>
        /// <return>The visitor result.</return>
        Result VisitCurveState([NotNull] MapGrammarV2Parser.CurveStateContext context);
        /// <summary>
        /// Visit a parse tree produced by the <c>backgroundState</c>
        /// labeled alternative in <see cref="MapGrammarV2Parser.stateExpr"/>.
        /// </summary>
        /// <param name="context">The parse tree.</param>
        /// <return>The visitor result.</return>
        Result VisitBackgroundState([NotNull] MapGrammarV2Parser.BackgroundStateContext context);
        /// <summary>
        /// Visit a parse tree produced by the <c>rollingnoiseState</c>
        /// labeled alternative in <see cref="MapGrammarV2Parser.stateExpr"/>.
        /// </summary>
        /// <param name="context">The parse tree.</param>
        /// <return>The visitor result.</return>
        Result VisitRollingnoiseState([NotNull] MapGrammarV2Parser.RollingnoiseStateContext context);
        /// <summary>
        /// Visit a parse tree produced by the <c>fogState</c>
        /// labeled alternative in <see cref="MapGrammarV2Parser.stateExpr"/>.
        /// </summary>
        /// <param name="context">The parse tree.</param>
        /// <return>The visitor result.</return>
        Result VisitFogState([NotNull] MapGrammarV2Parser.FogStateContext context);
        /// <summary>
        /// Visit a parse tree produced by the <c>includeState</c>
        /// labeled alternative in <see cref="MapGrammarV2Parser.stateExpr"/>.
        /// </summary>
        /// <param name="context">The parse tree.</param>
        /// <return>The visitor result.</return>
        Result VisitIncludeState([NotNull] MapGrammarV2Parser.IncludeStateContext context);
        /// <summary>
        /// Visit a parse tree produced by the <c>pretrainState</c>
        /// labeled alternative in <see cref="MapGrammarV2Parser.stateExpr"/>.
        /// </summary>
        /// <param name="context">The parse tree.</param>
        /// <return>The visitor result.</return>
        Result VisitPretrainState([NotNull] MapGrammarV2Parser.PretrainStateContext context);
        /// <summary>
        /// Visit a parse tree produced by the <c>adhesionState</c>
        /// labeled alternative in <see cref="MapGrammarV2Parser.stateExpr"/>.
        /// </summary>
        /// <param name="context">The parse tree.</param>
        /// <return>The visitor result.</return>
        Result VisitAdhesionState([NotNull] MapGrammarV2Parser.AdhesionStateContext context);
        /// <summary>
        /// Visit a parse tree produced by the <c>drawdistanceState</c>
        /// labeled alternative in <see cref="MapGrammarV2Parser.stateExpr"/>.
        /// </summary>
        /// <param name="context">The parse tree.</param>
        /// <return>The visitor result.</return>
        Result VisitDrawdistanceState([NotNull] MapGrammarV2Parser.DrawdistanceStateContext context);
        /// <summary>
        /// Visit a parse tree produced by the <c>irregularityState</c>
        /// labeled alternative in <see cref="MapGrammarV2Parser.stateExpr"/>.
        /// </summary>
        /// <param name="context">The parse tree.</param>
        /// <return>The visitor result.</return>
        Result VisitIrregularityState([NotNull] MapGrammarV2Parser.IrregularityStateContext context);
        /// <summary>
        /// Visit a parse tree produced by the <c>soundState</c>
        /// labeled alternative in <see cref="MapGrammarV2Parser.stateExpr"/>.
        /// </summary>
        /// <param name="context">The parse tree.</param>
        /// <return>The visitor result.</return>
        Result VisitSoundState([NotNull] MapGrammarV2Parser.SoundStateContext context);
        /// <summary>
        /// Visit a parse tree produced by the <c>sectionState</c>
        /// labeled alternative in <see cref="MapGrammarV2Parser.stateExpr"/>.
        /// </summary>
        /// <param name="context">The parse tree.</param>
        /// <return>The visitor result.</return>
        Result VisitSectionState([NotNull] MapGrammarV2Parser.SectionStateContext context);
        /// <summary>
        /// Visit a parse tree produced by the <c>lightState</c>
        /// labeled alternative in <see cref="MapGrammarV2Parser.stateExpr"/>.
        /// </summary>
        /// <param name="context">The parse tree.</param>
        /// <return>The visitor result.</return>
        Result VisitLightState([NotNull] MapGrammarV2Parser.LightStateContext context);
        /// <summary>
        /// Visit a parse tree produced by the <c>beaconState</c>
        /// labeled alternative in <see cref="MapGrammarV2Parser.stateExpr"/>.
        /// </summary>
        /// <param name="context">The parse tree.</param>
        /// <return>The visitor result.</return>
        Result VisitBeaconState([NotNull] MapGrammarV2Parser.BeaconStateContext context);
        /// <summary>
        /// Visit a parse tree produced by the <c>flangenoiseState</c>
        /// labeled alternative in <see cref="MapGrammarV2Parser.stateExpr"/>.
        /// </summary>
        /// <param name="context">The parse tree.</param>
        /// <return>The visitor result.</return>
        Result VisitFlangenoiseState([NotNull] MapGrammarV2Parser.FlangenoiseStateContext context);
        /// <summary>
        /// Visit a parse tree produced by the <c>distState</c>
        /// labeled alternative in <see cref="MapGrammarV2Parser.stateExpr"/>.
        /// </summary>
        /// <param name="context">The parse tree.</param>
        /// <return>The visitor result.</return>
        Result VisitDistState([NotNull] MapGrammarV2Parser.DistStateContext context);
        /// <summary>
        /// Visit a parse tree produced by the <c>varAssignState</c>
        /// labeled alternative in <see cref="MapGrammarV2Parser.stateExpr"/>.
        /// </summary>
        /// <param name="context">The parse tree.</param>
        /// <return>The visitor result.</return>
        Result VisitVarAssignState([NotNull] MapGrammarV2Parser.VarAssignStateContext context);
        /// <summary>
        /// Visit a parse tree produced by the <c>repeaterState</c>
        /// labeled alternative in <see cref="MapGrammarV2Parser.stateExpr"/>.
        /// </summary>
        /// <param name="context">The parse tree.</param>
        /// <return>The visitor result.</return>
        Result VisitRepeaterState([NotNull] MapGrammarV2Parser.RepeaterStateContext context);
        /// <summary>
        /// Visit a parse tree produced by the <c>gradientState</c>
        /// labeled alternative in <see cref="MapGrammarV2Parser.stateExpr"/>.
        /// </summary>
        /// <param name="context">The parse tree.</param>
        /// <return>The visitor result.</return>
        Result VisitGradientState([NotNull] MapGrammarV2Parser.GradientStateContext context);
        /// <summary>
        /// Visit a parse tree produced by the <c>signalState</c>
        /// labeled alternative in <see cref="MapGrammarV2Parser.stateExpr"/>.
        /// </summary>
        /// <param name="context">The parse tree.</param>
        /// <return>The visitor result.</return>
        Result VisitSignalState([NotNull] MapGrammarV2Parser.SignalStateContext context);
        /// <summary>
        /// Visit a parse tree produced by the <c>jointnoiseState</c>
        /// labeled alternative in <see cref="MapGrammarV2Parser.stateExpr"/>.
        /// </summary>
        /// <param name="context">The parse tree.</param>
        /// <return>The visitor result.</return>
        Result VisitJointnoiseState([NotNull] MapGrammarV2Parser.JointnoiseStateContext context);
        /// <summary>
        /// Visit a parse tree produced by the <c>gaugeState</c>
        /// labeled alternative in <see cref="MapGrammarV2Parser.stateExpr"/>.
        /// </summary>
        /// <param name="context">The parse tree.</param>
        /// <return>The visitor result.</return>
        Result VisitGaugeState([NotNull] MapGrammarV2Parser.GaugeStateContext context);
        /// <summary>
        /// Visit a parse tree produced by the <c>trackState</c>
        /// labeled alternative in <see cref="MapGrammarV2Parser.stateExpr"/>.
        /// </summary>
        /// <param name="context">The parse tree.</param>
        /// <return>The visitor result.</return>
        Result VisitTrackState([NotNull] MapGrammarV2Parser.TrackStateContext context);
        /// <summary>
        /// Visit a parse tree produced by the <c>sound3dState</c>
        /// labeled alternative in <see cref="MapGrammarV2Parser.stateExpr"/>.
        /// </summary>
        /// <param name="context">The parse tree.</param>
        /// <return>The visitor result.</return>
        Result VisitSound3dState([NotNull] MapGrammarV2Parser.Sound3dStateContext context);
        /// <summary>
        /// Visit a parse tree produced by the <c>randExpr</c>
        /// labeled alternative in <see cref="MapGrammarV2Parser.exprExpr"/>.
        /// </summary>
        /// <param name="context">The parse tree.</param>
        /// <return>The visitor result.</return>
        Result VisitRandExpr([NotNull] MapGrammarV2Parser.RandExprContext context);
        /// <summary>
        /// Visit a parse tree produced by the <c>sinExpr</c>
        /// labeled alternative in <see cref="MapGrammarV2Parser.exprExpr"/>.
        /// </summary>
        /// <param name="context">The parse tree.</param>
        /// <return>The visitor result.</return>
        Result VisitSinExpr([NotNull] MapGrammarV2Parser.SinExprContext context);
        /// <summary>
        /// Visit a parse tree produced by the <c>sqrtExpr</c>
        /// labeled alternative in <see cref="MapGrammarV2Parser.exprExpr"/>.
        /// </summary>
        /// <param name="context">The parse tree.</param>
        /// <return>The visitor result.</return>
        Result VisitSqrtExpr([NotNull] MapGrammarV2Parser.SqrtExprContext context);
        /// <summary>
        /// Visit a parse tree produced by the <c>numberExpr</c>
        /// labeled alternative in <see cref="MapGrammarV2Parser.exprExpr"/>.
        /// </summary>
        /// <param name="context">The parse tree.</param>
        /// <return>The visitor result.</return>
        Result VisitNumberExpr([NotNull] MapGrammarV2Parser.NumberExprContext context);
        /// <summary>
        /// Visit a parse tree produced by the <c>floorExpr</c>
        /// labeled alternative in <see cref="MapGrammarV2Parser.exprExpr"/>.
        /// </summary>
        /// <param name="context">The parse tree.</param>
        /// <return>The visitor result.</return>
        Result VisitFloorExpr([NotNull] MapGrammarV2Parser.FloorExprContext context);
        /// <summary>
        /// Visit a parse tree produced by the <c>absExpr</c>
        /// labeled alternative in <see cref="MapGrammarV2Parser.exprExpr"/>.
        /// </summary>
        /// <param name="context">The parse tree.</param>
        /// <return>The visitor result.</return>
        Result VisitAbsExpr([NotNull] MapGrammarV2Parser.AbsExprContext context);
        /// <summary>
        /// Visit a parse tree produced by the <c>parensExpr</c>
        /// labeled alternative in <see cref="MapGrammarV2Parser.exprExpr"/>.
        /// </summary>
        /// <param name="context">The parse tree.</param>
        /// <return>The visitor result.</return>
        Result VisitParensExpr([NotNull] MapGrammarV2Parser.ParensExprContext context);
        /// <summary>
        /// Visit a parse tree produced by the <c>atan2Expr</c>
        /// labeled alternative in <see cref="MapGrammarV2Parser.exprExpr"/>.
        /// </summary>
        /// <param name="context">The parse tree.</param>
        /// <return>The visitor result.</return>
        Result VisitAtan2Expr([NotNull] MapGrammarV2Parser.Atan2ExprContext context);
        /// <summary>
        /// Visit a parse tree produced by the <c>logExpr</c>
        /// labeled alternative in <see cref="MapGrammarV2Parser.exprExpr"/>.
        /// </summary>
        /// <param name="context">The parse tree.</param>
        /// <return>The visitor result.</return>
        Result VisitLogExpr([NotNull] MapGrammarV2Parser.LogExprContext context);
        /// <summary>
        /// Visit a parse tree produced by the <c>stringExpr</c>
        /// labeled alternative in <see cref="MapGrammarV2Parser.exprExpr"/>.
        /// </summary>
        /// <param name="context">The parse tree.</param>
        /// <return>The visitor result.</return>
        Result VisitStringExpr([NotNull] MapGrammarV2Parser.StringExprContext context);
        /// <summary>
        /// Visit a parse tree produced by the <c>varExpr</c>
        /// labeled alternative in <see cref="MapGrammarV2Parser.exprExpr"/>.
        /// </summary>
        /// <param name="context">The parse tree.</param>
        /// <return>The visitor result.</return>
        Result VisitVarExpr([NotNull] MapGrammarV2Parser.VarExprContext context);
        /// <summary>
        /// Visit a parse tree produced by the <c>infixExpr</c>
        /// labeled alternative in <see cref="MapGrammarV2Parser.exprExpr"/>.
        /// </summary>
        /// <param name="context">The parse tree.</param>
        /// <return>The visitor result.</return>
        Result VisitInfixExpr([NotNull] MapGrammarV2Parser.InfixExprContext context);
        /// <summary>
        /// Visit a parse tree produced by the <c>unaryExpr</c>
        /// labeled alternative in <see cref="MapGrammarV2Parser.exprExpr"/>.
        /// </summary>
        /// <param name="context">The parse tree.</param>
        /// <return>The visitor result.</return>
        Result VisitUnaryExpr([NotNull] MapGrammarV2Parser.UnaryExprContext context);
        /// <summary>
        /// Visit a parse tree produced by the <c>ceilExpr</c>
        /// labeled alternative in <see cref="MapGrammarV2Parser.exprExpr"/>.
        /// </summary>
        /// <param name="context">The parse tree.</param>
        /// <return>The visitor result.</return>
        Result VisitCeilExpr([NotNull] MapGrammarV2Parser.CeilExprContext context);
        /// <summary>
        /// Visit a parse tree produced by the <c>cosExpr</c>
        /// labeled alternative in <see cref="MapGrammarV2Parser.exprExpr"/>.
        /// </summary>
        /// <param name="context">The parse tree.</param>
        /// <return>The visitor result.</return>
        Result VisitCosExpr([NotNull] MapGrammarV2Parser.CosExprContext context);
        /// <summary>
        /// Visit a parse tree produced by the <c>expExpr</c>
        /// labeled alternative in <see cref="MapGrammarV2Parser.exprExpr"/>.
        /// </summary>
        /// <param name="context">The parse tree.</param>
        /// <return>The visitor result.</return>
        Result VisitExpExpr([NotNull] MapGrammarV2Parser.ExpExprContext context);
        /// <summary>
        /// Visit a parse tree produced by the <c>distanceExpr</c>
        /// labeled alternative in <see cref="MapGrammarV2Parser.exprExpr"/>.
        /// </summary>
        /// <param name="context">The parse tree.</param>
        /// <return>The visitor result.</return>
        Result VisitDistanceExpr([NotNull] MapGrammarV2Parser.DistanceExprContext context);
        /// <summary>
        /// Visit a parse tree produced by the <c>powExpr</c>
        /// labeled alternative in <see cref="MapGrammarV2Parser.exprExpr"/>.
        /// </summary>
        /// <param name="context">The parse tree.</param>
        /// <return>The visitor result.</return>
        Result VisitPowExpr([NotNull] MapGrammarV2Parser.PowExprContext context);
        /// <summary>
        /// Visit a parse tree produced by <see cref="MapGrammarV2Parser.root"/>.
        /// </summary>
        /// <param name="context">The parse tree.</param>
        /// <return>The visitor result.</return>
        Result VisitRoot([NotNull] MapGrammarV2Parser.RootContext context);
        /// <summary>
        /// Visit a parse tree produced by <see cref="MapGrammarV2Parser.statement"/>.
        /// </summary>
        /// <param name="context">The parse tree.</param>
        /// <return>The visitor result.</return>
        Result VisitStatement([NotNull] MapGrammarV2Parser.StatementContext context);
        /// <summary>
        /// Visit a parse tree produced by <see cref="MapGrammarV2Parser.distance"/>.
        /// </summary>
        /// <param name="context">The parse tree.</param>
        /// <return>The visitor result.</return>
        Result VisitDistance([NotNull] MapGrammarV2Parser.DistanceContext context);
        /// <summary>
        /// Visit a parse tree produced by <see cref="MapGrammarV2Parser.varAssign"/>.
        /// </summary>
        /// <param name="context">The parse tree.</param>
        /// <return>The visitor result.</return>
        Result VisitVarAssign([NotNull] MapGrammarV2Parser.VarAssignContext context);
        /// <summary>
        /// Visit a parse tree produced by <see cref="MapGrammarV2Parser.include"/>.
        /// </summary>
        /// <param name="context">The parse tree.</param>
        /// <return>The visitor result.</return>
        Result VisitInclude([NotNull] MapGrammarV2Parser.IncludeContext context);
        /// <summary>
        /// Visit a parse tree produced by <see cref="MapGrammarV2Parser.gauge"/>.
        /// </summary>
        /// <param name="context">The parse tree.</param>
        /// <return>The visitor result.</return>
        Result VisitGauge([NotNull] MapGrammarV2Parser.GaugeContext context);
        /// <summary>
        /// Visit a parse tree produced by <see cref="MapGrammarV2Parser.curve"/>.
        /// </summary>
        /// <param name="context">The parse tree.</param>
        /// <return>The visitor result.</return>
        Result VisitCurve([NotNull] MapGrammarV2Parser.CurveContext context);
        /// <summary>
        /// Visit a parse tree produced by <see cref="MapGrammarV2Parser.gradient"/>.
        /// </summary>
        /// <param name="context">The parse tree.</param>
        /// <return>The visitor result.</return>
        Result VisitGradient([NotNull] MapGrammarV2Parser.GradientContext context);
        /// <summary>
        /// Visit a parse tree produced by <see cref="MapGrammarV2Parser.track"/>.
        /// </summary>
        /// <param name="context">The parse tree.</param>
        /// <return>The visitor result.</return>
        Result VisitTrack([NotNull] MapGrammarV2Parser.TrackContext context);
        /// <summary>
        /// Visit a parse tree produced by <see cref="MapGrammarV2Parser.structure"/>.
        /// </summary>
        /// <param name="context">The parse tree.</param>
        /// <return>The visitor result.</return>
        Result VisitStructure([NotNull] MapGrammarV2Parser.StructureContext context);
        /// <summary>
        /// Visit a parse tree produced by <see cref="MapGrammarV2Parser.repeater"/>.
        /// </summary>
        /// <param name="context">The parse tree.</param>
        /// <return>The visitor result.</return>
        Result VisitRepeater([NotNull] MapGrammarV2Parser.RepeaterContext context);
        /// <summary>
        /// Visit a parse tree produced by <see cref="MapGrammarV2Parser.background"/>.
        /// </summary>
        /// <param name="context">The parse tree.</param>
        /// <return>The visitor result.</return>
        Result VisitBackground([NotNull] MapGrammarV2Parser.BackgroundContext context);
        /// <summary>
        /// Visit a parse tree produced by <see cref="MapGrammarV2Parser.station"/>.
        /// </summary>
        /// <param name="context">The parse tree.</param>
        /// <return>The visitor result.</return>
        Result VisitStation([NotNull] MapGrammarV2Parser.StationContext context);
        /// <summary>
        /// Visit a parse tree produced by <see cref="MapGrammarV2Parser.section"/>.
        /// </summary>
        /// <param name="context">The parse tree.</param>
        /// <return>The visitor result.</return>
        Result VisitSection([NotNull] MapGrammarV2Parser.SectionContext context);
        /// <summary>
        /// Visit a parse tree produced by <see cref="MapGrammarV2Parser.signal"/>.
        /// </summary>
        /// <param name="context">The parse tree.</param>
        /// <return>The visitor result.</return>
        Result VisitSignal([NotNull] MapGrammarV2Parser.SignalContext context);
        /// <summary>
        /// Visit a parse tree produced by <see cref="MapGrammarV2Parser.beacon"/>.
        /// </summary>
        /// <param name="context">The parse tree.</param>
        /// <return>The visitor result.</return>
        Result VisitBeacon([NotNull] MapGrammarV2Parser.BeaconContext context);
        /// <summary>
        /// Visit a parse tree produced by <see cref="MapGrammarV2Parser.speedlimit"/>.
        /// </summary>
        /// <param name="context">The parse tree.</param>
        /// <return>The visitor result.</return>
        Result VisitSpeedlimit([NotNull] MapGrammarV2Parser.SpeedlimitContext context);
        /// <summary>
        /// Visit a parse tree produced by <see cref="MapGrammarV2Parser.pretrain"/>.
        /// </summary>
        /// <param name="context">The parse tree.</param>
        /// <return>The visitor result.</return>
        Result VisitPretrain([NotNull] MapGrammarV2Parser.PretrainContext context);
        /// <summary>
        /// Visit a parse tree produced by <see cref="MapGrammarV2Parser.light"/>.
        /// </summary>
        /// <param name="context">The parse tree.</param>
        /// <return>The visitor result.</return>
        Result VisitLight([NotNull] MapGrammarV2Parser.LightContext context);
        /// <summary>
        /// Visit a parse tree produced by <see cref="MapGrammarV2Parser.fog"/>.
        /// </summary>
        /// <param name="context">The parse tree.</param>
        /// <return>The visitor result.</return>
        Result VisitFog([NotNull] MapGrammarV2Parser.FogContext context);
        /// <summary>
        /// Visit a parse tree produced by <see cref="MapGrammarV2Parser.drawdistance"/>.
        /// </summary>
        /// <param name="context">The parse tree.</param>
        /// <return>The visitor result.</return>
        Result VisitDrawdistance([NotNull] MapGrammarV2Parser.DrawdistanceContext context);
        /// <summary>
        /// Visit a parse tree produced by <see cref="MapGrammarV2Parser.cabilluminance"/>.
        /// </summary>
        /// <param name="context">The parse tree.</param>
        /// <return>The visitor result.</return>
        Result VisitCabilluminance([NotNull] MapGrammarV2Parser.CabilluminanceContext context);
        /// <summary>
        /// Visit a parse tree produced by <see cref="MapGrammarV2Parser.irregularity"/>.
        /// </summary>
        /// <param name="context">The parse tree.</param>
        /// <return>The visitor result.</return>
        Result VisitIrregularity([NotNull] MapGrammarV2Parser.IrregularityContext context);
        /// <summary>
        /// Visit a parse tree produced by <see cref="MapGrammarV2Parser.adhesion"/>.
        /// </summary>
        /// <param name="context">The parse tree.</param>
        /// <return>The visitor result.</return>
        Result VisitAdhesion([NotNull] MapGrammarV2Parser.AdhesionContext context);
        /// <summary>
        /// Visit a parse tree produced by <see cref="MapGrammarV2Parser.sound"/>.
        /// </summary>
        /// <param name="context">The parse tree.</param>
        /// <return>The visitor result.</return>
        Result VisitSound([NotNull] MapGrammarV2Parser.SoundContext context);
        /// <summary>
        /// Visit a parse tree produced by <see cref="MapGrammarV2Parser.sound3d"/>.
        /// </summary>
        /// <param name="context">The parse tree.</param>
        /// <return>The visitor result.</return>
        Result VisitSound3d([NotNull] MapGrammarV2Parser.Sound3dContext context);
        /// <summary>
        /// Visit a parse tree produced by <see cref="MapGrammarV2Parser.rollingnoise"/>.
        /// </summary>
        /// <param name="context">The parse tree.</param>
        /// <return>The visitor result.</return>
        Result VisitRollingnoise([NotNull] MapGrammarV2Parser.RollingnoiseContext context);
        /// <summary>
        /// Visit a parse tree produced by <see cref="MapGrammarV2Parser.flangenoise"/>.
        /// </summary>
        /// <param name="context">The parse tree.</param>
        /// <return>The visitor result.</return>
        Result VisitFlangenoise([NotNull] MapGrammarV2Parser.FlangenoiseContext context);
        /// <summary>
        /// Visit a parse tree produced by <see cref="MapGrammarV2Parser.jointnoise"/>.
        /// </summary>
        /// <param name="context">The parse tree.</param>
        /// <return>The visitor result.</return>
        Result VisitJointnoise([NotNull] MapGrammarV2Parser.JointnoiseContext context);
        /// <summary>
        /// Visit a parse tree produced by <see cref="MapGrammarV2Parser.train"/>.
        /// </summary>
        /// <param name="context">The parse tree.</param>
        /// <return>The visitor result.</return>
        Result VisitTrain([NotNull] MapGrammarV2Parser.TrainContext context);
        /// <summary>
        /// Visit a parse tree produced by <see cref="MapGrammarV2Parser.legacy"/>.
        /// </summary>
        /// <param name="context">The parse tree.</param>
        /// <return>The visitor result.</return>
        Result VisitLegacy([NotNull] MapGrammarV2Parser.LegacyContext context);
        /// <summary>
        /// Visit a parse tree produced by <see cref="MapGrammarV2Parser.exprArgs"/>.
        /// </summary>
        /// <param name="context">The parse tree.</param>
        /// <return>The visitor result.</return>
        Result VisitExprArgs([NotNull] MapGrammarV2Parser.ExprArgsContext context);
        /// <summary>
        /// Visit a parse tree produced by <see cref="MapGrammarV2Parser.nullableExpr"/>.
        /// </summary>
        /// <param name="context">The parse tree.</param>
        /// <return>The visitor result.</return>
        Result VisitNullableExpr([NotNull] MapGrammarV2Parser.NullableExprContext context);
        /// <summary>
        /// Visit a parse tree produced by <see cref="MapGrammarV2Parser.expr"/>.
        /// </summary>
        /// <param name="context">The parse tree.</param>
        /// <return>The visitor result.</return>
        Result VisitExpr([NotNull] MapGrammarV2Parser.ExprContext context);
        /// <summary>
        /// Visit a parse tree produced by <see cref="MapGrammarV2Parser.var"/>.
        /// </summary>
        /// <param name="context">The parse tree.</param>
        /// <return>The visitor result.</return>
        Result VisitVar([NotNull] MapGrammarV2Parser.VarContext context);
        /// <summary>
        /// Visit a parse tree produced by <see cref="MapGrammarV2Parser.string"/>.
        /// </summary>
        /// <param name="context">The parse tree.</param>
        /// <return>The visitor result.</return>
        Result VisitString([NotNull] MapGrammarV2Parser.StringContext context);
        /// <summary>
        /// Visit a parse tree produced by <see cref="MapGrammarV2Parser.string_text"/>.
        /// </summary>
        /// <param name="context">The parse tree.</param>
        /// <return>The visitor result.</return>
        Result VisitString_text([NotNull] MapGrammarV2Parser.String_textContext context);
    }
}
