using System.Collections.Generic;
using System.Linq;
using Antlr4.Runtime;
using Antlr4.Runtime.Tree;
using Bve5_Parsing.MapGrammar.V1Parser.SyntaxDefinitions;
using Bve5_Parsing.MapGrammar.V2Parser.SyntaxDefinitions;
using Bve5_Parsing.ScenarioGrammar.SyntaxDefinitions;
using Xunit;
using V1 = Bve5_Parsing.MapGrammar.V1Parser.SyntaxDefinitions.MapGrammarV1Parser;
using V2 = Bve5_Parsing.MapGrammar.V2Parser.SyntaxDefinitions.MapGrammarV2Parser;

namespace Tests.Bve5Parsing
{
	public class Bve5ParsingTests
	{
		/// <summary>Collects syntax errors as "line:column".</summary>
		class Errors : BaseErrorListener
		{
			public readonly List<string> Seen = new List<string>();
			public override void SyntaxError(IRecognizer recognizer, IToken offendingSymbol, int line, int charPositionInLine, string msg, RecognitionException e) { Seen.Add(line + ":" + charPositionInLine); }
		}

		static P Parse<P>(P parser, Errors errors) where P : Parser
		{
			parser.RemoveErrorListeners();
			parser.AddErrorListener(errors);
			return parser;
		}

		class ScenarioSeen : ScenarioGrammarParserBaseListener
		{
			public readonly List<string> Seen = new List<string>();
			public override void ExitEncoding(ScenarioGrammarParser.EncodingContext c) { Seen.Add("enc " + c.text); }
			public override void EnterTitleState(ScenarioGrammarParser.TitleStateContext c) { Seen.Add("title " + c.@string().GetText()); }
			public override void EnterCommentState(ScenarioGrammarParser.CommentStateContext c) { Seen.Add("comment " + c.@string().GetText()); }
			public override void EnterRouteState(ScenarioGrammarParser.RouteStateContext c) { Seen.Add("route " + string.Join("|", c.weight_path().Select(w => w.path.Text + "*" + w.NUM()?.GetText()))); }
			public override void EnterVehicleState(ScenarioGrammarParser.VehicleStateContext c) { Seen.Add("vehicle " + string.Join("|", c.weight_path().Select(w => w.path.Text + "*" + w.NUM()?.GetText()))); }
		}

		[Fact]
		public void ScenarioParserReadsTitleRouteVehicleAndCommentLines()
		{
			var errors = new Errors();
			var parser = Parse(new ScenarioGrammarParser(new CommonTokenStream(new ScenarioGrammarLexer(new AntlrInputStream(
				"BveTs Scenario 0.01:utf-8\n# note\ntitle = My Line\nRoute = a map.txt * 3 | b.txt\nVehicle = v.txt\nComment = one; two\n")))), errors);
			var seen = new ScenarioSeen();
			ParseTreeWalker.Default.Walk(seen, parser.root());
			Assert.Empty(errors.Seen);
			Assert.Equal(new[] { "enc utf-8", "title My Line", "route a map.txt*3|b.txt*", "vehicle v.txt*", "comment one; two" }, seen.Seen);
		}

		class MapV1Seen : MapGrammarV1ParserBaseListener
		{
			public readonly List<string> Seen = new List<string>();
			public override void EnterDistState(V1.DistStateContext c) { Seen.Add(c.GetText()); }
			public override void EnterCurve(V1.CurveContext c) { Seen.Add("curve " + c.func.Text + " " + c.args().arg().Length); }
			public override void EnterTrack(V1.TrackContext c) { Seen.Add("track " + c.key.string_text().GetText() + " " + c.func.Text); }
			public override void EnterStructure(V1.StructureContext c) { Seen.Add("structure " + c.key?.string_text().GetText() + " " + c.func.Text); }
		}

