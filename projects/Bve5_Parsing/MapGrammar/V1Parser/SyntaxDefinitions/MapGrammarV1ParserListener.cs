namespace Bve5_Parsing.MapGrammar.V1Parser.SyntaxDefinitions {
using Antlr4.Runtime.Misc;
using System;
using IErrorNode = Antlr4.Runtime.Tree.IErrorNode;
using ITerminalNode = Antlr4.Runtime.Tree.ITerminalNode;
using IToken = Antlr4.Runtime.IToken;
using ParserRuleContext = Antlr4.Runtime.ParserRuleContext;

/// <summary>
/// This interface defines a complete listener for a parse tree produced by
/// <see cref="MapGrammarV1Parser"/>.
/// </summary>
[System.CodeDom.Compiler.GeneratedCode("ANTLR", "4.6.6")]
[System.CLSCompliant(false)]
public interface IMapGrammarV1ParserListener : Antlr4.Runtime.Tree.IParseTreeListener {
	/// <summary>
	/// Enter a parse tree produced by <see cref="MapGrammarV1Parser.structureState"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterStructureState([NotNull] MapGrammarV1Parser.StructureStateContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="MapGrammarV1Parser.structureState"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitStructureState([NotNull] MapGrammarV1Parser.StructureStateContext context);
	/// <summary>
	/// Enter a parse tree produced by <see cref="MapGrammarV1Parser.cabilluminanceState"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterCabilluminanceState([NotNull] MapGrammarV1Parser.CabilluminanceStateContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="MapGrammarV1Parser.cabilluminanceState"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitCabilluminanceState([NotNull] MapGrammarV1Parser.CabilluminanceStateContext context);
	/// <summary>
	/// Enter a parse tree produced by <see cref="MapGrammarV1Parser.stationState"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterStationState([NotNull] MapGrammarV1Parser.StationStateContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="MapGrammarV1Parser.stationState"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitStationState([NotNull] MapGrammarV1Parser.StationStateContext context);
	/// <summary>
	/// Enter a parse tree produced by <see cref="MapGrammarV1Parser.speedlimitState"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterSpeedlimitState([NotNull] MapGrammarV1Parser.SpeedlimitStateContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="MapGrammarV1Parser.speedlimitState"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitSpeedlimitState([NotNull] MapGrammarV1Parser.SpeedlimitStateContext context);
	/// <summary>
	/// Enter a parse tree produced by <see cref="MapGrammarV1Parser.legacyState"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterLegacyState([NotNull] MapGrammarV1Parser.LegacyStateContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="MapGrammarV1Parser.legacyState"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitLegacyState([NotNull] MapGrammarV1Parser.LegacyStateContext context);
	/// <summary>
	/// Enter a parse tree produced by <see cref="MapGrammarV1Parser.trainState"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterTrainState([NotNull] MapGrammarV1Parser.TrainStateContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="MapGrammarV1Parser.trainState"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitTrainState([NotNull] MapGrammarV1Parser.TrainStateContext context);
	/// <summary>
	/// Enter a parse tree produced by <see cref="MapGrammarV1Parser.curveState"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterCurveState([NotNull] MapGrammarV1Parser.CurveStateContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="MapGrammarV1Parser.curveState"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitCurveState([NotNull] MapGrammarV1Parser.CurveStateContext context);
	/// <summary>
	/// Enter a parse tree produced by <see cref="MapGrammarV1Parser.backgroundState"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterBackgroundState([NotNull] MapGrammarV1Parser.BackgroundStateContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="MapGrammarV1Parser.backgroundState"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitBackgroundState([NotNull] MapGrammarV1Parser.BackgroundStateContext context);
	/// <summary>
	/// Enter a parse tree produced by <see cref="MapGrammarV1Parser.rollingnoiseState"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterRollingnoiseState([NotNull] MapGrammarV1Parser.RollingnoiseStateContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="MapGrammarV1Parser.rollingnoiseState"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitRollingnoiseState([NotNull] MapGrammarV1Parser.RollingnoiseStateContext context);
	/// <summary>
	/// Enter a parse tree produced by <see cref="MapGrammarV1Parser.fogState"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterFogState([NotNull] MapGrammarV1Parser.FogStateContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="MapGrammarV1Parser.fogState"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitFogState([NotNull] MapGrammarV1Parser.FogStateContext context);
	/// <summary>
	/// Enter a parse tree produced by <see cref="MapGrammarV1Parser.pretrainState"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterPretrainState([NotNull] MapGrammarV1Parser.PretrainStateContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="MapGrammarV1Parser.pretrainState"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitPretrainState([NotNull] MapGrammarV1Parser.PretrainStateContext context);
	/// <summary>
	/// Enter a parse tree produced by <see cref="MapGrammarV1Parser.adhesionState"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterAdhesionState([NotNull] MapGrammarV1Parser.AdhesionStateContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="MapGrammarV1Parser.adhesionState"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitAdhesionState([NotNull] MapGrammarV1Parser.AdhesionStateContext context);
	/// <summary>
	/// Enter a parse tree produced by <see cref="MapGrammarV1Parser.irregularityState"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterIrregularityState([NotNull] MapGrammarV1Parser.IrregularityStateContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="MapGrammarV1Parser.irregularityState"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitIrregularityState([NotNull] MapGrammarV1Parser.IrregularityStateContext context);
	/// <summary>
	/// Enter a parse tree produced by <see cref="MapGrammarV1Parser.soundState"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterSoundState([NotNull] MapGrammarV1Parser.SoundStateContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="MapGrammarV1Parser.soundState"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitSoundState([NotNull] MapGrammarV1Parser.SoundStateContext context);
	/// <summary>
	/// Enter a parse tree produced by <see cref="MapGrammarV1Parser.sectionState"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterSectionState([NotNull] MapGrammarV1Parser.SectionStateContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="MapGrammarV1Parser.sectionState"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitSectionState([NotNull] MapGrammarV1Parser.SectionStateContext context);
	/// <summary>
	/// Enter a parse tree produced by <see cref="MapGrammarV1Parser.lightState"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterLightState([NotNull] MapGrammarV1Parser.LightStateContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="MapGrammarV1Parser.lightState"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitLightState([NotNull] MapGrammarV1Parser.LightStateContext context);
	/// <summary>
	/// Enter a parse tree produced by <see cref="MapGrammarV1Parser.beaconState"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterBeaconState([NotNull] MapGrammarV1Parser.BeaconStateContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="MapGrammarV1Parser.beaconState"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitBeaconState([NotNull] MapGrammarV1Parser.BeaconStateContext context);
	/// <summary>
	/// Enter a parse tree produced by <see cref="MapGrammarV1Parser.flangenoiseState"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterFlangenoiseState([NotNull] MapGrammarV1Parser.FlangenoiseStateContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="MapGrammarV1Parser.flangenoiseState"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitFlangenoiseState([NotNull] MapGrammarV1Parser.FlangenoiseStateContext context);
	/// <summary>
	/// Enter a parse tree produced by <see cref="MapGrammarV1Parser.distState"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterDistState([NotNull] MapGrammarV1Parser.DistStateContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="MapGrammarV1Parser.distState"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitDistState([NotNull] MapGrammarV1Parser.DistStateContext context);
	/// <summary>
	/// Enter a parse tree produced by <see cref="MapGrammarV1Parser.repeaterState"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterRepeaterState([NotNull] MapGrammarV1Parser.RepeaterStateContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="MapGrammarV1Parser.repeaterState"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitRepeaterState([NotNull] MapGrammarV1Parser.RepeaterStateContext context);
	/// <summary>
	/// Enter a parse tree produced by <see cref="MapGrammarV1Parser.gradientState"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterGradientState([NotNull] MapGrammarV1Parser.GradientStateContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="MapGrammarV1Parser.gradientState"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitGradientState([NotNull] MapGrammarV1Parser.GradientStateContext context);
	/// <summary>
	/// Enter a parse tree produced by <see cref="MapGrammarV1Parser.signalState"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterSignalState([NotNull] MapGrammarV1Parser.SignalStateContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="MapGrammarV1Parser.signalState"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitSignalState([NotNull] MapGrammarV1Parser.SignalStateContext context);
	/// <summary>
	/// Enter a parse tree produced by <see cref="MapGrammarV1Parser.jointnoiseState"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterJointnoiseState([NotNull] MapGrammarV1Parser.JointnoiseStateContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="MapGrammarV1Parser.jointnoiseState"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitJointnoiseState([NotNull] MapGrammarV1Parser.JointnoiseStateContext context);
	/// <summary>
	/// Enter a parse tree produced by <see cref="MapGrammarV1Parser.gaugeState"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterGaugeState([NotNull] MapGrammarV1Parser.GaugeStateContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="MapGrammarV1Parser.gaugeState"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitGaugeState([NotNull] MapGrammarV1Parser.GaugeStateContext context);
	/// <summary>
	/// Enter a parse tree produced by <see cref="MapGrammarV1Parser.trackState"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterTrackState([NotNull] MapGrammarV1Parser.TrackStateContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="MapGrammarV1Parser.trackState"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitTrackState([NotNull] MapGrammarV1Parser.TrackStateContext context);
	/// <summary>
	/// Enter a parse tree produced by <see cref="MapGrammarV1Parser.sound3dState"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterSound3dState([NotNull] MapGrammarV1Parser.Sound3dStateContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="MapGrammarV1Parser.sound3dState"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitSound3dState([NotNull] MapGrammarV1Parser.Sound3dStateContext context);
	/// <summary>
	/// Enter a parse tree produced by <see cref="MapGrammarV1Parser.root"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterRoot([NotNull] MapGrammarV1Parser.RootContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="MapGrammarV1Parser.root"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitRoot([NotNull] MapGrammarV1Parser.RootContext context);
	/// <summary>
	/// Enter a parse tree produced by <see cref="MapGrammarV1Parser.statement"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterStatement([NotNull] MapGrammarV1Parser.StatementContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="MapGrammarV1Parser.statement"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitStatement([NotNull] MapGrammarV1Parser.StatementContext context);
	/// <summary>
	/// Enter a parse tree produced by <see cref="MapGrammarV1Parser.gauge"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterGauge([NotNull] MapGrammarV1Parser.GaugeContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="MapGrammarV1Parser.gauge"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitGauge([NotNull] MapGrammarV1Parser.GaugeContext context);
	/// <summary>
	/// Enter a parse tree produced by <see cref="MapGrammarV1Parser.curve"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterCurve([NotNull] MapGrammarV1Parser.CurveContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="MapGrammarV1Parser.curve"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitCurve([NotNull] MapGrammarV1Parser.CurveContext context);
	/// <summary>
	/// Enter a parse tree produced by <see cref="MapGrammarV1Parser.gradient"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterGradient([NotNull] MapGrammarV1Parser.GradientContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="MapGrammarV1Parser.gradient"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitGradient([NotNull] MapGrammarV1Parser.GradientContext context);
	/// <summary>
	/// Enter a parse tree produced by <see cref="MapGrammarV1Parser.track"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterTrack([NotNull] MapGrammarV1Parser.TrackContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="MapGrammarV1Parser.track"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitTrack([NotNull] MapGrammarV1Parser.TrackContext context);
	/// <summary>
	/// Enter a parse tree produced by <see cref="MapGrammarV1Parser.structure"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterStructure([NotNull] MapGrammarV1Parser.StructureContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="MapGrammarV1Parser.structure"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitStructure([NotNull] MapGrammarV1Parser.StructureContext context);
	/// <summary>
	/// Enter a parse tree produced by <see cref="MapGrammarV1Parser.repeater"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterRepeater([NotNull] MapGrammarV1Parser.RepeaterContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="MapGrammarV1Parser.repeater"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitRepeater([NotNull] MapGrammarV1Parser.RepeaterContext context);
	/// <summary>
	/// Enter a parse tree produced by <see cref="MapGrammarV1Parser.background"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterBackground([NotNull] MapGrammarV1Parser.BackgroundContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="MapGrammarV1Parser.background"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitBackground([NotNull] MapGrammarV1Parser.BackgroundContext context);
	/// <summary>
	/// Enter a parse tree produced by <see cref="MapGrammarV1Parser.station"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterStation([NotNull] MapGrammarV1Parser.StationContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="MapGrammarV1Parser.station"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitStation([NotNull] MapGrammarV1Parser.StationContext context);
	/// <summary>
	/// Enter a parse tree produced by <see cref="MapGrammarV1Parser.section"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterSection([NotNull] MapGrammarV1Parser.SectionContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="MapGrammarV1Parser.section"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitSection([NotNull] MapGrammarV1Parser.SectionContext context);
	/// <summary>
	/// Enter a parse tree produced by <see cref="MapGrammarV1Parser.signal"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterSignal([NotNull] MapGrammarV1Parser.SignalContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="MapGrammarV1Parser.signal"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitSignal([NotNull] MapGrammarV1Parser.SignalContext context);
	/// <summary>
	/// Enter a parse tree produced by <see cref="MapGrammarV1Parser.beacon"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterBeacon([NotNull] MapGrammarV1Parser.BeaconContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="MapGrammarV1Parser.beacon"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitBeacon([NotNull] MapGrammarV1Parser.BeaconContext context);
	/// <summary>
	/// Enter a parse tree produced by <see cref="MapGrammarV1Parser.speedlimit"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterSpeedlimit([NotNull] MapGrammarV1Parser.SpeedlimitContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="MapGrammarV1Parser.speedlimit"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitSpeedlimit([NotNull] MapGrammarV1Parser.SpeedlimitContext context);
	/// <summary>
	/// Enter a parse tree produced by <see cref="MapGrammarV1Parser.pretrain"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterPretrain([NotNull] MapGrammarV1Parser.PretrainContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="MapGrammarV1Parser.pretrain"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitPretrain([NotNull] MapGrammarV1Parser.PretrainContext context);
	/// <summary>
	/// Enter a parse tree produced by <see cref="MapGrammarV1Parser.light"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterLight([NotNull] MapGrammarV1Parser.LightContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="MapGrammarV1Parser.light"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitLight([NotNull] MapGrammarV1Parser.LightContext context);
	/// <summary>
	/// Enter a parse tree produced by <see cref="MapGrammarV1Parser.fog"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterFog([NotNull] MapGrammarV1Parser.FogContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="MapGrammarV1Parser.fog"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitFog([NotNull] MapGrammarV1Parser.FogContext context);
	/// <summary>
	/// Enter a parse tree produced by <see cref="MapGrammarV1Parser.cabilluminance"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterCabilluminance([NotNull] MapGrammarV1Parser.CabilluminanceContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="MapGrammarV1Parser.cabilluminance"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitCabilluminance([NotNull] MapGrammarV1Parser.CabilluminanceContext context);
	/// <summary>
	/// Enter a parse tree produced by <see cref="MapGrammarV1Parser.irregularity"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterIrregularity([NotNull] MapGrammarV1Parser.IrregularityContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="MapGrammarV1Parser.irregularity"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitIrregularity([NotNull] MapGrammarV1Parser.IrregularityContext context);
	/// <summary>
	/// Enter a parse tree produced by <see cref="MapGrammarV1Parser.adhesion"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterAdhesion([NotNull] MapGrammarV1Parser.AdhesionContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="MapGrammarV1Parser.adhesion"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitAdhesion([NotNull] MapGrammarV1Parser.AdhesionContext context);
	/// <summary>
	/// Enter a parse tree produced by <see cref="MapGrammarV1Parser.sound"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterSound([NotNull] MapGrammarV1Parser.SoundContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="MapGrammarV1Parser.sound"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitSound([NotNull] MapGrammarV1Parser.SoundContext context);
	/// <summary>
	/// Enter a parse tree produced by <see cref="MapGrammarV1Parser.sound3d"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterSound3d([NotNull] MapGrammarV1Parser.Sound3dContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="MapGrammarV1Parser.sound3d"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitSound3d([NotNull] MapGrammarV1Parser.Sound3dContext context);
	/// <summary>
	/// Enter a parse tree produced by <see cref="MapGrammarV1Parser.rollingnoise"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterRollingnoise([NotNull] MapGrammarV1Parser.RollingnoiseContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="MapGrammarV1Parser.rollingnoise"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitRollingnoise([NotNull] MapGrammarV1Parser.RollingnoiseContext context);
	/// <summary>
	/// Enter a parse tree produced by <see cref="MapGrammarV1Parser.flangenoise"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterFlangenoise([NotNull] MapGrammarV1Parser.FlangenoiseContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="MapGrammarV1Parser.flangenoise"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitFlangenoise([NotNull] MapGrammarV1Parser.FlangenoiseContext context);
	/// <summary>
	/// Enter a parse tree produced by <see cref="MapGrammarV1Parser.jointnoise"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterJointnoise([NotNull] MapGrammarV1Parser.JointnoiseContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="MapGrammarV1Parser.jointnoise"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitJointnoise([NotNull] MapGrammarV1Parser.JointnoiseContext context);
	/// <summary>
	/// Enter a parse tree produced by <see cref="MapGrammarV1Parser.train"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterTrain([NotNull] MapGrammarV1Parser.TrainContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="MapGrammarV1Parser.train"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitTrain([NotNull] MapGrammarV1Parser.TrainContext context);
	/// <summary>
	/// Enter a parse tree produced by <see cref="MapGrammarV1Parser.legacy"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterLegacy([NotNull] MapGrammarV1Parser.LegacyContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="MapGrammarV1Parser.legacy"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitLegacy([NotNull] MapGrammarV1Parser.LegacyContext context);
	/// <summary>
	/// Enter a parse tree produced by <see cref="MapGrammarV1Parser.args"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterArgs([NotNull] MapGrammarV1Parser.ArgsContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="MapGrammarV1Parser.args"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitArgs([NotNull] MapGrammarV1Parser.ArgsContext context);
	/// <summary>
	/// Enter a parse tree produced by <see cref="MapGrammarV1Parser.arg"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterArg([NotNull] MapGrammarV1Parser.ArgContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="MapGrammarV1Parser.arg"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitArg([NotNull] MapGrammarV1Parser.ArgContext context);
	/// <summary>
	/// Enter a parse tree produced by <see cref="MapGrammarV1Parser.string"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterString([NotNull] MapGrammarV1Parser.StringContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="MapGrammarV1Parser.string"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitString([NotNull] MapGrammarV1Parser.StringContext context);
	/// <summary>
	/// Enter a parse tree produced by <see cref="MapGrammarV1Parser.string_text"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterString_text([NotNull] MapGrammarV1Parser.String_textContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="MapGrammarV1Parser.string_text"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitString_text([NotNull] MapGrammarV1Parser.String_textContext context);
}
} // namespace Bve5_Parsing.MapGrammar.V1Parser.SyntaxDefinitions
