namespace Bve5_Parsing.MapGrammar.V1Parser.SyntaxDefinitions {

using DFA = global::Antlr4.Runtime.Dfa.DFA;
using ErrorNodeImpl = global::Antlr4.Runtime.Tree.ErrorNodeImpl;
using IToken = global::Antlr4.Runtime.IToken;
using ITerminalNode = global::Antlr4.Runtime.Tree.ITerminalNode;
using IErrorNode = global::Antlr4.Runtime.Tree.IErrorNode;
using ParserRuleContext = global::Antlr4.Runtime.ParserRuleContext;
using TerminalNodeImpl = global::Antlr4.Runtime.Tree.TerminalNodeImpl;
using ISyntaxTree = global::Antlr4.Runtime.Tree.ISyntaxTree;

/// <summary>
/// This class provides an empty implementation of <see cref="IMapGrammarV1ParserListener"/>,
/// which can be extended to create a listener which only needs to handle a subset
/// of the available methods.
/// </summary>
[System.CodeDom.Compiler.GeneratedCode("ANTLR", "4.6.6")]
[System.CLSCompliant(false)]
public class MapGrammarV1ParserBaseListener : IMapGrammarV1ParserListener {
	public virtual void EnterStructureState([Antlr4.Runtime.Misc.NotNull] MapGrammarV1Parser.StructureStateContext context) { }
	public virtual void ExitStructureState([Antlr4.Runtime.Misc.NotNull] MapGrammarV1Parser.StructureStateContext context) { }
	public virtual void EnterCabilluminanceState([Antlr4.Runtime.Misc.NotNull] MapGrammarV1Parser.CabilluminanceStateContext context) { }
	public virtual void ExitCabilluminanceState([Antlr4.Runtime.Misc.NotNull] MapGrammarV1Parser.CabilluminanceStateContext context) { }
	public virtual void EnterStationState([Antlr4.Runtime.Misc.NotNull] MapGrammarV1Parser.StationStateContext context) { }
	public virtual void ExitStationState([Antlr4.Runtime.Misc.NotNull] MapGrammarV1Parser.StationStateContext context) { }
	public virtual void EnterSpeedlimitState([Antlr4.Runtime.Misc.NotNull] MapGrammarV1Parser.SpeedlimitStateContext context) { }
	public virtual void ExitSpeedlimitState([Antlr4.Runtime.Misc.NotNull] MapGrammarV1Parser.SpeedlimitStateContext context) { }
	public virtual void EnterLegacyState([Antlr4.Runtime.Misc.NotNull] MapGrammarV1Parser.LegacyStateContext context) { }
	public virtual void ExitLegacyState([Antlr4.Runtime.Misc.NotNull] MapGrammarV1Parser.LegacyStateContext context) { }
	public virtual void EnterTrainState([Antlr4.Runtime.Misc.NotNull] MapGrammarV1Parser.TrainStateContext context) { }
	public virtual void ExitTrainState([Antlr4.Runtime.Misc.NotNull] MapGrammarV1Parser.TrainStateContext context) { }
	public virtual void EnterCurveState([Antlr4.Runtime.Misc.NotNull] MapGrammarV1Parser.CurveStateContext context) { }
	public virtual void ExitCurveState([Antlr4.Runtime.Misc.NotNull] MapGrammarV1Parser.CurveStateContext context) { }
	public virtual void EnterBackgroundState([Antlr4.Runtime.Misc.NotNull] MapGrammarV1Parser.BackgroundStateContext context) { }
	public virtual void ExitBackgroundState([Antlr4.Runtime.Misc.NotNull] MapGrammarV1Parser.BackgroundStateContext context) { }
	public virtual void EnterRollingnoiseState([Antlr4.Runtime.Misc.NotNull] MapGrammarV1Parser.RollingnoiseStateContext context) { }
	public virtual void ExitRollingnoiseState([Antlr4.Runtime.Misc.NotNull] MapGrammarV1Parser.RollingnoiseStateContext context) { }
	public virtual void EnterFogState([Antlr4.Runtime.Misc.NotNull] MapGrammarV1Parser.FogStateContext context) { }
	public virtual void ExitFogState([Antlr4.Runtime.Misc.NotNull] MapGrammarV1Parser.FogStateContext context) { }
	public virtual void EnterPretrainState([Antlr4.Runtime.Misc.NotNull] MapGrammarV1Parser.PretrainStateContext context) { }
	public virtual void ExitPretrainState([Antlr4.Runtime.Misc.NotNull] MapGrammarV1Parser.PretrainStateContext context) { }
	public virtual void EnterAdhesionState([Antlr4.Runtime.Misc.NotNull] MapGrammarV1Parser.AdhesionStateContext context) { }
	public virtual void ExitAdhesionState([Antlr4.Runtime.Misc.NotNull] MapGrammarV1Parser.AdhesionStateContext context) { }
	public virtual void EnterIrregularityState([Antlr4.Runtime.Misc.NotNull] MapGrammarV1Parser.IrregularityStateContext context) { }
	public virtual void ExitIrregularityState([Antlr4.Runtime.Misc.NotNull] MapGrammarV1Parser.IrregularityStateContext context) { }
	public virtual void EnterSoundState([Antlr4.Runtime.Misc.NotNull] MapGrammarV1Parser.SoundStateContext context) { }
	public virtual void ExitSoundState([Antlr4.Runtime.Misc.NotNull] MapGrammarV1Parser.SoundStateContext context) { }
	public virtual void EnterSectionState([Antlr4.Runtime.Misc.NotNull] MapGrammarV1Parser.SectionStateContext context) { }
	public virtual void ExitSectionState([Antlr4.Runtime.Misc.NotNull] MapGrammarV1Parser.SectionStateContext context) { }
	public virtual void EnterLightState([Antlr4.Runtime.Misc.NotNull] MapGrammarV1Parser.LightStateContext context) { }
	public virtual void ExitLightState([Antlr4.Runtime.Misc.NotNull] MapGrammarV1Parser.LightStateContext context) { }
	public virtual void EnterBeaconState([Antlr4.Runtime.Misc.NotNull] MapGrammarV1Parser.BeaconStateContext context) { }
	public virtual void ExitBeaconState([Antlr4.Runtime.Misc.NotNull] MapGrammarV1Parser.BeaconStateContext context) { }
	public virtual void EnterFlangenoiseState([Antlr4.Runtime.Misc.NotNull] MapGrammarV1Parser.FlangenoiseStateContext context) { }
	public virtual void ExitFlangenoiseState([Antlr4.Runtime.Misc.NotNull] MapGrammarV1Parser.FlangenoiseStateContext context) { }
	public virtual void EnterDistState([Antlr4.Runtime.Misc.NotNull] MapGrammarV1Parser.DistStateContext context) { }
	public virtual void ExitDistState([Antlr4.Runtime.Misc.NotNull] MapGrammarV1Parser.DistStateContext context) { }
	public virtual void EnterRepeaterState([Antlr4.Runtime.Misc.NotNull] MapGrammarV1Parser.RepeaterStateContext context) { }
	public virtual void ExitRepeaterState([Antlr4.Runtime.Misc.NotNull] MapGrammarV1Parser.RepeaterStateContext context) { }
	public virtual void EnterGradientState([Antlr4.Runtime.Misc.NotNull] MapGrammarV1Parser.GradientStateContext context) { }
	public virtual void ExitGradientState([Antlr4.Runtime.Misc.NotNull] MapGrammarV1Parser.GradientStateContext context) { }
	public virtual void EnterSignalState([Antlr4.Runtime.Misc.NotNull] MapGrammarV1Parser.SignalStateContext context) { }
	public virtual void ExitSignalState([Antlr4.Runtime.Misc.NotNull] MapGrammarV1Parser.SignalStateContext context) { }
	public virtual void EnterJointnoiseState([Antlr4.Runtime.Misc.NotNull] MapGrammarV1Parser.JointnoiseStateContext context) { }
	public virtual void ExitJointnoiseState([Antlr4.Runtime.Misc.NotNull] MapGrammarV1Parser.JointnoiseStateContext context) { }
	public virtual void EnterGaugeState([Antlr4.Runtime.Misc.NotNull] MapGrammarV1Parser.GaugeStateContext context) { }
	public virtual void ExitGaugeState([Antlr4.Runtime.Misc.NotNull] MapGrammarV1Parser.GaugeStateContext context) { }
	public virtual void EnterTrackState([Antlr4.Runtime.Misc.NotNull] MapGrammarV1Parser.TrackStateContext context) { }
	public virtual void ExitTrackState([Antlr4.Runtime.Misc.NotNull] MapGrammarV1Parser.TrackStateContext context) { }
	public virtual void EnterSound3dState([Antlr4.Runtime.Misc.NotNull] MapGrammarV1Parser.Sound3dStateContext context) { }
	public virtual void ExitSound3dState([Antlr4.Runtime.Misc.NotNull] MapGrammarV1Parser.Sound3dStateContext context) { }
	public virtual void EnterRoot([Antlr4.Runtime.Misc.NotNull] MapGrammarV1Parser.RootContext context) { }
	public virtual void ExitRoot([Antlr4.Runtime.Misc.NotNull] MapGrammarV1Parser.RootContext context) { }
	public virtual void EnterStatement([Antlr4.Runtime.Misc.NotNull] MapGrammarV1Parser.StatementContext context) { }
	public virtual void ExitStatement([Antlr4.Runtime.Misc.NotNull] MapGrammarV1Parser.StatementContext context) { }
	public virtual void EnterGauge([Antlr4.Runtime.Misc.NotNull] MapGrammarV1Parser.GaugeContext context) { }
	public virtual void ExitGauge([Antlr4.Runtime.Misc.NotNull] MapGrammarV1Parser.GaugeContext context) { }
	public virtual void EnterCurve([Antlr4.Runtime.Misc.NotNull] MapGrammarV1Parser.CurveContext context) { }
	public virtual void ExitCurve([Antlr4.Runtime.Misc.NotNull] MapGrammarV1Parser.CurveContext context) { }
	public virtual void EnterGradient([Antlr4.Runtime.Misc.NotNull] MapGrammarV1Parser.GradientContext context) { }
	public virtual void ExitGradient([Antlr4.Runtime.Misc.NotNull] MapGrammarV1Parser.GradientContext context) { }
	public virtual void EnterTrack([Antlr4.Runtime.Misc.NotNull] MapGrammarV1Parser.TrackContext context) { }
	public virtual void ExitTrack([Antlr4.Runtime.Misc.NotNull] MapGrammarV1Parser.TrackContext context) { }
	public virtual void EnterStructure([Antlr4.Runtime.Misc.NotNull] MapGrammarV1Parser.StructureContext context) { }
	public virtual void ExitStructure([Antlr4.Runtime.Misc.NotNull] MapGrammarV1Parser.StructureContext context) { }
	public virtual void EnterRepeater([Antlr4.Runtime.Misc.NotNull] MapGrammarV1Parser.RepeaterContext context) { }
	public virtual void ExitRepeater([Antlr4.Runtime.Misc.NotNull] MapGrammarV1Parser.RepeaterContext context) { }
	public virtual void EnterBackground([Antlr4.Runtime.Misc.NotNull] MapGrammarV1Parser.BackgroundContext context) { }
	public virtual void ExitBackground([Antlr4.Runtime.Misc.NotNull] MapGrammarV1Parser.BackgroundContext context) { }
	public virtual void EnterStation([Antlr4.Runtime.Misc.NotNull] MapGrammarV1Parser.StationContext context) { }
	public virtual void ExitStation([Antlr4.Runtime.Misc.NotNull] MapGrammarV1Parser.StationContext context) { }
	public virtual void EnterSection([Antlr4.Runtime.Misc.NotNull] MapGrammarV1Parser.SectionContext context) { }
	public virtual void ExitSection([Antlr4.Runtime.Misc.NotNull] MapGrammarV1Parser.SectionContext context) { }
	public virtual void EnterSignal([Antlr4.Runtime.Misc.NotNull] MapGrammarV1Parser.SignalContext context) { }
	public virtual void ExitSignal([Antlr4.Runtime.Misc.NotNull] MapGrammarV1Parser.SignalContext context) { }
	public virtual void EnterBeacon([Antlr4.Runtime.Misc.NotNull] MapGrammarV1Parser.BeaconContext context) { }
	public virtual void ExitBeacon([Antlr4.Runtime.Misc.NotNull] MapGrammarV1Parser.BeaconContext context) { }
	public virtual void EnterSpeedlimit([Antlr4.Runtime.Misc.NotNull] MapGrammarV1Parser.SpeedlimitContext context) { }
	public virtual void ExitSpeedlimit([Antlr4.Runtime.Misc.NotNull] MapGrammarV1Parser.SpeedlimitContext context) { }
	public virtual void EnterPretrain([Antlr4.Runtime.Misc.NotNull] MapGrammarV1Parser.PretrainContext context) { }
	public virtual void ExitPretrain([Antlr4.Runtime.Misc.NotNull] MapGrammarV1Parser.PretrainContext context) { }
	public virtual void EnterLight([Antlr4.Runtime.Misc.NotNull] MapGrammarV1Parser.LightContext context) { }
	public virtual void ExitLight([Antlr4.Runtime.Misc.NotNull] MapGrammarV1Parser.LightContext context) { }
	public virtual void EnterFog([Antlr4.Runtime.Misc.NotNull] MapGrammarV1Parser.FogContext context) { }
	public virtual void ExitFog([Antlr4.Runtime.Misc.NotNull] MapGrammarV1Parser.FogContext context) { }
	public virtual void EnterCabilluminance([Antlr4.Runtime.Misc.NotNull] MapGrammarV1Parser.CabilluminanceContext context) { }
	public virtual void ExitCabilluminance([Antlr4.Runtime.Misc.NotNull] MapGrammarV1Parser.CabilluminanceContext context) { }
	public virtual void EnterIrregularity([Antlr4.Runtime.Misc.NotNull] MapGrammarV1Parser.IrregularityContext context) { }
	public virtual void ExitIrregularity([Antlr4.Runtime.Misc.NotNull] MapGrammarV1Parser.IrregularityContext context) { }
	public virtual void EnterAdhesion([Antlr4.Runtime.Misc.NotNull] MapGrammarV1Parser.AdhesionContext context) { }
	public virtual void ExitAdhesion([Antlr4.Runtime.Misc.NotNull] MapGrammarV1Parser.AdhesionContext context) { }
	public virtual void EnterSound([Antlr4.Runtime.Misc.NotNull] MapGrammarV1Parser.SoundContext context) { }
	public virtual void ExitSound([Antlr4.Runtime.Misc.NotNull] MapGrammarV1Parser.SoundContext context) { }
	public virtual void EnterSound3d([Antlr4.Runtime.Misc.NotNull] MapGrammarV1Parser.Sound3dContext context) { }
	public virtual void ExitSound3d([Antlr4.Runtime.Misc.NotNull] MapGrammarV1Parser.Sound3dContext context) { }
	public virtual void EnterRollingnoise([Antlr4.Runtime.Misc.NotNull] MapGrammarV1Parser.RollingnoiseContext context) { }
	public virtual void ExitRollingnoise([Antlr4.Runtime.Misc.NotNull] MapGrammarV1Parser.RollingnoiseContext context) { }
	public virtual void EnterFlangenoise([Antlr4.Runtime.Misc.NotNull] MapGrammarV1Parser.FlangenoiseContext context) { }
	public virtual void ExitFlangenoise([Antlr4.Runtime.Misc.NotNull] MapGrammarV1Parser.FlangenoiseContext context) { }
	public virtual void EnterJointnoise([Antlr4.Runtime.Misc.NotNull] MapGrammarV1Parser.JointnoiseContext context) { }
	public virtual void ExitJointnoise([Antlr4.Runtime.Misc.NotNull] MapGrammarV1Parser.JointnoiseContext context) { }
	public virtual void EnterTrain([Antlr4.Runtime.Misc.NotNull] MapGrammarV1Parser.TrainContext context) { }
	public virtual void ExitTrain([Antlr4.Runtime.Misc.NotNull] MapGrammarV1Parser.TrainContext context) { }
	public virtual void EnterLegacy([Antlr4.Runtime.Misc.NotNull] MapGrammarV1Parser.LegacyContext context) { }
	public virtual void ExitLegacy([Antlr4.Runtime.Misc.NotNull] MapGrammarV1Parser.LegacyContext context) { }
	public virtual void EnterArgs([Antlr4.Runtime.Misc.NotNull] MapGrammarV1Parser.ArgsContext context) { }
	public virtual void ExitArgs([Antlr4.Runtime.Misc.NotNull] MapGrammarV1Parser.ArgsContext context) { }
	public virtual void EnterArg([Antlr4.Runtime.Misc.NotNull] MapGrammarV1Parser.ArgContext context) { }
	public virtual void ExitArg([Antlr4.Runtime.Misc.NotNull] MapGrammarV1Parser.ArgContext context) { }
	public virtual void EnterString([Antlr4.Runtime.Misc.NotNull] MapGrammarV1Parser.StringContext context) { }
	public virtual void ExitString([Antlr4.Runtime.Misc.NotNull] MapGrammarV1Parser.StringContext context) { }
	public virtual void EnterString_text([Antlr4.Runtime.Misc.NotNull] MapGrammarV1Parser.String_textContext context) { }
	public virtual void ExitString_text([Antlr4.Runtime.Misc.NotNull] MapGrammarV1Parser.String_textContext context) { }

	public virtual void EnterEveryRule([Antlr4.Runtime.Misc.NotNull] ParserRuleContext context) { }
	public virtual void ExitEveryRule([Antlr4.Runtime.Misc.NotNull] ParserRuleContext context) { }
	public virtual void VisitTerminal([Antlr4.Runtime.Misc.NotNull] ITerminalNode node) { }
	public virtual void VisitErrorNode([Antlr4.Runtime.Misc.NotNull] IErrorNode node) { }
}
} // namespace Bve5_Parsing.MapGrammar.V1Parser.SyntaxDefinitions
