// Example for Bve5_Parsing: parses the BVE5 scenario or map file named on the command line
// (the grammar is chosen by its header line) and prints what a listener sees.
using System;
using System.IO;
using System.Linq;
using Antlr4.Runtime;
using Antlr4.Runtime.Misc;
using Antlr4.Runtime.Tree;
using Bve5_Parsing.MapGrammar.V1Parser.SyntaxDefinitions;
using Bve5_Parsing.MapGrammar.V2Parser.SyntaxDefinitions;
using Bve5_Parsing.ScenarioGrammar.SyntaxDefinitions;

namespace Bve5Example
{
	static class Program
	{
		static int errors;

		static int Main(string[] args)
		{
			if (args.Length != 1)
			{
				Console.Error.WriteLine("usage: Bve5Example <scenario or map file>");
				return 2;
			}
			string text = File.ReadAllText(args[0]);
			string[] header = text.Split('\n')[0].Split(new[] { ' ', '\t', ':', '\r' }, StringSplitOptions.RemoveEmptyEntries);
			string kind = header.Length > 2 && header[0].Equals("BveTs", StringComparison.OrdinalIgnoreCase) ? header[1].ToLowerInvariant() : "";
			var input = new AntlrInputStream(text);
			if (kind == "scenario")
			{
				var parser = Checked(new ScenarioGrammarParser(Tokens(new ScenarioGrammarLexer(input))));
				Walk(parser.root(), new ScenarioPrinter());
			}
			else if (kind == "map" && header[2].StartsWith("1."))
			{
				var parser = Checked(new MapGrammarV1Parser(Tokens(new MapGrammarV1Lexer(input))));
				Walk(parser.root(), new MapV1Printer());
			}
			else if (kind == "map")
			{
				var parser = Checked(new MapGrammarV2Parser(Tokens(new MapGrammarV2Lexer(input))));
				Walk(parser.root(), new MapV2Printer());
			}
			else
			{
				Console.Error.WriteLine("not a BVE5 scenario or map file: " + args[0]);
				return 2;
			}
			Console.WriteLine(errors == 0 ? "ok" : errors + " syntax error(s)");
			return errors == 0 ? 0 : 1;
		}

		static CommonTokenStream Tokens(Lexer lexer)
		{
			lexer.RemoveErrorListeners();
			lexer.AddErrorListener(new Errors());
			return new CommonTokenStream(lexer);
		}

		static T Checked<T>(T parser) where T : Parser
		{
			parser.RemoveErrorListeners();
			parser.AddErrorListener(new Errors());
			return parser;
		}

		static void Walk(IParseTree tree, IParseTreeListener listener)
		{
			if (errors == 0) ParseTreeWalker.Default.Walk(listener, tree);
		}

		/// <summary>Reports each syntax error with its line, for lexers and parsers.</summary>
		class Errors : IAntlrErrorListener<int>, IAntlrErrorListener<IToken>
		{
			public void SyntaxError(IRecognizer recognizer, int offendingSymbol, int line, int charPositionInLine, string msg, RecognitionException e) { Report(line, charPositionInLine, msg); }
			public void SyntaxError(IRecognizer recognizer, IToken offendingSymbol, int line, int charPositionInLine, string msg, RecognitionException e) { Report(line, charPositionInLine, msg); }
			static void Report(int line, int column, string msg)
			{
				errors++;
				Console.WriteLine("line " + line + ":" + column + " syntax error: " + msg);
			}
		}

		/// <summary>The source text of a rule, as written.</summary>
		internal static string Text(ParserRuleContext c)
		{
			return c.Stop == null || c.Stop.StopIndex < c.Start.StartIndex ? "" : c.Start.InputStream.GetText(Interval.Of(c.Start.StartIndex, c.Stop.StopIndex));
		}

		internal static void Out(ParserRuleContext c, string what, string text)
		{
			Console.WriteLine("line " + c.Start.Line.ToString().PadRight(4) + what.PadRight(16) + text);
		}
	}

