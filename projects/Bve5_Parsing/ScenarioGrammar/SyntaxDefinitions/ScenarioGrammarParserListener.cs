namespace Bve5_Parsing.ScenarioGrammar.SyntaxDefinitions {
using Antlr4.Runtime.Misc;
using IParseTreeListener = Antlr4.Runtime.Tree.IParseTreeListener;
using IToken = Antlr4.Runtime.IToken;

/// <summary>
/// This interface defines a complete listener for a parse tree produced by
/// <see cref="ScenarioGrammarParser"/>.
/// </summary>
[System.CodeDom.Compiler.GeneratedCode("ANTLR", "4.6.6")]
[System.CLSCompliant(false)]
public interface IScenarioGrammarParserListener : IParseTreeListener {
	/// <summary>
	/// Enter a parse tree produced by <see cref="ScenarioGrammarParser.root"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterRoot([NotNull] ScenarioGrammarParser.RootContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="ScenarioGrammarParser.root"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitRoot([NotNull] ScenarioGrammarParser.RootContext context);
	/// <summary>
	/// Enter a parse tree produced by the <c>ImageState</c>
	/// labeled alternative in <see cref="ScenarioGrammarParser.statement"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterImageState([NotNull] ScenarioGrammarParser.ImageStateContext context);
	/// <summary>
	/// Exit a parse tree produced by the <c>ImageState</c>
	/// labeled alternative in <see cref="ScenarioGrammarParser.statement"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitImageState([NotNull] ScenarioGrammarParser.ImageStateContext context);
	/// <summary>
	/// Enter a parse tree produced by the <c>CommentState</c>
	/// labeled alternative in <see cref="ScenarioGrammarParser.statement"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterCommentState([NotNull] ScenarioGrammarParser.CommentStateContext context);
	/// <summary>
	/// Exit a parse tree produced by the <c>CommentState</c>
	/// labeled alternative in <see cref="ScenarioGrammarParser.statement"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitCommentState([NotNull] ScenarioGrammarParser.CommentStateContext context);
	/// <summary>
	/// Enter a parse tree produced by the <c>RouteTitleState</c>
	/// labeled alternative in <see cref="ScenarioGrammarParser.statement"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterRouteTitleState([NotNull] ScenarioGrammarParser.RouteTitleStateContext context);
	/// <summary>
	/// Exit a parse tree produced by the <c>RouteTitleState</c>
	/// labeled alternative in <see cref="ScenarioGrammarParser.statement"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitRouteTitleState([NotNull] ScenarioGrammarParser.RouteTitleStateContext context);
	/// <summary>
	/// Enter a parse tree produced by the <c>VehicleTitleState</c>
	/// labeled alternative in <see cref="ScenarioGrammarParser.statement"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterVehicleTitleState([NotNull] ScenarioGrammarParser.VehicleTitleStateContext context);
	/// <summary>
	/// Exit a parse tree produced by the <c>VehicleTitleState</c>
	/// labeled alternative in <see cref="ScenarioGrammarParser.statement"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitVehicleTitleState([NotNull] ScenarioGrammarParser.VehicleTitleStateContext context);
	/// <summary>
	/// Enter a parse tree produced by the <c>RouteState</c>
	/// labeled alternative in <see cref="ScenarioGrammarParser.statement"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterRouteState([NotNull] ScenarioGrammarParser.RouteStateContext context);
	/// <summary>
	/// Exit a parse tree produced by the <c>RouteState</c>
	/// labeled alternative in <see cref="ScenarioGrammarParser.statement"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitRouteState([NotNull] ScenarioGrammarParser.RouteStateContext context);
	/// <summary>
	/// Enter a parse tree produced by the <c>TitleState</c>
	/// labeled alternative in <see cref="ScenarioGrammarParser.statement"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterTitleState([NotNull] ScenarioGrammarParser.TitleStateContext context);
	/// <summary>
	/// Exit a parse tree produced by the <c>TitleState</c>
	/// labeled alternative in <see cref="ScenarioGrammarParser.statement"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitTitleState([NotNull] ScenarioGrammarParser.TitleStateContext context);
	/// <summary>
	/// Enter a parse tree produced by the <c>AuthorState</c>
	/// labeled alternative in <see cref="ScenarioGrammarParser.statement"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterAuthorState([NotNull] ScenarioGrammarParser.AuthorStateContext context);
	/// <summary>
	/// Exit a parse tree produced by the <c>AuthorState</c>
	/// labeled alternative in <see cref="ScenarioGrammarParser.statement"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitAuthorState([NotNull] ScenarioGrammarParser.AuthorStateContext context);
	/// <summary>
	/// Enter a parse tree produced by the <c>VehicleState</c>
	/// labeled alternative in <see cref="ScenarioGrammarParser.statement"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterVehicleState([NotNull] ScenarioGrammarParser.VehicleStateContext context);
	/// <summary>
	/// Exit a parse tree produced by the <c>VehicleState</c>
	/// labeled alternative in <see cref="ScenarioGrammarParser.statement"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitVehicleState([NotNull] ScenarioGrammarParser.VehicleStateContext context);
	/// <summary>
	/// Enter a parse tree produced by <see cref="ScenarioGrammarParser.encoding"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterEncoding([NotNull] ScenarioGrammarParser.EncodingContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="ScenarioGrammarParser.encoding"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitEncoding([NotNull] ScenarioGrammarParser.EncodingContext context);
	/// <summary>
	/// Enter a parse tree produced by <see cref="ScenarioGrammarParser.encode_string"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterEncode_string([NotNull] ScenarioGrammarParser.Encode_stringContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="ScenarioGrammarParser.encode_string"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitEncode_string([NotNull] ScenarioGrammarParser.Encode_stringContext context);
	/// <summary>
	/// Enter a parse tree produced by <see cref="ScenarioGrammarParser.weight_path"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterWeight_path([NotNull] ScenarioGrammarParser.Weight_pathContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="ScenarioGrammarParser.weight_path"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitWeight_path([NotNull] ScenarioGrammarParser.Weight_pathContext context);
	/// <summary>
	/// Enter a parse tree produced by <see cref="ScenarioGrammarParser.string"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterString([NotNull] ScenarioGrammarParser.StringContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="ScenarioGrammarParser.string"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitString([NotNull] ScenarioGrammarParser.StringContext context);
}
} // namespace Bve5_Parsing.ScenarioGrammar.SyntaxDefinitions
