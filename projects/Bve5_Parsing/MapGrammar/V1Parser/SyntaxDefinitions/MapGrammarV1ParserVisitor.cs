namespace Bve5_Parsing.MapGrammar.V1Parser.SyntaxDefinitions {
using Antlr4.Runtime.Misc;

/// <summary>
/// This interface defines a complete generic visitor for a parse tree produced
/// by <see cref="MapGrammarV1Parser"/>.
/// </summary>
/// <typeparam name="Result">The return type of the visit operation.</typeparam>
[System.CodeDom.Compiler.GeneratedCode("ANTLR", "4.6.6")]
[System.CLSCompliant(false)]
public interface IMapGrammarV1ParserVisitor<Result> : Antlr4.Runtime.Tree.IParseTreeVisitor<Result> {
	/// <summary>
	/// Visit a parse tree produced by <see cref="MapGrammarV1Parser.structureState"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	Result VisitStructureState([NotNull] MapGrammarV1Parser.StructureStateContext context);
	/// <summary>
	/// Visit a parse tree produced by <see cref="MapGrammarV1Parser.cabilluminanceState"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	Result VisitCabilluminanceState([NotNull] MapGrammarV1Parser.CabilluminanceStateContext context);
	/// <summary>
	/// Visit a parse tree produced by <see cref="MapGrammarV1Parser.stationState"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	Result VisitStationState([NotNull] MapGrammarV1Parser.StationStateContext context);
	/// <summary>
	/// Visit a parse tree produced by <see cref="MapGrammarV1Parser.speedlimitState"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	Result VisitSpeedlimitState([NotNull] MapGrammarV1Parser.SpeedlimitStateContext context);
	/// <summary>
	/// Visit a parse tree produced by <see cref="MapGrammarV1Parser.legacyState"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	Result VisitLegacyState([NotNull] MapGrammarV1Parser.LegacyStateContext context);
	/// <summary>
	/// Visit a parse tree produced by <see cref="MapGrammarV1Parser.trainState"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	Result VisitTrainState([NotNull] MapGrammarV1Parser.TrainStateContext context);
	/// <summary>
	/// Visit a parse tree produced by <see cref="MapGrammarV1Parser.curveState"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	Result VisitCurveState([NotNull] MapGrammarV1Parser.CurveStateContext context);
	/// <summary>
	/// Visit a parse tree produced by <see cref="MapGrammarV1Parser.backgroundState"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	Result VisitBackgroundState([NotNull] MapGrammarV1Parser.BackgroundStateContext context);
	/// <summary>
	/// Visit a parse tree produced by <see cref="MapGrammarV1Parser.rollingnoiseState"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	Result VisitRollingnoiseState([NotNull] MapGrammarV1Parser.RollingnoiseStateContext context);
	/// <summary>
	/// Visit a parse tree produced by <see cref="MapGrammarV1Parser.fogState"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	Result VisitFogState([NotNull] MapGrammarV1Parser.FogStateContext context);
	/// <summary>
	/// Visit a parse tree produced by <see cref="MapGrammarV1Parser.pretrainState"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	Result VisitPretrainState([NotNull] MapGrammarV1Parser.PretrainStateContext context);
	/// <summary>
	/// Visit a parse tree produced by <see cref="MapGrammarV1Parser.adhesionState"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	Result VisitAdhesionState([NotNull] MapGrammarV1Parser.AdhesionStateContext context);
	/// <summary>
	/// Visit a parse tree produced by <see cref="MapGrammarV1Parser.irregularityState"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	Result VisitIrregularityState([NotNull] MapGrammarV1Parser.IrregularityStateContext context);
	/// <summary>
	/// Visit a parse tree produced by <see cref="MapGrammarV1Parser.soundState"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	Result VisitSoundState([NotNull] MapGrammarV1Parser.SoundStateContext context);
	/// <summary>
	/// Visit a parse tree produced by <see cref="MapGrammarV1Parser.sectionState"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	Result VisitSectionState([NotNull] MapGrammarV1Parser.SectionStateContext context);
	/// <summary>
	/// Visit a parse tree produced by <see cref="MapGrammarV1Parser.lightState"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	Result VisitLightState([NotNull] MapGrammarV1Parser.LightStateContext context);
	/// <summary>
	/// Visit a parse tree produced by <see cref="MapGrammarV1Parser.beaconState"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	Result VisitBeaconState([NotNull] MapGrammarV1Parser.BeaconStateContext context);
	/// <summary>
	/// Visit a parse tree produced by <see cref="MapGrammarV1Parser.flangenoiseState"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	Result VisitFlangenoiseState([NotNull] MapGrammarV1Parser.FlangenoiseStateContext context);
	/// <summary>
	/// Visit a parse tree produced by <see cref="MapGrammarV1Parser.distState"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	Result VisitDistState([NotNull] MapGrammarV1Parser.DistStateContext context);
	/// <summary>
	/// Visit a parse tree produced by <see cref="MapGrammarV1Parser.repeaterState"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	Result VisitRepeaterState([NotNull] MapGrammarV1Parser.RepeaterStateContext context);
	/// <summary>
	/// Visit a parse tree produced by <see cref="MapGrammarV1Parser.gradientState"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	Result VisitGradientState([NotNull] MapGrammarV1Parser.GradientStateContext context);
	/// <summary>
	/// Visit a parse tree produced by <see cref="MapGrammarV1Parser.signalState"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	Result VisitSignalState([NotNull] MapGrammarV1Parser.SignalStateContext context);
	/// <summary>
	/// Visit a parse tree produced by <see cref="MapGrammarV1Parser.jointnoiseState"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	Result VisitJointnoiseState([NotNull] MapGrammarV1Parser.JointnoiseStateContext context);
	/// <summary>
	/// Visit a parse tree produced by <see cref="MapGrammarV1Parser.gaugeState"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	Result VisitGaugeState([NotNull] MapGrammarV1Parser.GaugeStateContext context);
	/// <summary>
	/// Visit a parse tree produced by <see cref="MapGrammarV1Parser.trackState"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	Result VisitTrackState([NotNull] MapGrammarV1Parser.TrackStateContext context);
	/// <summary>
	/// Visit a parse tree produced by <see cref="MapGrammarV1Parser.sound3dState"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	Result VisitSound3dState([NotNull] MapGrammarV1Parser.Sound3dStateContext context);
	/// <summary>
	/// Visit a parse tree produced by <see cref="MapGrammarV1Parser.root"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	Result VisitRoot([NotNull] MapGrammarV1Parser.RootContext context);
	/// <summary>
	/// Visit a parse tree produced by <see cref="MapGrammarV1Parser.statement"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	Result VisitStatement([NotNull] MapGrammarV1Parser.StatementContext context);
	/// <summary>
	/// Visit a parse tree produced by <see cref="MapGrammarV1Parser.gauge"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	Result VisitGauge([NotNull] MapGrammarV1Parser.GaugeContext context);
	/// <summary>
	/// Visit a parse tree produced by <see cref="MapGrammarV1Parser.curve"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	Result VisitCurve([NotNull] MapGrammarV1Parser.CurveContext context);
	/// <summary>
	/// Visit a parse tree produced by <see cref="MapGrammarV1Parser.gradient"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	Result VisitGradient([NotNull] MapGrammarV1Parser.GradientContext context);
	/// <summary>
	/// Visit a parse tree produced by <see cref="MapGrammarV1Parser.track"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	Result VisitTrack([NotNull] MapGrammarV1Parser.TrackContext context);
	/// <summary>
	/// Visit a parse tree produced by <see cref="MapGrammarV1Parser.structure"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	Result VisitStructure([NotNull] MapGrammarV1Parser.StructureContext context);
	/// <summary>
	/// Visit a parse tree produced by <see cref="MapGrammarV1Parser.repeater"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	Result VisitRepeater([NotNull] MapGrammarV1Parser.RepeaterContext context);
	/// <summary>
	/// Visit a parse tree produced by <see cref="MapGrammarV1Parser.background"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	Result VisitBackground([NotNull] MapGrammarV1Parser.BackgroundContext context);
	/// <summary>
	/// Visit a parse tree produced by <see cref="MapGrammarV1Parser.station"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	Result VisitStation([NotNull] MapGrammarV1Parser.StationContext context);
	/// <summary>
	/// Visit a parse tree produced by <see cref="MapGrammarV1Parser.section"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	Result VisitSection([NotNull] MapGrammarV1Parser.SectionContext context);
	/// <summary>
	/// Visit a parse tree produced by <see cref="MapGrammarV1Parser.signal"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	Result VisitSignal([NotNull] MapGrammarV1Parser.SignalContext context);
	/// <summary>
	/// Visit a parse tree produced by <see cref="MapGrammarV1Parser.beacon"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	Result VisitBeacon([NotNull] MapGrammarV1Parser.BeaconContext context);
	/// <summary>
	/// Visit a parse tree produced by <see cref="MapGrammarV1Parser.speedlimit"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	Result VisitSpeedlimit([NotNull] MapGrammarV1Parser.SpeedlimitContext context);
	/// <summary>
	/// Visit a parse tree produced by <see cref="MapGrammarV1Parser.pretrain"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	Result VisitPretrain([NotNull] MapGrammarV1Parser.PretrainContext context);
	/// <summary>
	/// Visit a parse tree produced by <see cref="MapGrammarV1Parser.light"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	Result VisitLight([NotNull] MapGrammarV1Parser.LightContext context);
	/// <summary>
	/// Visit a parse tree produced by <see cref="MapGrammarV1Parser.fog"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	Result VisitFog([NotNull] MapGrammarV1Parser.FogContext context);
	/// <summary>
	/// Visit a parse tree produced by <see cref="MapGrammarV1Parser.cabilluminance"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	Result VisitCabilluminance([NotNull] MapGrammarV1Parser.CabilluminanceContext context);
	/// <summary>
	/// Visit a parse tree produced by <see cref="MapGrammarV1Parser.irregularity"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	Result VisitIrregularity([NotNull] MapGrammarV1Parser.IrregularityContext context);
	/// <summary>
	/// Visit a parse tree produced by <see cref="MapGrammarV1Parser.adhesion"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	Result VisitAdhesion([NotNull] MapGrammarV1Parser.AdhesionContext context);
	/// <summary>
	/// Visit a parse tree produced by <see cref="MapGrammarV1Parser.sound"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	Result VisitSound([NotNull] MapGrammarV1Parser.SoundContext context);
	/// <summary>
	/// Visit a parse tree produced by <see cref="MapGrammarV1Parser.sound3d"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	Result VisitSound3d([NotNull] MapGrammarV1Parser.Sound3dContext context);
	/// <summary>
	/// Visit a parse tree produced by <see cref="MapGrammarV1Parser.rollingnoise"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	Result VisitRollingnoise([NotNull] MapGrammarV1Parser.RollingnoiseContext context);
	/// <summary>
	/// Visit a parse tree produced by <see cref="MapGrammarV1Parser.flangenoise"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	Result VisitFlangenoise([NotNull] MapGrammarV1Parser.FlangenoiseContext context);
	/// <summary>
	/// Visit a parse tree produced by <see cref="MapGrammarV1Parser.jointnoise"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	Result VisitJointnoise([NotNull] MapGrammarV1Parser.JointnoiseContext context);
	/// <summary>
	/// Visit a parse tree produced by <see cref="MapGrammarV1Parser.train"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	Result VisitTrain([NotNull] MapGrammarV1Parser.TrainContext context);
	/// <summary>
	/// Visit a parse tree produced by <see cref="MapGrammarV1Parser.legacy"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	Result VisitLegacy([NotNull] MapGrammarV1Parser.LegacyContext context);
	/// <summary>
	/// Visit a parse tree produced by <see cref="MapGrammarV1Parser.args"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	Result VisitArgs([NotNull] MapGrammarV1Parser.ArgsContext context);
	/// <summary>
	/// Visit a parse tree produced by <see cref="MapGrammarV1Parser.arg"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	Result VisitArg([NotNull] MapGrammarV1Parser.ArgContext context);
	/// <summary>
	/// Visit a parse tree produced by <see cref="MapGrammarV1Parser.string"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	Result VisitString([NotNull] MapGrammarV1Parser.StringContext context);
	/// <summary>
	/// Visit a parse tree produced by <see cref="MapGrammarV1Parser.string_text"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	Result VisitString_text([NotNull] MapGrammarV1Parser.String_textContext context);
}
} // namespace Bve5_Parsing.MapGrammar.V1Parser.SyntaxDefinitions