	class ScenarioPrinter : ScenarioGrammarParserBaseListener
	{
		public override void EnterRoot(ScenarioGrammarParser.RootContext c) { Program.Out(c, "scenario", c.VERSION().GetText()); }
		public override void ExitEncoding(ScenarioGrammarParser.EncodingContext c) { Program.Out(c, "encoding", c.text); }
		public override void EnterRouteState(ScenarioGrammarParser.RouteStateContext c) { Program.Out(c, "route", Paths(c.weight_path())); }
		public override void EnterVehicleState(ScenarioGrammarParser.VehicleStateContext c) { Program.Out(c, "vehicle", Paths(c.weight_path())); }
		public override void EnterTitleState(ScenarioGrammarParser.TitleStateContext c) { Program.Out(c, "title", c.@string().GetText()); }
		public override void EnterImageState(ScenarioGrammarParser.ImageStateContext c) { Program.Out(c, "image", c.@string().GetText()); }
		public override void EnterRouteTitleState(ScenarioGrammarParser.RouteTitleStateContext c) { Program.Out(c, "route title", c.@string().GetText()); }
		public override void EnterVehicleTitleState(ScenarioGrammarParser.VehicleTitleStateContext c) { Program.Out(c, "vehicle title", c.@string().GetText()); }
		public override void EnterAuthorState(ScenarioGrammarParser.AuthorStateContext c) { Program.Out(c, "author", c.@string().GetText()); }
		public override void EnterCommentState(ScenarioGrammarParser.CommentStateContext c) { Program.Out(c, "comment", c.@string().GetText()); }

		static string Paths(ScenarioGrammarParser.Weight_pathContext[] paths)
		{
			return string.Join(" | ", paths.Select(p => p.path.Text + (p.NUM() != null ? " (weight " + p.NUM().GetText() + ")" : "")));
		}
	}

	class MapV1Printer : MapGrammarV1ParserBaseListener
	{
		public override void EnterRoot(MapGrammarV1Parser.RootContext c) { Program.Out(c, "map", c.version.Text + (c.encoding != null ? " " + c.encoding.Text.Trim() : "")); }
		public override void EnterDistState(MapGrammarV1Parser.DistStateContext c) { Program.Out(c, "distance", c.NUM().GetText()); }
		public override void EnterEveryRule(ParserRuleContext c)
		{
			if (c.Parent is MapGrammarV1Parser.Instance_stateContext) Program.Out(c, MapGrammarV1Parser.ruleNames[c.RuleIndex], Program.Text(c));
		}
	}

	class MapV2Printer : MapGrammarV2ParserBaseListener
	{
		public override void EnterRoot(MapGrammarV2Parser.RootContext c) { Program.Out(c, "map", c.version.Text + (c.encoding != null ? " " + c.encoding.Text.Trim() : "")); }
		public override void EnterDistance(MapGrammarV2Parser.DistanceContext c) { Program.Out(c, "distance", Expr(c.value)); }
		public override void EnterVarAssign(MapGrammarV2Parser.VarAssignContext c) { Program.Out(c, "variable", c.v.GetText() + " = " + Expr(c.value)); }
		public override void EnterInclude(MapGrammarV2Parser.IncludeContext c) { Program.Out(c, "include", Expr(c.path)); }
		public override void EnterEveryRule(ParserRuleContext c)
		{
			if (c.Parent is MapGrammarV2Parser.Instance_stateContext && !(c is MapGrammarV2Parser.DistanceContext || c is MapGrammarV2Parser.VarAssignContext || c is MapGrammarV2Parser.IncludeContext))
				Program.Out(c, MapGrammarV2Parser.ruleNames[c.RuleIndex], Program.Text(c));
		}

		/// <summary>An expression as written, with the kind of its outermost alternative.</summary>
		static string Expr(MapGrammarV2Parser.ExprContext e)
		{
			return Program.Text(e) + "  [" + e.expression_list().GetType().Name.Replace("Context", "") + "]";
		}
	}
}
