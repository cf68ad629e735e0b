using System;
using Antlr4.Runtime.Misc;
using IParseTreeListener = Antlr4.Runtime.Tree.IParseTreeListener;

namespace Bve5_Parsing.ScenarioGrammar.SyntaxDefinitions
{
    /// <summary>
    /// This interface defines a complete listener for a parse tree produced by
    /// <see cref="ScenarioGrammarParser"/>.
    /// </summary>
    [System.CodeDom.Compiler.GeneratedCode("ANTLR", "4.6.6")]
    [System.CLSCompliant(false)]
    public interface IScenarioGrammarParserListener : IParseTreeListener
    {
        /// <summary>
        /// Enter a parse tree produced by the <c>imageState</c>
        /// labeled alternative in <see cref="ScenarioGrammarParser.state"/>.
        /// </summary>
        /// <param name="context">The parse tree.</param>
        void EnterImageState([NotNull] ScenarioGrammarParser.ImageStateContext context);
        /// <summary>
        /// Exit a parse tree produced by the <c>imageState</c>
        /// labeled alternative in <see cref="ScenarioGrammarParser.state"/>.
        /// </summary>
        /// <param name="context">The parse tree.</param>
        void ExitImageState([NotNull] ScenarioGrammarParser.ImageStateContext context);
        /// <summary>
        /// Enter a parse tree produced by the <c>commentState</c>
        /// labeled alternative in <see cref="ScenarioGrammarParser.state"/>.
        /// </summary>
        /// <param name="context">The parse tree.</param>
        void EnterCommentState([NotNull] ScenarioGrammarParser.CommentStateContext context);
        /// <summary>
        /// Exit a parse tree produced by the <c>commentState</c>
        /// labeled alternative in <see cref="ScenarioGrammarParser.state"/>.
        /// </summary>
        /// <param name="context">The parse tree.</param>
        void ExitCommentState([NotNull] ScenarioGrammarParser.CommentStateContext context);
        /// <summary>
        /// Enter a parse tree produced by the <c>routeTitleState</c>
        /// labeled alternative in <see cref="ScenarioGrammarParser.state"/>.
        /// </summary>
        /// <param name="context">The parse tree.</param>
        void EnterRouteTitleState([NotNull] ScenarioGrammarParser.RouteTitleStateContext context);
        /// <summary>
        /// Exit a parse tree produced by the <c>routeTitleState</c>
        /// labeled alternative in <see cref="ScenarioGrammarParser.state"/>.
        /// </summary>
        /// <param name="context">The parse tree.</param>
        void ExitRouteTitleState([NotNull] ScenarioGrammarParser.RouteTitleStateContext context);
        /// <summary>
        /// Enter a parse tree produced by the <c>vehicleTitleState</c>
        /// labeled alternative in <see cref="ScenarioGrammarParser.state"/>.
        /// </summary>
        /// <param name="context">The parse tree.</param>
        void EnterVehicleTitleState([NotNull] ScenarioGrammarParser.VehicleTitleStateContext context);
        /// <summary>
        /// Exit a parse tree produced by the <c>vehicleTitleState</c>
        /// labeled alternative in <see cref="ScenarioGrammarParser.state"/>.
        /// </summary>
        /// <param name="context">The parse tree.</param>
        void ExitVehicleTitleState([NotNull] ScenarioGrammarParser.VehicleTitleStateContext context);
        /// <summary>
        /// Enter a parse tree produced by the <c>routeState</c>
        /// labeled alternative in <see cref="ScenarioGrammarParser.state"/>.
        /// </summary>
        /// <param name="context">The parse tree.</param>
        void EnterRouteState([NotNull] ScenarioGrammarParser.RouteStateContext context);
        /// <summary>
        /// Exit a parse tree produced by the <c>routeState</c>
        /// labeled alternative in <see cref="ScenarioGrammarParser.state"/>.
        /// </summary>
        /// <param name="context">The parse tree.</param>
        void ExitRouteState([NotNull] ScenarioGrammarParser.RouteStateContext context);
        /// <summary>
        /// Enter a parse tree produced by the <c>titleState</c>
        /// labeled alternative in <see cref="ScenarioGrammarParser.state"/>.
        /// </summary>
        /// <param name="context">The parse tree.</param>
        void EnterTitleState([NotNull] ScenarioGrammarParser.TitleStateContext context);
        /// <summary>
        /// Exit a parse tree produced by the <c>titleState</c>
        /// labeled alternative in <see cref="ScenarioGrammarParser.state"/>.
        /// </summary>
        /// <param name="context">The parse tree.</param>
        void ExitTitleState([NotNull] ScenarioGrammarParser.TitleStateContext context);
        /// <summary>
        /// Enter a parse tree produced by the <c>authorState</c>
        /// labeled alternative in <see cref="ScenarioGrammarParser.state"/>.
        /// </summary>
        /// <param name="context">The parse tree.</param>
        void EnterAuthorState([NotNull] ScenarioGrammarParser.AuthorStateContext context);
        /// <summary>
        /// Exit a parse tree produced by the <c>authorState</c>
        /// labeled alternative in <see cref="ScenarioGrammarParser.state"/>.
        /// </summary>
        /// <param name="context">The parse tree.</param>
        void ExitAuthorState([NotNull] ScenarioGrammarParser.AuthorStateContext context);
        /// <summary>
        /// Enter a parse tree produced by the <c>vehicleState</c>
        /// labeled alternative in <see cref="ScenarioGrammarParser.state"/>.
        /// </summary>
        /// <param name="context">The parse tree.</param>
        void EnterVehicleState([NotNull] ScenarioGrammarParser.VehicleStateContext context);
        /// <summary>
        /// Exit a parse tree produced by the <c>vehicleState</c>
        /// labeled alternative in <see cref="ScenarioGrammarParser.state"/>.
        /// </summary>
        /// <param name="context">The parse tree.</param>
        void ExitVehicleState([NotNull] ScenarioGrammarParser.VehicleStateContext context);
        /// <summary>
        /// Enter a parse tree produced by <see cref="ScenarioGrammarParser.root"/>.
        /// </summary>
        /// <param name="context">The parse tree.</param>
        void EnterRoot([NotNull] ScenarioGrammarParser.RootContext context);
        /// <summary>
        /// Exit a parse tree produced by <see cref="ScenarioGrammarParser.root"/>.
        /// </summary>
        /// <param name="context">The parse tree.</param>
        void ExitRoot([NotNull] ScenarioGrammarParser.RootContext context);
        /// <summary>
        /// Enter a parse tree produced by <see cref="ScenarioGrammarParser.statement"/>.
        /// </summary>
        /// <param name="context">The parse tree.</param>
        void EnterStatement([NotNull] ScenarioGrammarParser.StatementContext context);
        /// <summary>
        /// Exit a parse tree produced by <see cref="ScenarioGrammarParser.statement"/>.
        /// </summary>
        /// <param name="context">The parse tree.</param>
        void ExitStatement([NotNull] ScenarioGrammarParser.StatementContext context);
        /// <summary>
        /// Enter a parse tree produced by <see cref="ScenarioGrammarParser.encoding"/>.
        /// </summary>
        /// <param name="context">The parse tree.</param>
        void EnterEncoding([NotNull] ScenarioGrammarParser.EncodingContext context);
        /// <summary>
        /// Exit a parse tree produced by <see cref="ScenarioGrammarParser.encoding"/>.
        /// </summary>
        /// <param name="context">The parse tree.</param>
        void ExitEncoding([NotNull] ScenarioGrammarParser.EncodingContext context);
        /// <summary>
        /// Enter a parse tree produced by <see cref="ScenarioGrammarParser.encode_string"/>.
        /// </summary>
        /// <param name="context">The parse tree.</param>
        void EnterEncode_string([NotNull] ScenarioGrammarParser.Encode_stringContext context);
        /// <summary>
        /// Exit a parse tree produced by <see cref="ScenarioGrammarParser.encode_string"/>.
        /// </summary>
        /// <param name="context">The parse tree.</param>
        void ExitEncode_string([NotNull] ScenarioGrammarParser.Encode_stringContext context);
        /// <summary>
        /// Enter a parse tree produced by <see cref="ScenarioGrammarParser.weight_path"/>.
        /// </summary>
        /// <param name="context">The parse tree.</param>
        void EnterWeight_path([NotNull] ScenarioGrammarParser.Weight_pathContext context);
        /// <summary>
        /// Exit a parse tree produced by <see cref="ScenarioGrammarParser.weight_path"/>.
        /// </summary>
        /// <param name="context">The parse tree.</param>
        void ExitWeight_path([NotNull] ScenarioGrammarParser.Weight_pathContext context);
        /// <summary>
        /// Enter a parse tree produced by <see cref="ScenarioGrammarParser.string"/>.
        /// </summary>
        /// <param name="context">The parse tree.</param>
        void EnterString([NotNull] ScenarioGrammarParser.StringContext context);
        /// <summary>
        /// Exit a parse tree produced by <see cref="ScenarioGrammarParser.string"/>.
        /// </summary>
        /// <param name="context">The parse tree.</param>
        void ExitString([NotNull] ScenarioGrammarParser.StringContext context);
    }
}
