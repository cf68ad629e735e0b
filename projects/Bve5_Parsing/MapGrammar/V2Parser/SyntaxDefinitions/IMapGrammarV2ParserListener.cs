using System;
using Antlr4.Runtime;
using Antlr4.Runtime.Atn;
using Antlr4.Runtime.Misc;
using DFA = Antlr4.Runtime.Dfa.DFA;

namespace Bve5_Parsing.MapGrammar.V2Parser.SyntaxDefinitions {
using Antlr4.Runtime.Misc;
using IParseTreeListener = Antlr4.Runtime.Tree.IParseTreeListener;
using IErrorNode = Antlr4.Runtime.Tree.IErrorNode;
using ITerminalNode = Antlr4.Runtime.Tree.ITerminalNode;
using IToken = Antlr4.Runtime.IToken;
using ParserRuleContext = Antlr4.Runtime.ParserRuleContext;

/// <summary>
/// This interface defines a complete listener for a parse tree produced by
/// <see cref="MapGrammarV2Parser"/>.
/// </summary>
[System.CodeDom.Compiler.GeneratedCode("ANTLR", "4.6.6")]
[System.CLSCompliant(false)]
public interface IMapGrammarV2ParserListener : IParseTreeListener {
	/// <summary>
	/// Enter a parse tree produced by the <c>structureState</c>
	/// labeled alternative in <see cref="MapGrammarV2Parser.instance_state"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterStructureState([NotNull] MapGrammarV2Parser.StructureStateContext context);
	/// <summary>
	/// Exit a parse tree produced by the <c>structureState</c>
	/// labeled alternative in <see cref="MapGrammarV2Parser.instance_state"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitStructureState([NotNull] MapGrammarV2Parser.StructureStateContext context);
	/// <summary>
	/// Enter a parse tree produced by the <c>cabilluminanceState</c>
	/// labeled alternative in <see cref="MapGrammarV2Parser.instance_state"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterCabilluminanceState([NotNull] MapGrammarV2Parser.CabilluminanceStateContext context);
	/// <summary>
	/// Exit a parse tree produced by the <c>cabilluminanceState</c>
	/// labeled alternative in <see cref="MapGrammarV2Parser.instance_state"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitCabilluminanceState([NotNull] MapGrammarV2Parser.CabilluminanceStateContext context);
	/// <summary>
	/// Enter a parse tree produced by the <c>stationState</c>
	/// labeled alternative in <see cref="MapGrammarV2Parser.instance_state"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterStationState([NotNull] MapGrammarV2Parser.StationStateContext context);
	/// <summary>
	/// Exit a parse tree produced by the <c>stationState</c>
	/// labeled alternative in <see cref="MapGrammarV2Parser.instance_state"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitStationState([NotNull] MapGrammarV2Parser.StationStateContext context);
	/// <summary>
	/// Enter a parse tree produced by the <c>speedlimitState</c>
	/// labeled alternative in <see cref="MapGrammarV2Parser.instance_state"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterSpeedlimitState([NotNull] MapGrammarV2Parser.SpeedlimitStateContext context);
	/// <summary>
	/// Exit a parse tree produced by the <c>speedlimitState</c>
	/// labeled alternative in <see cref="MapGrammarV2Parser.instance_state"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitSpeedlimitState([NotNull] MapGrammarV2Parser.SpeedlimitStateContext context);
	/// <summary>
	/// Enter a parse tree produced by the <c>legacyState</c>
	/// labeled alternative in <see cref="MapGrammarV2Parser.instance_state"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterLegacyState([NotNull] MapGrammarV2Parser.LegacyStateContext context);
	/// <summary>
	/// Exit a parse tree produced by the <c>legacyState</c>
	/// labeled alternative in <see cref="MapGrammarV2Parser.instance_state"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitLegacyState([NotNull] MapGrammarV2Parser.LegacyStateContext context);
	/// <summary>
	/// Enter a parse tree produced by the <c>trainState</c>
	/// labeled alternative in <see cref="MapGrammarV2Parser.instance_state"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterTrainState([NotNull] MapGrammarV2Parser.TrainStateContext context);
	/// <summary>
	/// Exit a parse tree produced by the <c>trainState</c>
	/// labeled alternative in <see cref="MapGrammarV2Parser.instance_state"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitTrainState([NotNull] MapGrammarV2Parser.TrainStateContext context);
	/// <summary>
	/// Enter a parse tree produced by the <c>curveState</c>
	/// labeled alternative in <see cref="MapGrammarV2Parser.instance_state"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterCurveState([NotNull] MapGrammarV2Parser.CurveStateContext context);
	/// <summary>
	/// Exit a parse tree produced by the <c>curveState</c>
	/// labeled alternative in <see cref="MapGrammarV2Parser.instance_state"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitCurveState([NotNull] MapGrammarV2Parser.CurveStateContext context);
	/// <summary>
	/// Enter a parse tree produced by the <c>backgroundState</c>
	/// labeled alternative in <see cref="MapGrammarV2Parser.instance_state"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterBackgroundState([NotNull] MapGrammarV2Parser.BackgroundStateContext context);
	/// <summary>
	/// Exit a parse tree produced by the <c>backgroundState</c>
	/// labeled alternative in <see cref="MapGrammarV2Parser.instance_state"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitBackgroundState([NotNull] MapGrammarV2Parser.BackgroundStateContext context);
	/// <summary>
	/// Enter a parse tree produced by the <c>rollingnoiseState</c>
	/// labeled alternative in <see cref="MapGrammarV2Parser.instance_state"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterRollingnoiseState([NotNull] MapGrammarV2Parser.RollingnoiseStateContext context);
	/// <summary>
	/// Exit a parse tree produced by the <c>rollingnoiseState</c>
	/// labeled alternative in <see cref="MapGrammarV2Parser.instance_state"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitRollingnoiseState([NotNull] MapGrammarV2Parser.RollingnoiseStateContext context);
	/// <summary>
	/// Enter a parse tree produced by the <c>fogState</c>
	/// labeled alternative in <see cref="MapGrammarV2Parser.instance_state"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterFogState([NotNull] MapGrammarV2Parser.FogStateContext context);
	/// <summary>
	/// Exit a parse tree produced by the <c>fogState</c>
	/// labeled alternative in <see cref="MapGrammarV2Parser.instance_state"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitFogState([NotNull] MapGrammarV2Parser.FogStateContext context);
	/// <summary>
	/// Enter a parse tree produced by the <c>includeState</c>
	/// labeled alternative in <see cref="MapGrammarV2Parser.instance_state"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterIncludeState([NotNull] MapGrammarV2Parser.IncludeStateContext context);
	/// <summary>
	/// Exit a parse tree produced by the <c>includeState</c>
	/// labeled alternative in <see cref="MapGrammarV2Parser.instance_state"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitIncludeState([NotNull] MapGrammarV2Parser.IncludeStateContext context);
	/// <summary>
	/// Enter a parse tree produced by the <c>pretrainState</c>
	/// labeled alternative in <see cref="MapGrammarV2Parser.instance_state"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterPretrainState([NotNull] MapGrammarV2Parser.PretrainStateContext context);
	/// <summary>
	/// Exit a parse tree produced by the <c>pretrainState</c>
	/// labeled alternative in <see cref="MapGrammarV2Parser.instance_state"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitPretrainState([NotNull] MapGrammarV2Parser.PretrainStateContext context);
	/// <summary>
	/// Enter a parse tree produced by the <c>adhesionState</c>
	/// labeled alternative in <see cref="MapGrammarV2Parser.instance_state"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterAdhesionState([NotNull] MapGrammarV2Parser.AdhesionStateContext context);
	/// <summary>
	/// Exit a parse tree produced by the <c>adhesionState</c>
	/// labeled alternative in <see cref="MapGrammarV2Parser.instance_state"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitAdhesionState([NotNull] MapGrammarV2Parser.AdhesionStateContext context);
	/// <summary>
	/// Enter a parse tree produced by the <c>drawdistanceState</c>
	/// labeled alternative in <see cref="MapGrammarV2Parser.instance_state"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterDrawdistanceState([NotNull] MapGrammarV2Parser.DrawdistanceStateContext context);
	/// <summary>
	/// Exit a parse tree produced by the <c>drawdistanceState</c>
	/// labeled alternative in <see cref="MapGrammarV2Parser.instance_state"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitDrawdistanceState([NotNull] MapGrammarV2Parser.DrawdistanceStateContext context);
	/// <summary>
	/// Enter a parse tree produced by the <c>irregularityState</c>
	/// labeled alternative in <see cref="MapGrammarV2Parser.instance_state"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterIrregularityState([NotNull] MapGrammarV2Parser.IrregularityStateContext context);
	/// <summary>
	/// Exit a parse tree produced by the <c>irregularityState</c>
	/// labeled alternative in <see cref="MapGrammarV2Parser.instance_state"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitIrregularityState([NotNull] MapGrammarV2Parser.IrregularityStateContext context);
	/// <summary>
	/// Enter a parse tree produced by the <c>soundState</c>
	/// labeled alternative in <see cref="MapGrammarV2Parser.instance_state"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterSoundState([NotNull] MapGrammarV2Parser.SoundStateContext context);
	/// <summary>
	/// Exit a parse tree produced by the <c>soundState</c>
	/// labeled alternative in <see cref="MapGrammarV2Parser.instance_state"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitSoundState([NotNull] MapGrammarV2Parser.SoundStateContext context);
	/// <summary>
	/// Enter a parse tree produced by the <c>sectionState</c>
	/// labeled alternative in <see cref="MapGrammarV2Parser.instance_state"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterSectionState([NotNull] MapGrammarV2Parser.SectionStateContext context);
	/// <summary>
	/// Exit a parse tree produced by the <c>sectionState</c>
	/// labeled alternative in <see cref="MapGrammarV2Parser.instance_state"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitSectionState([NotNull] MapGrammarV2Parser.SectionStateContext context);
	/// <summary>
	/// Enter a parse tree produced by the <c>lightState</c>
	/// labeled alternative in <see cref="MapGrammarV2Parser.instance_state"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterLightState([NotNull] MapGrammarV2Parser.LightStateContext context);
	/// <summary>
	/// Exit a parse tree produced by the <c>lightState</c>
	/// labeled alternative in <see cref="MapGrammarV2Parser.instance_state"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitLightState([NotNull] MapGrammarV2Parser.LightStateContext context);
	/// <summary>
	/// Enter a parse tree produced by the <c>beaconState</c>
	/// labeled alternative in <see cref="MapGrammarV2Parser.instance_state"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterBeaconState([NotNull] MapGrammarV2Parser.BeaconStateContext context);
	/// <summary>
	/// Exit a parse tree produced by the <c>beaconState</c>
	/// labeled alternative in <see cref="MapGrammarV2Parser.instance_state"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitBeaconState([NotNull] MapGrammarV2Parser.BeaconStateContext context);
	/// <summary>
	/// Enter a parse tree produced by the <c>flangenoiseState</c>
	/// labeled alternative in <see cref="MapGrammarV2Parser.instance_state"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterFlangenoiseState([NotNull] MapGrammarV2Parser.FlangenoiseStateContext context);
	/// <summary>
	/// Exit a parse tree produced by the <c>flangenoiseState</c>
	/// labeled alternative in <see cref="MapGrammarV2Parser.instance_state"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitFlangenoiseState([NotNull] MapGrammarV2Parser.FlangenoiseStateContext context);
	/// <summary>
	/// Enter a parse tree produced by the <c>distState</c>
	/// labeled alternative in <see cref="MapGrammarV2Parser.instance_state"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterDistState([NotNull] MapGrammarV2Parser.DistStateContext context);
	/// <summary>
	/// Exit a parse tree produced by the <c>distState</c>
	/// labeled alternative in <see cref="MapGrammarV2Parser.instance_state"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitDistState([NotNull] MapGrammarV2Parser.DistStateContext context);
	/// <summary>
	/// Enter a parse tree produced by the <c>varAssignState</c>
	/// labeled alternative in <see cref="MapGrammarV2Parser.instance_state"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterVarAssignState([NotNull] MapGrammarV2Parser.VarAssignStateContext context);
	/// <summary>
	/// Exit a parse tree produced by the <c>varAssignState</c>
	/// labeled alternative in <see cref="MapGrammarV2Parser.instance_state"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitVarAssignState([NotNull] MapGrammarV2Parser.VarAssignStateContext context);
	/// <summary>
	/// Enter a parse tree produced by the <c>repeaterState</c>
	/// labeled alternative in <see cref="MapGrammarV2Parser.instance_state"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterRepeaterState([NotNull] MapGrammarV2Parser.RepeaterStateContext context);
	/// <summary>
	/// Exit a parse tree produced by the <c>repeaterState</c>
	/// labeled alternative in <see cref="MapGrammarV2Parser.instance_state"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitRepeaterState([NotNull] MapGrammarV2Parser.RepeaterStateContext context);
	/// <summary>
	/// Enter a parse tree produced by the <c>gradientState</c>
	/// labeled alternative in <see cref="MapGrammarV2Parser.instance_state"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterGradientState([NotNull] MapGrammarV2Parser.GradientStateContext context);
	/// <summary>
	/// Exit a parse tree produced by the <c>gradientState</c>
	/// labeled alternative in <see cref="MapGrammarV2Parser.instance_state"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitGradientState([NotNull] MapGrammarV2Parser.GradientStateContext context);
	/// <summary>
	/// Enter a parse tree produced by the <c>signalState</c>
	/// labeled alternative in <see cref="MapGrammarV2Parser.instance_state"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterSignalState([NotNull] MapGrammarV2Parser.SignalStateContext context);
	/// <summary>
	/// Exit a parse tree produced by the <c>signalState</c>
	/// labeled alternative in <see cref="MapGrammarV2Parser.instance_state"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitSignalState([NotNull] MapGrammarV2Parser.SignalStateContext context);
	/// <summary>
	/// Enter a parse tree produced by the <c>jointnoiseState</c>
	/// labeled alternative in <see cref="MapGrammarV2Parser.instance_state"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterJointnoiseState([NotNull] MapGrammarV2Parser.JointnoiseStateContext context);
	/// <summary>
	/// Exit a parse tree produced by the <c>jointnoiseState</c>
	/// labeled alternative in <see cref="MapGrammarV2Parser.instance_state"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitJointnoiseState([NotNull] MapGrammarV2Parser.JointnoiseStateContext context);
	/// <summary>
	/// Enter a parse tree produced by the <c>gaugeState</c>
	/// labeled alternative in <see cref="MapGrammarV2Parser.instance_state"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterGaugeState([NotNull] MapGrammarV2Parser.GaugeStateContext context);
	/// <summary>
	/// Exit a parse tree produced by the <c>gaugeState</c>
	/// labeled alternative in <see cref="MapGrammarV2Parser.instance_state"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitGaugeState([NotNull] MapGrammarV2Parser.GaugeStateContext context);
	/// <summary>
	/// Enter a parse tree produced by the <c>trackState</c>
	/// labeled alternative in <see cref="MapGrammarV2Parser.instance_state"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterTrackState([NotNull] MapGrammarV2Parser.TrackStateContext context);
	/// <summary>
	/// Exit a parse tree produced by the <c>trackState</c>
	/// labeled alternative in <see cref="MapGrammarV2Parser.instance_state"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitTrackState([NotNull] MapGrammarV2Parser.TrackStateContext context);
	/// <summary>
	/// Enter a parse tree produced by the <c>sound3dState</c>
	/// labeled alternative in <see cref="MapGrammarV2Parser.instance_state"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterSound3dState([NotNull] MapGrammarV2Parser.Sound3dStateContext context);
	/// <summary>
	/// Exit a parse tree produced by the <c>sound3dState</c>
	/// labeled alternative in <see cref="MapGrammarV2Parser.instance_state"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitSound3dState([NotNull] MapGrammarV2Parser.Sound3dStateContext context);
	/// <summary>
	/// Enter a parse tree produced by the <c>randExpr</c>
	/// labeled alternative in <see cref="MapGrammarV2Parser.expression_list"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterRandExpr([NotNull] MapGrammarV2Parser.RandExprContext context);
	/// <summary>
	/// Exit a parse tree produced by the <c>randExpr</c>
	/// labeled alternative in <see cref="MapGrammarV2Parser.expression_list"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitRandExpr([NotNull] MapGrammarV2Parser.RandExprContext context);
	/// <summary>
	/// Enter a parse tree produced by the <c>sinExpr</c>
	/// labeled alternative in <see cref="MapGrammarV2Parser.expression_list"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterSinExpr([NotNull] MapGrammarV2Parser.SinExprContext context);
	/// <summary>
	/// Exit a parse tree produced by the <c>sinExpr</c>
	/// labeled alternative in <see cref="MapGrammarV2Parser.expression_list"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitSinExpr([NotNull] MapGrammarV2Parser.SinExprContext context);
	/// <summary>
	/// Enter a parse tree produced by the <c>sqrtExpr</c>
	/// labeled alternative in <see cref="MapGrammarV2Parser.expression_list"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterSqrtExpr([NotNull] MapGrammarV2Parser.SqrtExprContext context);
	/// <summary>
	/// Exit a parse tree produced by the <c>sqrtExpr</c>
	/// labeled alternative in <see cref="MapGrammarV2Parser.expression_list"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitSqrtExpr([NotNull] MapGrammarV2Parser.SqrtExprContext context);
	/// <summary>
	/// Enter a parse tree produced by the <c>numberExpr</c>
	/// labeled alternative in <see cref="MapGrammarV2Parser.expression_list"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterNumberExpr([NotNull] MapGrammarV2Parser.NumberExprContext context);
	/// <summary>
	/// Exit a parse tree produced by the <c>numberExpr</c>
	/// labeled alternative in <see cref="MapGrammarV2Parser.expression_list"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitNumberExpr([NotNull] MapGrammarV2Parser.NumberExprContext context);
	/// <summary>
	/// Enter a parse tree produced by the <c>floorExpr</c>
	/// labeled alternative in <see cref="MapGrammarV2Parser.expression_list"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterFloorExpr([NotNull] MapGrammarV2Parser.FloorExprContext context);
	/// <summary>
	/// Exit a parse tree produced by the <c>floorExpr</c>
	/// labeled alternative in <see cref="MapGrammarV2Parser.expression_list"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitFloorExpr([NotNull] MapGrammarV2Parser.FloorExprContext context);
	/// <summary>
	/// Enter a parse tree produced by the <c>absExpr</c>
	/// labeled alternative in <see cref="MapGrammarV2Parser.expression_list"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterAbsExpr([NotNull] MapGrammarV2Parser.AbsExprContext context);
	/// <summary>
	/// Exit a parse tree produced by the <c>absExpr</c>
	/// labeled alternative in <see cref="MapGrammarV2Parser.expression_list"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitAbsExpr([NotNull] MapGrammarV2Parser.AbsExprContext context);
	/// <summary>
	/// Enter a parse tree produced by the <c>parensExpr</c>
	/// labeled alternative in <see cref="MapGrammarV2Parser.expression_list"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterParensExpr([NotNull] MapGrammarV2Parser.ParensExprContext context);
	/// <summary>
	/// Exit a parse tree produced by the <c>parensExpr</c>
	/// labeled alternative in <see cref="MapGrammarV2Parser.expression_list"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitParensExpr([NotNull] MapGrammarV2Parser.ParensExprContext context);
	/// <summary>
	/// Enter a parse tree produced by the <c>atan2Expr</c>
	/// labeled alternative in <see cref="MapGrammarV2Parser.expression_list"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterAtan2Expr([NotNull] MapGrammarV2Parser.Atan2ExprContext context);
	/// <summary>
	/// Exit a parse tree produced by the <c>atan2Expr</c>
	/// labeled alternative in <see cref="MapGrammarV2Parser.expression_list"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitAtan2Expr([NotNull] MapGrammarV2Parser.Atan2ExprContext context);
	/// <summary>
	/// Enter a parse tree produced by the <c>logExpr</c>
	/// labeled alternative in <see cref="MapGrammarV2Parser.expression_list"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterLogExpr([NotNull] MapGrammarV2Parser.LogExprContext context);
	/// <summary>
	/// Exit a parse tree produced by the <c>logExpr</c>
	/// labeled alternative in <see cref="MapGrammarV2Parser.expression_list"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitLogExpr([NotNull] MapGrammarV2Parser.LogExprContext context);
	/// <summary>
	/// Enter a parse tree produced by the <c>stringExpr</c>
	/// labeled alternative in <see cref="MapGrammarV2Parser.expression_list"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterStringExpr([NotNull] MapGrammarV2Parser.StringExprContext context);
	/// <summary>
	/// Exit a parse tree produced by the <c>stringExpr</c>
	/// labeled alternative in <see cref="MapGrammarV2Parser.expression_list"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitStringExpr([NotNull] MapGrammarV2Parser.StringExprContext context);
	/// <summary>
	/// Enter a parse tree produced by the <c>varExpr</c>
	/// labeled alternative in <see cref="MapGrammarV2Parser.expression_list"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterVarExpr([NotNull] MapGrammarV2Parser.VarExprContext context);
	/// <summary>
	/// Exit a parse tree produced by the <c>varExpr</c>
	/// labeled alternative in <see cref="MapGrammarV2Parser.expression_list"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitVarExpr([NotNull] MapGrammarV2Parser.VarExprContext context);
	/// <summary>
	/// Enter a parse tree produced by the <c>infixExpr</c>
	/// labeled alternative in <see cref="MapGrammarV2Parser.expression_list"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterInfixExpr([NotNull] MapGrammarV2Parser.InfixExprContext context);
	/// <summary>
	/// Exit a parse tree produced by the <c>infixExpr</c>
	/// labeled alternative in <see cref="MapGrammarV2Parser.expression_list"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitInfixExpr([NotNull] MapGrammarV2Parser.InfixExprContext context);
	/// <summary>
	/// Enter a parse tree produced by the <c>unaryExpr</c>
	/// labeled alternative in <see cref="MapGrammarV2Parser.expression_list"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterUnaryExpr([NotNull] MapGrammarV2Parser.UnaryExprContext context);
	/// <summary>
	/// Exit a parse tree produced by the <c>unaryExpr</c>
	/// labeled alternative in <see cref="MapGrammarV2Parser.expression_list"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitUnaryExpr([NotNull] MapGrammarV2Parser.UnaryExprContext context);
	/// <summary>
	/// Enter a parse tree produced by the <c>ceilExpr</c>
	/// labeled alternative in <see cref="MapGrammarV2Parser.expression_list"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterCeilExpr([NotNull] MapGrammarV2Parser.CeilExprContext context);
	/// <summary>
	/// Exit a parse tree produced by the <c>ceilExpr</c>
	/// labeled alternative in <see cref="MapGrammarV2Parser.expression_list"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitCeilExpr([NotNull] MapGrammarV2Parser.CeilExprContext context);
	/// <summary>
	/// Enter a parse tree produced by the <c>cosExpr</c>
	/// labeled alternative in <see cref="MapGrammarV2Parser.expression_list"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterCosExpr([NotNull] MapGrammarV2Parser.CosExprContext context);
	/// <summary>
	/// Exit a parse tree produced by the <c>cosExpr</c>
	/// labeled alternative in <see cref="MapGrammarV2Parser.expression_list"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitCosExpr([NotNull] MapGrammarV2Parser.CosExprContext context);
	/// <summary>
	/// Enter a parse tree produced by the <c>expExpr</c>
	/// labeled alternative in <see cref="MapGrammarV2Parser.expression_list"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterExpExpr([NotNull] MapGrammarV2Parser.ExpExprContext context);
	/// <summary>
	/// Exit a parse tree produced by the <c>expExpr</c>
	/// labeled alternative in <see cref="MapGrammarV2Parser.expression_list"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitExpExpr([NotNull] MapGrammarV2Parser.ExpExprContext context);
	/// <summary>
	/// Enter a parse tree produced by the <c>distanceExpr</c>
	/// labeled alternative in <see cref="MapGrammarV2Parser.expression_list"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterDistanceExpr([NotNull] MapGrammarV2Parser.DistanceExprContext context);
	/// <summary>
	/// Exit a parse tree produced by the <c>distanceExpr</c>
	/// labeled alternative in <see cref="MapGrammarV2Parser.expression_list"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitDistanceExpr([NotNull] MapGrammarV2Parser.DistanceExprContext context);
	/// <summary>
	/// Enter a parse tree produced by the <c>powExpr</c>
	/// labeled alternative in <see cref="MapGrammarV2Parser.expression_list"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterPowExpr([NotNull] MapGrammarV2Parser.PowExprContext context);
	/// <summary>
	/// Exit a parse tree produced by the <c>powExpr</c>
	/// labeled alternative in <see cref="MapGrammarV2Parser.expression_list"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitPowExpr([NotNull] MapGrammarV2Parser.PowExprContext context);
	/// <summary>
	/// Enter a parse tree produced by <see cref="MapGrammarV2Parser.root"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterRoot([NotNull] MapGrammarV2Parser.RootContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="MapGrammarV2Parser.root"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitRoot([NotNull] MapGrammarV2Parser.RootContext context);
	/// <summary>
	/// Enter a parse tree produced by <see cref="MapGrammarV2Parser.statement"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterStatement([NotNull] MapGrammarV2Parser.StatementContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="MapGrammarV2Parser.statement"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitStatement([NotNull] MapGrammarV2Parser.StatementContext context);
	/// <summary>
	/// Enter a parse tree produced by <see cref="MapGrammarV2Parser.distance"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterDistance([NotNull] MapGrammarV2Parser.DistanceContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="MapGrammarV2Parser.distance"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitDistance([NotNull] MapGrammarV2Parser.DistanceContext context);
	/// <summary>
	/// Enter a parse tree produced by <see cref="MapGrammarV2Parser.varAssign"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterVarAssign([NotNull] MapGrammarV2Parser.VarAssignContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="MapGrammarV2Parser.varAssign"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitVarAssign([NotNull] MapGrammarV2Parser.VarAssignContext context);
	/// <summary>
	/// Enter a parse tree produced by <see cref="MapGrammarV2Parser.include"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterInclude([NotNull] MapGrammarV2Parser.IncludeContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="MapGrammarV2Parser.include"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitInclude([NotNull] MapGrammarV2Parser.IncludeContext context);
	/// <summary>
	/// Enter a parse tree produced by <see cref="MapGrammarV2Parser.gauge"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterGauge([NotNull] MapGrammarV2Parser.GaugeContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="MapGrammarV2Parser.gauge"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitGauge([NotNull] MapGrammarV2Parser.GaugeContext context);
	/// <summary>
	/// Enter a parse tree produced by <see cref="MapGrammarV2Parser.curve"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterCurve([NotNull] MapGrammarV2Parser.CurveContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="MapGrammarV2Parser.curve"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitCurve([NotNull] MapGrammarV2Parser.CurveContext context);
	/// <summary>
	/// Enter a parse tree produced by <see cref="MapGrammarV2Parser.gradient"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterGradient([NotNull] MapGrammarV2Parser.GradientContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="MapGrammarV2Parser.gradient"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitGradient([NotNull] MapGrammarV2Parser.GradientContext context);
	/// <summary>
	/// Enter a parse tree produced by <see cref="MapGrammarV2Parser.track"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterTrack([NotNull] MapGrammarV2Parser.TrackContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="MapGrammarV2Parser.track"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitTrack([NotNull] MapGrammarV2Parser.TrackContext context);
	/// <summary>
	/// Enter a parse tree produced by <see cref="MapGrammarV2Parser.structure"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterStructure([NotNull] MapGrammarV2Parser.StructureContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="MapGrammarV2Parser.structure"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitStructure([NotNull] MapGrammarV2Parser.StructureContext context);
	/// <summary>
	/// Enter a parse tree produced by <see cref="MapGrammarV2Parser.repeater"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterRepeater([NotNull] MapGrammarV2Parser.RepeaterContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="MapGrammarV2Parser.repeater"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitRepeater([NotNull] MapGrammarV2Parser.RepeaterContext context);
	/// <summary>
	/// Enter a parse tree produced by <see cref="MapGrammarV2Parser.background"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterBackground([NotNull] MapGrammarV2Parser.BackgroundContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="MapGrammarV2Parser.background"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitBackground([NotNull] MapGrammarV2Parser.BackgroundContext context);
	/// <summary>
	/// Enter a parse tree produced by <see cref="MapGrammarV2Parser.station"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterStation([NotNull] MapGrammarV2Parser.StationContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="MapGrammarV2Parser.station"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitStation([NotNull] MapGrammarV2Parser.StationContext context);
	/// <summary>
	/// Enter a parse tree produced by <see cref="MapGrammarV2Parser.section"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterSection([NotNull] MapGrammarV2Parser.SectionContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="MapGrammarV2Parser.section"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitSection([NotNull] MapGrammarV2Parser.SectionContext context);
	/// <summary>
	/// Enter a parse tree produced by <see cref="MapGrammarV2Parser.signal"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterSignal([NotNull] MapGrammarV2Parser.SignalContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="MapGrammarV2Parser.signal"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitSignal([NotNull] MapGrammarV2Parser.SignalContext context);
	/// <summary>
	/// Enter a parse tree produced by <see cref="MapGrammarV2Parser.beacon"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterBeacon([NotNull] MapGrammarV2Parser.BeaconContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="MapGrammarV2Parser.beacon"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitBeacon([NotNull] MapGrammarV2Parser.BeaconContext context);
	/// <summary>
	/// Enter a parse tree produced by <see cref="MapGrammarV2Parser.speedlimit"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterSpeedlimit([NotNull] MapGrammarV2Parser.SpeedlimitContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="MapGrammarV2Parser.speedlimit"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitSpeedlimit([NotNull] MapGrammarV2Parser.SpeedlimitContext context);
	/// <summary>
	/// Enter a parse tree produced by <see cref="MapGrammarV2Parser.pretrain"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterPretrain([NotNull] MapGrammarV2Parser.PretrainContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="MapGrammarV2Parser.pretrain"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitPretrain([NotNull] MapGrammarV2Parser.PretrainContext context);
	/// <summary>
	/// Enter a parse tree produced by <see cref="MapGrammarV2Parser.light"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterLight([NotNull] MapGrammarV2Parser.LightContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="MapGrammarV2Parser.light"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitLight([NotNull] MapGrammarV2Parser.LightContext context);
	/// <summary>
	/// Enter a parse tree produced by <see cref="MapGrammarV2Parser.fog"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterFog([NotNull] MapGrammarV2Parser.FogContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="MapGrammarV2Parser.fog"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitFog([NotNull] MapGrammarV2Parser.FogContext context);
	/// <summary>
	/// Enter a parse tree produced by <see cref="MapGrammarV2Parser.drawdistance"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterDrawdistance([NotNull] MapGrammarV2Parser.DrawdistanceContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="MapGrammarV2Parser.drawdistance"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitDrawdistance([NotNull] MapGrammarV2Parser.DrawdistanceContext context);
	/// <summary>
	/// Enter a parse tree produced by <see cref="MapGrammarV2Parser.cabilluminance"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterCabilluminance([NotNull] MapGrammarV2Parser.CabilluminanceContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="MapGrammarV2Parser.cabilluminance"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitCabilluminance([NotNull] MapGrammarV2Parser.CabilluminanceContext context);
	/// <summary>
	/// Enter a parse tree produced by <see cref="MapGrammarV2Parser.irregularity"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterIrregularity([NotNull] MapGrammarV2Parser.IrregularityContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="MapGrammarV2Parser.irregularity"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitIrregularity([NotNull] MapGrammarV2Parser.IrregularityContext context);
	/// <summary>
	/// Enter a parse tree produced by <see cref="MapGrammarV2Parser.adhesion"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterAdhesion([NotNull] MapGrammarV2Parser.AdhesionContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="MapGrammarV2Parser.adhesion"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitAdhesion([NotNull] MapGrammarV2Parser.AdhesionContext context);
	/// <summary>
	/// Enter a parse tree produced by <see cref="MapGrammarV2Parser.sound"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterSound([NotNull] MapGrammarV2Parser.SoundContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="MapGrammarV2Parser.sound"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitSound([NotNull] MapGrammarV2Parser.SoundContext context);
	/// <summary>
	/// Enter a parse tree produced by <see cref="MapGrammarV2Parser.sound3d"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterSound3d([NotNull] MapGrammarV2Parser.Sound3dContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="MapGrammarV2Parser.sound3d"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitSound3d([NotNull] MapGrammarV2Parser.Sound3dContext context);
	/// <summary>
	/// Enter a parse tree produced by <see cref="MapGrammarV2Parser.rollingnoise"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterRollingnoise([NotNull] MapGrammarV2Parser.RollingnoiseContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="MapGrammarV2Parser.rollingnoise"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitRollingnoise([NotNull] MapGrammarV2Parser.RollingnoiseContext context);
	/// <summary>
	/// Enter a parse tree produced by <see cref="MapGrammarV2Parser.flangenoise"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterFlangenoise([NotNull] MapGrammarV2Parser.FlangenoiseContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="MapGrammarV2Parser.flangenoise"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitFlangenoise([NotNull] MapGrammarV2Parser.FlangenoiseContext context);
	/// <summary>
	/// Enter a parse tree produced by <see cref="MapGrammarV2Parser.jointnoise"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterJointnoise([NotNull] MapGrammarV2Parser.JointnoiseContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="MapGrammarV2Parser.jointnoise"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitJointnoise([NotNull] MapGrammarV2Parser.JointnoiseContext context);
	/// <summary>
	/// Enter a parse tree produced by <see cref="MapGrammarV2Parser.train"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterTrain([NotNull] MapGrammarV2Parser.TrainContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="MapGrammarV2Parser.train"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitTrain([NotNull] MapGrammarV2Parser.TrainContext context);
	/// <summary>
	/// Enter a parse tree produced by <see cref="MapGrammarV2Parser.legacy"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterLegacy([NotNull] MapGrammarV2Parser.LegacyContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="MapGrammarV2Parser.legacy"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitLegacy([NotNull] MapGrammarV2Parser.LegacyContext context);
	/// <summary>
	/// Enter a parse tree produced by <see cref="MapGrammarV2Parser.exprArgs"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterExprArgs([NotNull] MapGrammarV2Parser.ExprArgsContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="MapGrammarV2Parser.exprArgs"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitExprArgs([NotNull] MapGrammarV2Parser.ExprArgsContext context);
	/// <summary>
	/// Enter a parse tree produced by <see cref="MapGrammarV2Parser.nullableExpr"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterNullableExpr([NotNull] MapGrammarV2Parser.NullableExprContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="MapGrammarV2Parser.nullableExpr"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitNullableExpr([NotNull] MapGrammarV2Parser.NullableExprContext context);
	/// <summary>
	/// Enter a parse tree produced by <see cref="MapGrammarV2Parser.expr"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterExpr([NotNull] MapGrammarV2Parser.ExprContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="MapGrammarV2Parser.expr"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitExpr([NotNull] MapGrammarV2Parser.ExprContext context);
	/// <summary>
	/// Enter a parse tree produced by <see cref="MapGrammarV2Parser.var"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterVar([NotNull] MapGrammarV2Parser.VarContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="MapGrammarV2Parser.var"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitVar([NotNull] MapGrammarV2Parser.VarContext context);
	/// <summary>
	/// Enter a parse tree produced by <see cref="MapGrammarV2Parser.string"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterString([NotNull] MapGrammarV2Parser.StringContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="MapGrammarV2Parser.string"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitString([NotNull] MapGrammarV2Parser.StringContext context);
	/// <summary>
	/// Enter a parse tree produced by <see cref="MapGrammarV2Parser.string_text"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterString_text([NotNull] MapGrammarV2Parser.String_textContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="MapGrammarV2Parser.string_text"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitString_text([NotNull] MapGrammarV2Parser.String_textContext context);
}
} // namespace Bve5_Parsing.MapGrammar.V2Parser.SyntaxDefinitions
