using System;
using Antlr4.Runtime.Misc;
using Antlr4.Runtime.Tree;

namespace Bve5_Parsing.ScenarioGrammar.SyntaxDefinitions
{
    /// <summary>
    /// This interface defines a complete generic visitor for a parse tree produced
    /// by <see cref="ScenarioGrammarParser"/>.
    /// </summary>
    /// <typeparam name="Result">The return type of the visit operation.</typeparam>
    [System.CodeDom.Compiler.GeneratedCode("ANTLR", "4.6.6")]
    [System.CLSCompliant(false)]
    public interface IScenarioGrammarParserVisitor<Result> : IParseTreeVisitor<Result> {
        /// <summary>
        /// Visit a parse tree produced by the <c>imageState</c>
        /// labeled alternative in <see cref="ScenarioGrammarParser.state"/>.
        /// </summary>
        /// <param name="context">The parse tree.</param>
        /// <return>The visitor result.</return>
        Result VisitImageState([NotNull] ScenarioGrammarParser.ImageStateContext context);
        /// <summary>
        /// Visit a parse tree produced by the <c>commentState</c>
        /// labeled alternative in <see cref="ScenarioGrammarParser.state"/>.
        /// </summary>
        /// <param name="context">The parse tree.</param>
        /// <return>The visitor result.</return>
        Result VisitCommentState([NotNull] ScenarioGrammarParser.CommentStateContext context);
        /// <summary>
        /// Visit a parse tree produced by the <c>routeTitleState</c>
        /// labeled alternative in <see cref="ScenarioGrammarParser.state"/>.
        /// </summary>
        /// <param name="context">The parse tree.</param>
        /// <return>The visitor result.</return>
        Result VisitRouteTitleState([NotNull] ScenarioGrammarParser.RouteTitleStateContext context);
        /// <summary>
        /// Visit a parse tree produced by the <c>vehicleTitleState</c>
        /// labeled alternative in <see cref="ScenarioGrammarParser.state"/>.
        /// </summary>
        /// <param name="context">The parse tree.</param>
        /// <return>The visitor result.</return>
        Result VisitVehicleTitleState([NotNull] ScenarioGrammarParser.VehicleTitleStateContext context);
        /// <summary>
        /// Visit a parse tree produced by the <c>routeState</c>
        /// labeled alternative in <see cref="ScenarioGrammarParser.state"/>.
        /// </summary>
        /// <param name="context">The parse tree.</param>
        /// <return>The visitor result.</return>
        Result VisitRouteState([NotNull] ScenarioGrammarParser.RouteStateContext context);
        /// <summary>
        /// Visit a parse tree produced by the <c>titleState</c>
        /// labeled alternative in <see cref="ScenarioGrammarParser.state"/>.
        /// </summary>
        /// <param name="context">The parse tree.</param>
        /// <return>The visitor result.</return>
        Result VisitTitleState([NotNull] ScenarioGrammarParser.TitleStateContext context);
        /// <summary>
        /// Visit a parse tree produced by the <c>authorState</c>
        /// labeled alternative in <see cref="ScenarioGrammarParser.state"/>.
        /// </summary>
        /// <param name="context">The parse tree.</param>
        /// <return>The visitor result.</return>
        Result VisitAuthorState([NotNull] ScenarioGrammarParser.AuthorStateContext context);
        /// <summary>
        /// Visit a parse tree produced by the <c>vehicleState</c>
        /// labeled alternative in <see cref="ScenarioGrammarParser.state"/>.
        /// </summary>
        /// <param name="context">The parse tree.</param>
        /// <return>The visitor result.</return>
        Result VisitVehicleState([NotNull] ScenarioGrammarParser.VehicleStateContext context);
        /// <summary>
        /// Visit a parse tree produced by <see cref="ScenarioGrammarParser.root"/>.
        /// </summary>
        /// <param name="context">The parse tree.</param>
        /// <return>The visitor result.</return>
        Result VisitRoot([NotNull] ScenarioGrammarParser.RootContext context);
        /// <summary>
        /// Visit a parse tree produced by <see cref="ScenarioGrammarParser.statement"/>.
        /// </summary>
        /// <param name="context">The parse tree.</param>
        /// <return>The visitor result.</return>
        Result VisitStatement([NotNull] ScenarioGrammarParser.StatementContext context);
        /// <summary>
        /// Visit a parse tree produced by <see cref="ScenarioGrammarParser.encoding"/>.
        /// </summary>
        /// <param name="context">The parse tree.</param>
        /// <return>The visitor result.</return>
        Result VisitEncoding([NotNull] ScenarioGrammarParser.EncodingContext context);
        /// <summary>
        /// Visit a parse tree produced by <see cref="ScenarioGrammarParser.encode_string"/>.
        /// </summary>
        /// <param name="context">The parse tree.</param>
        /// <return>The visitor result.</return>
        Result VisitEncode_string([NotNull] ScenarioGrammarParser.Encode_stringContext context);
        /// <summary>
        /// Visit a parse tree produced by <see cref="ScenarioGrammarParser.weight_path"/>.
        /// </summary>
        /// <param name="context">The parse tree.</param>
        /// <return>The visitor result.</return>
        Result VisitWeight_path([NotNull] ScenarioGrammarParser.Weight_pathContext context);
        /// <summary>
        /// Visit a parse tree produced by <see cref="ScenarioGrammarParser.string"/>.
        /// </summary>
        /// <param name="context">The parse tree.</param>
        /// <return>The visitor result.</return>
        Result VisitString([NotNull] ScenarioGrammarParser.StringContext context);
    }
}