		[Fact]
		public void MapV1ParserReadsDistancesAndElementStatements()
		{
			var errors = new Errors();
			var parser = Parse(new V1(new CommonTokenStream(new MapGrammarV1Lexer(new AntlrInputStream(
				"BveTs Map 1.00\nstructure.Load('s.txt');\n0;\nCurve.Begin(-600, 0.1);\nTrack['R1'].Position(3.8, 0); // x\n12.5;\nStructure['p'].Put('R1', , 1);\n")))), errors);
			var seen = new MapV1Seen();
			ParseTreeWalker.Default.Walk(seen, parser.root());
			Assert.Empty(errors.Seen);
			Assert.Equal(new[] { "structure  Load", "0", "curve Begin 2", "track R1 Position", "12.5", "structure p Put" }, seen.Seen);
		}

		class MapV2Seen : MapGrammarV2ParserBaseListener
		{
			public readonly List<string> Seen = new List<string>();
			public override void EnterDistance(V2.DistanceContext c) { Seen.Add("dist " + Shape(c.value.expression_list())); }
			public override void EnterVarAssign(V2.VarAssignContext c) { Seen.Add(c.v.GetText() + "=" + Shape(c.value.expression_list())); }
			public override void EnterTrack(V2.TrackContext c) { Seen.Add("track " + c.element?.Text + "." + c.func.Text); }
			public override void EnterCurve(V2.CurveContext c) { Seen.Add("curve " + c.func.Text + " " + Shape(c.exprArgs().nullableExpr(0).expr().expression_list())); }
			public override void EnterStructure(V2.StructureContext c) { Seen.Add("structure " + c.func.Text + " " + c.exprArgs().nullableExpr().Length); }

			/// <summary>The expression tree by its labelled alternatives, showing precedence.</summary>
			static string Shape(V2.Expression_listContext e)
			{
				if (e is V2.InfixExprContext i) return "(" + Shape(i.left) + i.op.Text + Shape(i.right) + ")";
				if (e is V2.UnaryExprContext u) return u.op.Text + Shape(u.expression_list());
				if (e is V2.ParensExprContext p) return Shape(p.expr().expression_list());
				if (e is V2.SqrtExprContext s) return "sqrt" + Shape(s.expr().expression_list());
				return e.GetText();
			}
		}

		[Fact]
		public void MapV2ParserReadsVariablesExpressionsAndElementStatements()
		{
			var errors = new Errors();
			var parser = Parse(new V2(new CommonTokenStream(new MapGrammarV2Lexer(new AntlrInputStream(
				"BveTs Map 2.00:utf-8\n$a = 100;\n$a + 2 * (3 - 1);\nCurve.Begin(-$a * sqrt(4), 0);\nTrack['R' + 1].X.Interpolate(1);\n" +
				"Track['R1'].Position(1);\nStructure['p'].Put('R1', , 2);\ndistance - 5 - 1;\n")))), errors);
			var seen = new MapV2Seen();
			ParseTreeWalker.Default.Walk(seen, parser.root());
			Assert.Empty(errors.Seen);
			Assert.Equal(new[] { "$a=100", "dist ($a+(2*(3-1)))", "curve Begin (-$a*sqrt4)", "track X.Interpolate", "track .Position", "structure Put 3", "dist ((distance-5)-1)" }, seen.Seen);
		}

		[Fact]
		public void BrokenFilesReportSyntaxErrorsWithTheirLine()
		{
			var map = new Errors();
			Parse(new V2(new CommonTokenStream(new MapGrammarV2Lexer(new AntlrInputStream("BveTs Map 2.00\n0;\nCurve.Begin(600 0.1);\n")))), map).root();
			Assert.Equal(new[] { "3:16" }, map.Seen);
			var scenario = new Errors();
			Parse(new ScenarioGrammarParser(new CommonTokenStream(new ScenarioGrammarLexer(new AntlrInputStream("BveTs Scenario 0.01\nTitle = x\n= y\n")))), scenario).root();
			Assert.Equal("3:0", scenario.Seen.Single());
		}
	}
}
