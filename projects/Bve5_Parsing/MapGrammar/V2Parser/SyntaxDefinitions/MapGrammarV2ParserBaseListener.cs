namespace Bve5_Parsing.MapGrammar.V2Parser.SyntaxDefinitions {
using Antlr4.Runtime.Misc;
using IParseTreeListener = Antlr4.Runtime.Tree.IParseTreeListener;
using IToken = Antlr4.Runtime.IToken;
using ParserRuleContext = Antlr4.Runtime.ParserRuleContext;

/// <summary>
/// This class provides an empty implementation of <see cref="IMapGrammarV2ParserListener"/>,
/// which can be extended to create a listener which only needs to handle a subset
/// of the available methods.
/// </summary>
[System.CodeDom.Compiler.GeneratedCode("ANTLR", "4.6.6")]
[System.CLSCompliant(false)]
public class MapGrammarV2ParserBaseListener : IMapGrammarV2ParserListener {
	/// <summary>
	/// Enter a parse tree produced by the <c>structureState</c>
	/// labeled alternative in <see cref="MapGrammarV2Parser.state"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void EnterStructureState([NotNull] MapGrammarV2Parser.StructureStateContext context) { }
	/// <summary>
	/// Exit a parse tree produced by the <c>structureState</c>
	/// labeled alternative in <see cref="MapGrammarV2Parser.state"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void ExitStructureState([NotNull] MapGrammarV2Parser.StructureStateContext context) { }
	/// <summary>
	/// Enter a parse tree produced by the <c>cabilluminanceState</c>
	/// labeled alternative in <see cref="MapGrammarV2Parser.state"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void EnterCabilluminanceState([NotNull] MapGrammarV2Parser.CabilluminanceStateContext context) { }
	/// <summary>
	/// Exit a parse tree produced by the <c>cabilluminanceState</c>
	/// labeled alternative in <see cref="MapGrammarV2Parser.state"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void ExitCabilluminanceState([NotNull] MapGrammarV2Parser.CabilluminanceStateContext context) { }
	/// <summary>
	/// Enter a parse tree produced by the <c>stationState</c>
	/// labeled alternative in <see cref="MapGrammarV2Parser.state"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void EnterStationState([NotNull] MapGrammarV2Parser.StationStateContext context) { }
	/// <summary>
	/// Exit a parse tree produced by the <c>stationState</c>
	/// labeled alternative in <see cref="MapGrammarV2Parser.state"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void ExitStationState([NotNull] MapGrammarV2Parser.StationStateContext context) { }
	/// <summary>
	/// Enter a parse tree produced by the <c>speedlimitState</c>
	/// labeled alternative in <see cref="MapGrammarV2Parser.state"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void EnterSpeedlimitState([NotNull] MapGrammarV2Parser.SpeedlimitStateContext context) { }
	/// <summary>
	/// Exit a parse tree produced by the <c>speedlimitState</c>
	/// labeled alternative in <see cref="MapGrammarV2Parser.state"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void ExitSpeedlimitState([NotNull] MapGrammarV2Parser.SpeedlimitStateContext context) { }
	/// <summary>
	/// Enter a parse tree produced by the <c>legacyState</c>
	/// labeled alternative in <see cref="MapGrammarV2Parser.state"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void EnterLegacyState([NotNull] MapGrammarV2Parser.LegacyStateContext context) { }
	/// <summary>
	/// Exit a parse tree produced by the <c>legacyState</c>
	/// labeled alternative in <see cref="MapGrammarV2Parser.state"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void ExitLegacyState([NotNull] MapGrammarV2Parser.LegacyStateContext context) { }
	/// <summary>
	/// Enter a parse tree produced by the <c>trainState</c>
	/// labeled alternative in <see cref="MapGrammarV2Parser.state"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void EnterTrainState([NotNull] MapGrammarV2Parser.TrainStateContext context) { }
	/// <summary>
	/// Exit a parse tree produced by the <c>trainState</c>
	/// labeled alternative in <see cref="MapGrammarV2Parser.state"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void ExitTrainState([NotNull] MapGrammarV2Parser.TrainStateContext context) { }
	/// <summary>
	/// Enter a parse tree produced by the <c>curveState</c>
	/// labeled alternative in <see cref="MapGrammarV2Parser.state"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void EnterCurveState([NotNull] MapGrammarV2Parser.CurveStateContext context) { }
	/// <summary>
	/// Exit a parse tree produced by the <c>curveState</c>
	/// labeled alternative in <see cref="MapGrammarV2Parser.state"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void ExitCurveState([NotNull] MapGrammarV2Parser.CurveStateContext context) { }
	/// <summary>
	/// Enter a parse tree produced by the <c>backgroundState</c>
	/// labeled alternative in <see cref="MapGrammarV2Parser.state"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void EnterBackgroundState([NotNull] MapGrammarV2Parser.BackgroundStateContext context) { }
	/// <summary>
	/// Exit a parse tree produced by the <c>backgroundState</c>
	/// labeled alternative in <see cref="MapGrammarV2Parser.state"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void ExitBackgroundState([NotNull] MapGrammarV2Parser.BackgroundStateContext context) { }
	/// <summary>
	/// Enter a parse tree produced by the <c>rollingnoiseState</c>
	/// labeled alternative in <see cref="MapGrammarV2Parser.state"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void EnterRollingnoiseState([NotNull] MapGrammarV2Parser.RollingnoiseStateContext context) { }
	/// <summary>
	/// Exit a parse tree produced by the <c>rollingnoiseState</c>
	/// labeled alternative in <see cref="MapGrammarV2Parser.state"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void ExitRollingnoiseState([NotNull] MapGrammarV2Parser.RollingnoiseStateContext context) { }
	/// <summary>
	/// Enter a parse tree produced by the <c>fogState</c>
	/// labeled alternative in <see cref="MapGrammarV2Parser.state"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void EnterFogState([NotNull] MapGrammarV2Parser.FogStateContext context) { }
	/// <summary>
	/// Exit a parse tree produced by the <c>fogState</c>
	/// labeled alternative in <see cref="MapGrammarV2Parser.state"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void ExitFogState([NotNull] MapGrammarV2Parser.FogStateContext context) { }
	/// <summary>
	/// Enter a parse tree produced by the <c>includeState</c>
	/// labeled alternative in <see cref="MapGrammarV2Parser.state"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void EnterIncludeState([NotNull] MapGrammarV2Parser.IncludeStateContext context) { }
	/// <summary>
	/// Exit a parse tree produced by the <c>includeState</c>
	/// labeled alternative in <see cref="MapGrammarV2Parser.state"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void ExitIncludeState([NotNull] MapGrammarV2Parser.IncludeStateContext context) { }
	/// <summary>
	/// Enter a parse tree produced by the <c>pretrainState</c>
	/// labeled alternative in <see cref="MapGrammarV2Parser.state"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void EnterPretrainState([NotNull] MapGrammarV2Parser.PretrainStateContext context) { }
	/// <summary>
	/// Exit a parse tree produced by the <c>pretrainState</c>
	/// labeled alternative in <see cref="MapGrammarV2Parser.state"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void ExitPretrainState([NotNull] MapGrammarV2Parser.PretrainStateContext context) { }
	/// <summary>
	/// Enter a parse tree produced by the <c>adhesionState</c>
	/// labeled alternative in <see cref="MapGrammarV2Parser.state"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void EnterAdhesionState([NotNull] MapGrammarV2Parser.AdhesionStateContext context) { }
	/// <summary>
	/// Exit a parse tree produced by the <c>adhesionState</c>
	/// labeled alternative in <see cref="MapGrammarV2Parser.state"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void ExitAdhesionState([NotNull] MapGrammarV2Parser.AdhesionStateContext context) { }
	/// <summary>
	/// Enter a parse tree produced by the <c>drawdistanceState</c>
	/// labeled alternative in <see cref="MapGrammarV2Parser.state"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void EnterDrawdistanceState([NotNull] MapGrammarV2Parser.DrawdistanceStateContext context) { }
	/// <summary>
	/// Exit a parse tree produced by the <c>drawdistanceState</c>
	/// labeled alternative in <see cref="MapGrammarV2Parser.state"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void ExitDrawdistanceState([NotNull] MapGrammarV2Parser.DrawdistanceStateContext context) { }
	/// <summary>
	/// Enter a parse tree produced by the <c>irregularityState</c>
	/// labeled alternative in <see cref="MapGrammarV2Parser.state"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void EnterIrregularityState([NotNull] MapGrammarV2Parser.IrregularityStateContext context) { }
	/// <summary>
	/// Exit a parse tree produced by the <c>irregularityState</c>
	/// labeled alternative in <see cref="MapGrammarV2Parser.state"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void ExitIrregularityState([NotNull] MapGrammarV2Parser.IrregularityStateContext context) { }
	/// <summary>
	/// Enter a parse tree produced by the <c>soundState</c>
	/// labeled alternative in <see cref="MapGrammarV2Parser.state"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void EnterSoundState([NotNull] MapGrammarV2Parser.SoundStateContext context) { }
	/// <summary>
	/// Exit a parse tree produced by the <c>soundState</c>
	/// labeled alternative in <see cref="MapGrammarV2Parser.state"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void ExitSoundState([NotNull] MapGrammarV2Parser.SoundStateContext context) { }
	/// <summary>
	/// Enter a parse tree produced by the <c>sectionState</c>
	/// labeled alternative in <see cref="MapGrammarV2Parser.state"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void EnterSectionState([NotNull] MapGrammarV2Parser.SectionStateContext context) { }
	/// <summary>
	/// Exit a parse tree produced by the <c>sectionState</c>
	/// labeled alternative in <see cref="MapGrammarV2Parser.state"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void ExitSectionState([NotNull] MapGrammarV2Parser.SectionStateContext context) { }
	/// <summary>
	/// Enter a parse tree produced by the <c>lightState</c>
	/// labeled alternative in <see cref="MapGrammarV2Parser.state"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void EnterLightState([NotNull] MapGrammarV2Parser.LightStateContext context) { }
	/// <summary>
	/// Exit a parse tree produced by the <c>lightState</c>
	/// labeled alternative in <see cref="MapGrammarV2Parser.state"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void ExitLightState([NotNull] MapGrammarV2Parser.LightStateContext context) { }
	/// <summary>
	/// Enter a parse tree produced by the <c>beaconState</c>
	/// labeled alternative in <see cref="MapGrammarV2Parser.state"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void EnterBeaconState([NotNull] MapGrammarV2Parser.BeaconStateContext context) { }
	/// <summary>
	/// Exit a parse tree produced by the <c>beaconState</c>
	/// labeled alternative in <see cref="MapGrammarV2Parser.state"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void ExitBeaconState([NotNull] MapGrammarV2Parser.BeaconStateContext context) { }
	/// <summary>
	/// Enter a parse tree produced by the <c>flangenoiseState</c>
	/// labeled alternative in <see cref="MapGrammarV2Parser.state"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void EnterFlangenoiseState([NotNull] MapGrammarV2Parser.FlangenoiseStateContext context) { }
	/// <summary>
	/// Exit a parse tree produced by the <c>flangenoiseState</c>
	/// labeled alternative in <see cref="MapGrammarV2Parser.state"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void ExitFlangenoiseState([NotNull] MapGrammarV2Parser.FlangenoiseStateContext context) { }
	/// <summary>
	/// Enter a parse tree produced by the <c>distState</c>
	/// labeled alternative in <see cref="MapGrammarV2Parser.state"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void EnterDistState([NotNull] MapGrammarV2Parser.DistStateContext context) { }
	/// <summary>
	/// Exit a parse tree produced by the <c>distState</c>
	/// labeled alternative in <see cref="MapGrammarV2Parser.state"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void ExitDistState([NotNull] MapGrammarV2Parser.DistStateContext context) { }
	/// <summary>
	/// Enter a parse tree produced by the <c>varAssignState</c>
	/// labeled alternative in <see cref="MapGrammarV2Parser.state"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void EnterVarAssignState([NotNull] MapGrammarV2Parser.VarAssignStateContext context) { }
	/// <summary>
	/// Exit a parse tree produced by the <c>varAssignState</c>
	/// labeled alternative in <see cref="MapGrammarV2Parser.state"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void ExitVarAssignState([NotNull] MapGrammarV2Parser.VarAssignStateContext context) { }
	/// <summary>
	/// Enter a parse tree produced by the <c>repeaterState</c>
	/// labeled alternative in <see cref="MapGrammarV2Parser.state"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void EnterRepeaterState([NotNull] MapGrammarV2Parser.RepeaterStateContext context) { }
	/// <summary>
	/// Exit a parse tree produced by the <c>repeaterState</c>
	/// labeled alternative in <see cref="MapGrammarV2Parser.state"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void ExitRepeaterState([NotNull] MapGrammarV2Parser.RepeaterStateContext context) { }
	/// <summary>
	/// Enter a parse tree produced by the <c>gradientState</c>
	/// labeled alternative in <see cref="MapGrammarV2Parser.state"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void EnterGradientState([NotNull] MapGrammarV2Parser.GradientStateContext context) { }
	/// <summary>
	/// Exit a parse tree produced by the <c>gradientState</c>
	/// labeled alternative in <see cref="MapGrammarV2Parser.state"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void ExitGradientState([NotNull] MapGrammarV2Parser.GradientStateContext context) { }
	/// <summary>
	/// Enter a parse tree produced by the <c>signalState</c>
	/// labeled alternative in <see cref="MapGrammarV2Parser.state"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void EnterSignalState([NotNull] MapGrammarV2Parser.SignalStateContext context) { }
	/// <summary>
	/// Exit a parse tree produced by the <c>signalState</c>
	/// labeled alternative in <see cref="MapGrammarV2Parser.state"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void ExitSignalState([NotNull] MapGrammarV2Parser.SignalStateContext context) { }
	/// <summary>
	/// Enter a parse tree produced by the <c>jointnoiseState</c>
	/// labeled alternative in <see cref="MapGrammarV2Parser.state"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void EnterJointnoiseState([NotNull] MapGrammarV2Parser.JointnoiseStateContext context) { }
	/// <summary>
	/// Exit a parse tree produced by the <c>jointnoiseState</c>
	/// labeled alternative in <see cref="MapGrammarV2Parser.state"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void ExitJointnoiseState([NotNull] MapGrammarV2Parser.JointnoiseStateContext context) { }
	/// <summary>
	/// Enter a parse tree produced by the <c>gaugeState</c>
	/// labeled alternative in <see cref="MapGrammarV2Parser.state"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void EnterGaugeState([NotNull] MapGrammarV2Parser.GaugeStateContext context) { }
	/// <summary>
	/// Exit a parse tree produced by the <c>gaugeState</c>
	/// labeled alternative in <see cref="MapGrammarV2Parser.state"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void ExitGaugeState([NotNull] MapGrammarV2Parser.GaugeStateContext context) { }
	/// <summary>
	/// Enter a parse tree produced by the <c>trackState</c>
	/// labeled alternative in <see cref="MapGrammarV2Parser.state"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void EnterTrackState([NotNull] MapGrammarV2Parser.TrackStateContext context) { }
	/// <summary>
	/// Exit a parse tree produced by the <c>trackState</c>
	/// labeled alternative in <see cref="MapGrammarV2Parser.state"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void ExitTrackState([NotNull] MapGrammarV2Parser.TrackStateContext context) { }
	/// <summary>
	/// Enter a parse tree produced by the <c>sound3dState</c>
	/// labeled alternative in <see cref="MapGrammarV2Parser.state"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void EnterSound3dState([NotNull] MapGrammarV2Parser.Sound3dStateContext context) { }
	/// <summary>
	/// Exit a parse tree produced by the <c>sound3dState</c>
	/// labeled alternative in <see cref="MapGrammarV2Parser.state"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void ExitSound3dState([NotNull] MapGrammarV2Parser.Sound3dStateContext context) { }
	/// <summary>
	/// Enter a parse tree produced by the <c>randExpr</c>
	/// labeled alternative in <see cref="MapGrammarV2Parser.parenExpr"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void EnterRandExpr([NotNull] MapGrammarV2Parser.RandExprContext context) { }
	/// <summary>
	/// Exit a parse tree produced by the <c>randExpr</c>
	/// labeled alternative in <see cref="MapGrammarV2Parser.parenExpr"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void ExitRandExpr([NotNull] MapGrammarV2Parser.RandExprContext context) { }
	/// <summary>
	/// Enter a parse tree produced by the <c>sinExpr</c>
	/// labeled alternative in <see cref="MapGrammarV2Parser.parenExpr"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void EnterSinExpr([NotNull] MapGrammarV2Parser.SinExprContext context) { }
	/// <summary>
	/// Exit a parse tree produced by the <c>sinExpr</c>
	/// labeled alternative in <see cref="MapGrammarV2Parser.parenExpr"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void ExitSinExpr([NotNull] MapGrammarV2Parser.SinExprContext context) { }
	/// <summary>
	/// Enter a parse tree produced by the <c>sqrtExpr</c>
	/// labeled alternative in <see cref="MapGrammarV2Parser.parenExpr"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void EnterSqrtExpr([NotNull] MapGrammarV2Parser.SqrtExprContext context) { }
	/// <summary>
	/// Exit a parse tree produced by the <c>sqrtExpr</c>
	/// labeled alternative in <see cref="MapGrammarV2Parser.parenExpr"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void ExitSqrtExpr([NotNull] MapGrammarV2Parser.SqrtExprContext context) { }
	/// <summary>
	/// Enter a parse tree produced by the <c>numberExpr</c>
	/// labeled alternative in <see cref="MapGrammarV2Parser.parenExpr"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void EnterNumberExpr([NotNull] MapGrammarV2Parser.NumberExprContext context) { }
	/// <summary>
	/// Exit a parse tree produced by the <c>numberExpr</c>
	/// labeled alternative in <see cref="MapGrammarV2Parser.parenExpr"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void ExitNumberExpr([NotNull] MapGrammarV2Parser.NumberExprContext context) { }
	/// <summary>
	/// Enter a parse tree produced by the <c>floorExpr</c>
	/// labeled alternative in <see cref="MapGrammarV2Parser.parenExpr"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void EnterFloorExpr([NotNull] MapGrammarV2Parser.FloorExprContext context) { }
	/// <summary>
	/// Exit a parse tree produced by the <c>floorExpr</c>
	/// labeled alternative in <see cref="MapGrammarV2Parser.parenExpr"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void ExitFloorExpr([NotNull] MapGrammarV2Parser.FloorExprContext context) { }
	/// <summary>
	/// Enter a parse tree produced by the <c>absExpr</c>
	/// labeled alternative in <see cref="MapGrammarV2Parser.parenExpr"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void EnterAbsExpr([NotNull] MapGrammarV2Parser.AbsExprContext context) { }
	/// <summary>
	/// Exit a parse tree produced by the <c>absExpr</c>
	/// labeled alternative in <see cref="MapGrammarV2Parser.parenExpr"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void ExitAbsExpr([NotNull] MapGrammarV2Parser.AbsExprContext context) { }
	/// <summary>
	/// Enter a parse tree produced by the <c>parensExpr</c>
	/// labeled alternative in <see cref="MapGrammarV2Parser.parenExpr"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void EnterParensExpr([NotNull] MapGrammarV2Parser.ParensExprContext context) { }
	/// <summary>
	/// Exit a parse tree produced by the <c>parensExpr</c>
	/// labeled alternative in <see cref="MapGrammarV2Parser.parenExpr"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void ExitParensExpr([NotNull] MapGrammarV2Parser.ParensExprContext context) { }
	/// <summary>
	/// Enter a parse tree produced by the <c>atan2Expr</c>
	/// labeled alternative in <see cref="MapGrammarV2Parser.parenExpr"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void EnterAtan2Expr([NotNull] MapGrammarV2Parser.Atan2ExprContext context) { }
	/// <summary>
	/// Exit a parse tree produced by the <c>atan2Expr</c>
	/// labeled alternative in <see cref="MapGrammarV2Parser.parenExpr"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void ExitAtan2Expr([NotNull] MapGrammarV2Parser.Atan2ExprContext context) { }
	/// <summary>
	/// Enter a parse tree produced by the <c>logExpr</c>
	/// labeled alternative in <see cref="MapGrammarV2Parser.parenExpr"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void EnterLogExpr([NotNull] MapGrammarV2Parser.LogExprContext context) { }
	/// <summary>
	/// Exit a parse tree produced by the <c>logExpr</c>
	/// labeled alternative in <see cref="MapGrammarV2Parser.parenExpr"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void ExitLogExpr([NotNull] MapGrammarV2Parser.LogExprContext context) { }
	/// <summary>
	/// Enter a parse tree produced by the <c>stringExpr</c>
	/// labeled alternative in <see cref="MapGrammarV2Parser.parenExpr"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void EnterStringExpr([NotNull] MapGrammarV2Parser.StringExprContext context) { }
	/// <summary>
	/// Exit a parse tree produced by the <c>stringExpr</c>
	/// labeled alternative in <see cref="MapGrammarV2Parser.parenExpr"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void ExitStringExpr([NotNull] MapGrammarV2Parser.StringExprContext context) { }
	/// <summary>
	/// Enter a parse tree produced by the <c>varExpr</c>
	/// labeled alternative in <see cref="MapGrammarV2Parser.parenExpr"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void EnterVarExpr([NotNull] MapGrammarV2Parser.VarExprContext context) { }
	/// <summary>
	/// Exit a parse tree produced by the <c>varExpr</c>
	/// labeled alternative in <see cref="MapGrammarV2Parser.parenExpr"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void ExitVarExpr([NotNull] MapGrammarV2Parser.VarExprContext context) { }
	/// <summary>
	/// Enter a parse tree produced by the <c>infixExpr</c>
	/// labeled alternative in <see cref="MapGrammarV2Parser.parenExpr"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void EnterInfixExpr([NotNull] MapGrammarV2Parser.InfixExprContext context) { }
	/// <summary>
	/// Exit a parse tree produced by the <c>infixExpr</c>
	/// labeled alternative in <see cref="MapGrammarV2Parser.parenExpr"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void ExitInfixExpr([NotNull] MapGrammarV2Parser.InfixExprContext context) { }
	/// <summary>
	/// Enter a parse tree produced by the <c>unaryExpr</c>
	/// labeled alternative in <see cref="MapGrammarV2Parser.parenExpr"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void EnterUnaryExpr([NotNull] MapGrammarV2Parser.UnaryExprContext context) { }
	/// <summary>
	/// Exit a parse tree produced by the <c>unaryExpr</c>
	/// labeled alternative in <see cref="MapGrammarV2Parser.parenExpr"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void ExitUnaryExpr([NotNull] MapGrammarV2Parser.UnaryExprContext context) { }
	/// <summary>
	/// Enter a parse tree produced by the <c>ceilExpr</c>
	/// labeled alternative in <see cref="MapGrammarV2Parser.parenExpr"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void EnterCeilExpr([NotNull] MapGrammarV2Parser.CeilExprContext context) { }
	/// <summary>
	/// Exit a parse tree produced by the <c>ceilExpr</c>
	/// labeled alternative in <see cref="MapGrammarV2Parser.parenExpr"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void ExitCeilExpr([NotNull] MapGrammarV2Parser.CeilExprContext context) { }
	/// <summary>
	/// Enter a parse tree produced by the <c>cosExpr</c>
	/// labeled alternative in <see cref="MapGrammarV2Parser.parenExpr"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void EnterCosExpr([NotNull] MapGrammarV2Parser.CosExprContext context) { }
	/// <summary>
	/// Exit a parse tree produced by the <c>cosExpr</c>
	/// labeled alternative in <see cref="MapGrammarV2Parser.parenExpr"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void ExitCosExpr([NotNull] MapGrammarV2Parser.CosExprContext context) { }
	/// <summary>
	/// Enter a parse tree produced by the <c>expExpr</c>
	/// labeled alternative in <see cref="MapGrammarV2Parser.parenExpr"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void EnterExpExpr([NotNull] MapGrammarV2Parser.ExpExprContext context) { }
	/// <summary>
	/// Exit a parse tree produced by the <c>expExpr</c>
	/// labeled alternative in <see cref="MapGrammarV2Parser.parenExpr"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void ExitExpExpr([NotNull] MapGrammarV2Parser.ExpExprContext context) { }
	/// <summary>
	/// Enter a parse tree produced by the <c>distanceExpr</c>
	/// labeled alternative in <see cref="MapGrammarV2Parser.parenExpr"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void EnterDistanceExpr([NotNull] MapGrammarV2Parser.DistanceExprContext context) { }
	/// <summary>
	/// Exit a parse tree produced by the <c>distanceExpr</c>
	/// labeled alternative in <see cref="MapGrammarV2Parser.parenExpr"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void ExitDistanceExpr([NotNull] MapGrammarV2Parser.DistanceExprContext context) { }
	/// <summary>
	/// Enter a parse tree produced by the <c>powExpr</c>
	/// labeled alternative in <see cref="MapGrammarV2Parser.parenExpr"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void EnterPowExpr([NotNull] MapGrammarV2Parser.PowExprContext context) { }
	/// <summary>
	/// Exit a parse tree produced by the <c>powExpr</c>
	/// labeled alternative in <see cref="MapGrammarV2Parser.parenExpr"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void ExitPowExpr([NotNull] MapGrammarV2Parser.PowExprContext context) { }
	/// <summary>
	/// Enter a parse tree produced by <see cref="MapGrammarV2Parser.root"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void EnterRoot([NotNull] MapGrammarV2Parser.RootContext context) { }
	/// <summary>
	/// Exit a parse tree produced by <see cref="MapGrammarV2Parser.root"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void ExitRoot([NotNull] MapGrammarV2Parser.RootContext context) { }
	/// <summary>
	/// Enter a parse tree produced by <see cref="MapGrammarV2Parser.statement"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void EnterStatement([NotNull] MapGrammarV2Parser.StatementContext context) { }
	/// <summary>
	/// Exit a parse tree produced by <see cref="MapGrammarV2Parser.statement"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void ExitStatement([NotNull] MapGrammarV2Parser.StatementContext context) { }
	/// <summary>
	/// Enter a parse tree produced by <see cref="MapGrammarV2Parser.distance"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void EnterDistance([NotNull] MapGrammarV2Parser.DistanceContext context) { }
	/// <summary>
	/// Exit a parse tree produced by <see cref="MapGrammarV2Parser.distance"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void ExitDistance([NotNull] MapGrammarV2Parser.DistanceContext context) { }
	/// <summary>
	/// Enter a parse tree produced by <see cref="MapGrammarV2Parser.varAssign"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void EnterVarAssign([NotNull] MapGrammarV2Parser.VarAssignContext context) { }
	/// <summary>
	/// Exit a parse tree produced by <see cref="MapGrammarV2Parser.varAssign"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void ExitVarAssign([NotNull] MapGrammarV2Parser.VarAssignContext context) { }
	/// <summary>
	/// Enter a parse tree produced by <see cref="MapGrammarV2Parser.include"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void EnterInclude([NotNull] MapGrammarV2Parser.IncludeContext context) { }
	/// <summary>
	/// Exit a parse tree produced by <see cref="MapGrammarV2Parser.include"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void ExitInclude([NotNull] MapGrammarV2Parser.IncludeContext context) { }
	/// <summary>
	/// Enter a parse tree produced by <see cref="MapGrammarV2Parser.gauge"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void EnterGauge([NotNull] MapGrammarV2Parser.GaugeContext context) { }
	/// <summary>
	/// Exit a parse tree produced by <see cref="MapGrammarV2Parser.gauge"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void ExitGauge([NotNull] MapGrammarV2Parser.GaugeContext context) { }
	/// <summary>
	/// Enter a parse tree produced by <see cref="MapGrammarV2Parser.curve"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void EnterCurve([NotNull] MapGrammarV2Parser.CurveContext context) { }
	/// <summary>
	/// Exit a parse tree produced by <see cref="MapGrammarV2Parser.curve"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void ExitCurve([NotNull] MapGrammarV2Parser.CurveContext context) { }
	/// <summary>
	/// Enter a parse tree produced by <see cref="MapGrammarV2Parser.gradient"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void EnterGradient([NotNull] MapGrammarV2Parser.GradientContext context) { }
	/// <summary>
	/// Exit a parse tree produced by <see cref="MapGrammarV2Parser.gradient"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void ExitGradient([NotNull] MapGrammarV2Parser.GradientContext context) { }
	/// <summary>
	/// Enter a parse tree produced by <see cref="MapGrammarV2Parser.track"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void EnterTrack([NotNull] MapGrammarV2Parser.TrackContext context) { }
	/// <summary>
	/// Exit a parse tree produced by <see cref="MapGrammarV2Parser.track"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void ExitTrack([NotNull] MapGrammarV2Parser.TrackContext context) { }
	/// <summary>
	/// Enter a parse tree produced by <see cref="MapGrammarV2Parser.structure"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void EnterStructure([NotNull] MapGrammarV2Parser.StructureContext context) { }
	/// <summary>
	/// Exit a parse tree produced by <see cref="MapGrammarV2Parser.structure"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void ExitStructure([NotNull] MapGrammarV2Parser.StructureContext context) { }
	/// <summary>
	/// Enter a parse tree produced by <see cref="MapGrammarV2Parser.repeater"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void EnterRepeater([NotNull] MapGrammarV2Parser.RepeaterContext context) { }
	/// <summary>
	/// Exit a parse tree produced by <see cref="MapGrammarV2Parser.repeater"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void ExitRepeater([NotNull] MapGrammarV2Parser.RepeaterContext context) { }
	/// <summary>
	/// Enter a parse tree produced by <see cref="MapGrammarV2Parser.background"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void EnterBackground([NotNull] MapGrammarV2Parser.BackgroundContext context) { }
	/// <summary>
	/// Exit a parse tree produced by <see cref="MapGrammarV2Parser.background"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void ExitBackground([NotNull] MapGrammarV2Parser.BackgroundContext context) { }
	/// <summary>
	/// Enter a parse tree produced by <see cref="MapGrammarV2Parser.station"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void EnterStation([NotNull] MapGrammarV2Parser.StationContext context) { }
	/// <summary>
	/// Exit a parse tree produced by <see cref="MapGrammarV2Parser.station"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void ExitStation([NotNull] MapGrammarV2Parser.StationContext context) { }
	/// <summary>
	/// Enter a parse tree produced by <see cref="MapGrammarV2Parser.section"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void EnterSection([NotNull] MapGrammarV2Parser.SectionContext context) { }
	/// <summary>
	/// Exit a parse tree produced by <see cref="MapGrammarV2Parser.section"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void ExitSection([NotNull] MapGrammarV2Parser.SectionContext context) { }
	/// <summary>
	/// Enter a parse tree produced by <see cref="MapGrammarV2Parser.signal"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void EnterSignal([NotNull] MapGrammarV2Parser.SignalContext context) { }
	/// <summary>
	/// Exit a parse tree produced by <see cref="MapGrammarV2Parser.signal"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void ExitSignal([NotNull] MapGrammarV2Parser.SignalContext context) { }
	/// <summary>
	/// Enter a parse tree produced by <see cref="MapGrammarV2Parser.beacon"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void EnterBeacon([NotNull] MapGrammarV2Parser.BeaconContext context) { }
	/// <summary>
	/// Exit a parse tree produced by <see cref="MapGrammarV2Parser.beacon"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void ExitBeacon([NotNull] MapGrammarV2Parser.BeaconContext context) { }
	/// <summary>
	/// Enter a parse tree produced by <see cref="MapGrammarV2Parser.speedlimit"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void EnterSpeedlimit([NotNull] MapGrammarV2Parser.SpeedlimitContext context) { }
	/// <summary>
	/// Exit a parse tree produced by <see cref="MapGrammarV2Parser.speedlimit"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void ExitSpeedlimit([NotNull] MapGrammarV2Parser.SpeedlimitContext context) { }
	/// <summary>
	/// Enter a parse tree produced by <see cref="MapGrammarV2Parser.pretrain"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void EnterPretrain([NotNull] MapGrammarV2Parser.PretrainContext context) { }
	/// <summary>
	/// Exit a parse tree produced by <see cref="MapGrammarV2Parser.pretrain"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void ExitPretrain([NotNull] MapGrammarV2Parser.PretrainContext context) { }
	/// <summary>
	/// Enter a parse tree produced by <see cref="MapGrammarV2Parser.light"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void EnterLight([NotNull] MapGrammarV2Parser.LightContext context) { }
	/// <summary>
	/// Exit a parse tree produced by <see cref="MapGrammarV2Parser.light"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void ExitLight([NotNull] MapGrammarV2Parser.LightContext context) { }
	/// <summary>
	/// Enter a parse tree produced by <see cref="MapGrammarV2Parser.fog"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void EnterFog([NotNull] MapGrammarV2Parser.FogContext context) { }
	/// <summary>
	/// Exit a parse tree produced by <see cref="MapGrammarV2Parser.fog"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void ExitFog([NotNull] MapGrammarV2Parser.FogContext context) { }
	/// <summary>
	/// Enter a parse tree produced by <see cref="MapGrammarV2Parser.drawdistance"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void EnterDrawdistance([NotNull] MapGrammarV2Parser.DrawdistanceContext context) { }
	/// <summary>
	/// Exit a parse tree produced by <see cref="MapGrammarV2Parser.drawdistance"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void ExitDrawdistance([NotNull] MapGrammarV2Parser.DrawdistanceContext context) { }
	/// <summary>
	/// Enter a parse tree produced by <see cref="MapGrammarV2Parser.cabilluminance"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void EnterCabilluminance([NotNull] MapGrammarV2Parser.CabilluminanceContext context) { }
	/// <summary>
	/// Exit a parse tree produced by <see cref="MapGrammarV2Parser.cabilluminance"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void ExitCabilluminance([NotNull] MapGrammarV2Parser.CabilluminanceContext context) { }
	/// <summary>
	/// Enter a parse tree produced by <see cref="MapGrammarV2Parser.irregularity"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void EnterIrregularity([NotNull] MapGrammarV2Parser.IrregularityContext context) { }
	/// <summary>
	/// Exit a parse tree produced by <see cref="MapGrammarV2Parser.irregularity"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void ExitIrregularity([NotNull] MapGrammarV2Parser.IrregularityContext context) { }
	/// <summary>
	/// Enter a parse tree produced by <see cref="MapGrammarV2Parser.adhesion"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void EnterAdhesion([NotNull] MapGrammarV2Parser.AdhesionContext context) { }
	/// <summary>
	/// Exit a parse tree produced by <see cref="MapGrammarV2Parser.adhesion"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void ExitAdhesion([NotNull] MapGrammarV2Parser.AdhesionContext context) { }
	/// <summary>
	/// Enter a parse tree produced by <see cref="MapGrammarV2Parser.sound"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void EnterSound([NotNull] MapGrammarV2Parser.SoundContext context) { }
	/// <summary>
	/// Exit a parse tree produced by <see cref="MapGrammarV2Parser.sound"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void ExitSound([NotNull] MapGrammarV2Parser.SoundContext context) { }
	/// <summary>
	/// Enter a parse tree produced by <see cref="MapGrammarV2Parser.sound3d"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void EnterSound3d([NotNull] MapGrammarV2Parser.Sound3dContext context) { }
	/// <summary>
	/// Exit a parse tree produced by <see cref="MapGrammarV2Parser.sound3d"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void ExitSound3d([NotNull] MapGrammarV2Parser.Sound3dContext context) { }
	/// <summary>
	/// Enter a parse tree produced by <see cref="MapGrammarV2Parser.rollingnoise"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void EnterRollingnoise([NotNull] MapGrammarV2Parser.RollingnoiseContext context) { }
	/// <summary>
	/// Exit a parse tree produced by <see cref="MapGrammarV2Parser.rollingnoise"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void ExitRollingnoise([NotNull] MapGrammarV2Parser.RollingnoiseContext context) { }
	/// <summary>
	/// Enter a parse tree produced by <see cref="MapGrammarV2Parser.flangenoise"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void EnterFlangenoise([NotNull] MapGrammarV2Parser.FlangenoiseContext context) { }
	/// <summary>
	/// Exit a parse tree produced by <see cref="MapGrammarV2Parser.flangenoise"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void ExitFlangenoise([NotNull] MapGrammarV2Parser.FlangenoiseContext context) { }
	/// <summary>
	/// Enter a parse tree produced by <see cref="MapGrammarV2Parser.jointnoise"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void EnterJointnoise([NotNull] MapGrammarV2Parser.JointnoiseContext context) { }
	/// <summary>
	/// Exit a parse tree produced by <see cref="MapGrammarV2Parser.jointnoise"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void ExitJointnoise([NotNull] MapGrammarV2Parser.JointnoiseContext context) { }
	/// <summary>
	/// Enter a parse tree produced by <see cref="MapGrammarV2Parser.train"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void EnterTrain([NotNull] MapGrammarV2Parser.TrainContext context) { }
	/// <summary>
	/// Exit a parse tree produced by <see cref="MapGrammarV2Parser.train"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void ExitTrain([NotNull] MapGrammarV2Parser.TrainContext context) { }
	/// <summary>
	/// Enter a parse tree produced by <see cref="MapGrammarV2Parser.legacy"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void EnterLegacy([NotNull] MapGrammarV2Parser.LegacyContext context) { }
	/// <summary>
	/// Exit a parse tree produced by <see cref="MapGrammarV2Parser.legacy"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void ExitLegacy([NotNull] MapGrammarV2Parser.LegacyContext context) { }
	/// <summary>
	/// Enter a parse tree produced by <see cref="MapGrammarV2Parser.exprArgs"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void EnterExprArgs([NotNull] MapGrammarV2Parser.ExprArgsContext context) { }
	/// <summary>
	/// Exit a parse tree produced by <see cref="MapGrammarV2Parser.exprArgs"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void ExitExprArgs([NotNull] MapGrammarV2Parser.ExprArgsContext context) { }
	/// <summary>
	/// Enter a parse tree produced by <see cref="MapGrammarV2Parser.nullableExpr"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void EnterNullableExpr([NotNull] MapGrammarV2Parser.NullableExprContext context) { }
	/// <summary>
	/// Exit a parse tree produced by <see cref="MapGrammarV2Parser.nullableExpr"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void ExitNullableExpr([NotNull] MapGrammarV2Parser.NullableExprContext context) { }
	/// <summary>
	/// Enter a parse tree produced by <see cref="MapGrammarV2Parser.expr"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void EnterExpr([NotNull] MapGrammarV2Parser.ExprContext context) { }
	/// <summary>
	/// Exit a parse tree produced by <see cref="MapGrammarV2Parser.expr"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void ExitExpr([NotNull] MapGrammarV2Parser.ExprContext context) { }
	/// <summary>
	/// Enter a parse tree produced by <see cref="MapGrammarV2Parser.var"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void EnterVar([NotNull] MapGrammarV2Parser.VarContext context) { }
	/// <summary>
	/// Exit a parse tree produced by <see cref="MapGrammarV2Parser.var"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void ExitVar([NotNull] MapGrammarV2Parser.VarContext context) { }
	/// <summary>
	/// Enter a parse tree produced by <see cref="MapGrammarV2Parser.string"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void EnterString([NotNull] MapGrammarV2Parser.StringContext context) { }
	/// <summary>
	/// Exit a parse tree produced by <see cref="MapGrammarV2Parser.string"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void ExitString([NotNull] MapGrammarV2Parser.StringContext context) { }
	/// <summary>
	/// Enter a parse tree produced by <see cref="MapGrammarV2Parser.string_text"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void EnterString_text([NotNull] MapGrammarV2Parser.String_textContext context) { }
	/// <summary>
	/// Exit a parse tree produced by <see cref="MapGrammarV2Parser.string_text"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void ExitString_text([NotNull] MapGrammarV2Parser.String_textContext context) { }

	/// <inheritdoc/>
	/// <remarks>The default implementation does nothing.</remarks>
	public virtual void EnterEveryRule([NotNull] ParserRuleContext context) { }
	/// <inheritdoc/>
	/// <remarks>The default implementation does nothing.</remarks>
	public virtual void ExitEveryRule([NotNull] ParserRuleContext context) { }
	/// <inheritdoc/>
	/// <remarks>The default implementation does nothing.</remarks>
	public virtual void VisitTerminal([NotNull] Antlr4.Runtime.Tree.ITerminalNode node) { }
	/// <inheritdoc/>
	/// <remarks>The default implementation does nothing.</remarks>
	public virtual void VisitErrorNode([NotNull] Antlr4.Runtime.Tree.IErrorNode node) { }
}
} // namespace Bve5_Parsing.MapGrammar.V2Parser.SyntaxDefinitions
