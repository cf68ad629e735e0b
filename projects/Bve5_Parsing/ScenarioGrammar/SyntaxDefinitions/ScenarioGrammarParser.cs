/*
 * Recognises a scenario header with this grammar's token stream. The header is BVETS, SCENARIO and
 * VERSION, then an optional SELECT_ENCODE with an encoding name. After that come any number of
 * keyword statements, and the input must end with end of input. The root rule calls statement once
 * for each keyword token it sees, and statement chooses one of eight labeled alternatives. Route
 * and Vehicle alternatives call weight_path for each file entry, and the text alternatives call
 * string. Each rule method opens its context with EnterRule, records the ATN state it has reached
 * in State before each match, and closes the context with ExitRule in a finally block. Each
 * context class gives typed access to its child tokens and rules. It also sends itself to the
 * matching callback of the scenario listener or visitor interface.
 */
namespace Bve5_Parsing.ScenarioGrammar.SyntaxDefinitions {
using Antlr4.Runtime;
using Antlr4.Runtime.Atn;
using Antlr4.Runtime.Misc;
using Antlr4.Runtime.Tree;
using DFA = Antlr4.Runtime.Dfa.DFA;

public partial class ScenarioGrammarParser : Parser {
	/// <summary>
	/// Parse node for the whole header; its token accessors return null when that token is not
	/// among its children, so ENCODE_END and SELECT_ENCODE are null for inputs that skip the
	/// optional encoding part.
	/// </summary>
	public class RootContext : ParserRuleContext {
		public ITerminalNode BVETS() { return GetToken(ScenarioGrammarParser.BVETS, 0); }
		public ITerminalNode SCENARIO() { return GetToken(ScenarioGrammarParser.SCENARIO, 0); }
		public ITerminalNode VERSION() { return GetToken(ScenarioGrammarParser.VERSION, 0); }
		public ITerminalNode Eof() { return GetToken(ScenarioGrammarParser.Eof, 0); }
		public ITerminalNode SELECT_ENCODE() { return GetToken(ScenarioGrammarParser.SELECT_ENCODE, 0); }
		/// <summary>
		/// Null when no SELECT_ENCODE was present, because root only calls encoding inside that
		/// optional branch.
		/// </summary>
		public EncodingContext encoding() {
			return GetRuleContext<EncodingContext>(0);
		}
		/// <summary>
		/// All statement children in input order; the indexed overload below returns the i-th one,
		/// or null when i is out of range.
		/// </summary>
		public StatementContext[] statement() {
			return GetRuleContexts<StatementContext>();
		}
		public StatementContext statement(int i) {
			return GetRuleContext<StatementContext>(i);
		}
		public ITerminalNode ENCODE_END() { return GetToken(ScenarioGrammarParser.ENCODE_END, 0); }
		public RootContext(ParserRuleContext parent, int invokingState)
			: base(parent, invokingState)
		{
		}
		/// <summary>
		/// Ties this context to RULE_root, which is index 0 in ruleNames.
		/// </summary>
		public override int RuleIndex { get { return RULE_root; } }
		/// <summary>
		/// Listeners that do not implement the scenario listener interface get no callback here,
		/// and the walk still goes on.
		/// </summary>
		public override void EnterRule(IParseTreeListener listener) {
			IScenarioGrammarParserListener typedListener = listener as IScenarioGrammarParserListener;
			if (typedListener != null) typedListener.EnterRoot(this);
		}
		public override void ExitRule(IParseTreeListener listener) {
			IScenarioGrammarParserListener typedListener = listener as IScenarioGrammarParserListener;
			if (typedListener != null) typedListener.ExitRoot(this);
		}
		/// <summary>
		/// A visitor without the scenario interface falls back to VisitChildren, so it still
		/// reaches the statement nodes below.
		/// </summary>
		public override TResult Accept<TResult>(IParseTreeVisitor<TResult> visitor) {
			IScenarioGrammarParserVisitor<TResult> typedVisitor = visitor as IScenarioGrammarParserVisitor<TResult>;
			if (typedVisitor != null) return typedVisitor.VisitRoot(this);
			else return visitor.VisitChildren(this);
		}
	}

	/// <summary>
	/// Parses BVETS SCENARIO VERSION [SELECT_ENCODE encoding [ENCODE_END]] statement* EOF and
	/// returns the tree. When matching fails, the context comes back with its exception field set
	/// and not as a thrown error.
	/// </summary>
	[RuleVersion(0)]
	public RootContext root() {
		// The new context takes the current context as its parent and the current State as its
		// invoking state; EnterRule must run before any Match so that matched tokens attach to it.
		RootContext _localctx = new RootContext(_ctx, State);
		EnterRule(_localctx, 0, RULE_root);
		int _la;
		try {
			// The rule has a single alternative, numbered 1.
			EnterOuterAlt(_localctx, 1);
			{
			State = 12; Match(BVETS);
			State = 13; Match(SCENARIO);
			State = 14; Match(VERSION);
			// Sync lets the error strategy resynchronise before the optional encoding decision,
			// and one token of lookahead chooses whether the branch is taken.
			State = 20;
			_errHandler.Sync(this);
			_la = _input.La(1);
			if (_la==SELECT_ENCODE) {
				{
				State = 15; Match(SELECT_ENCODE);
				State = 16; encoding();
				// ENCODE_END is optional, so an encoding name followed directly by a statement
				// keyword is accepted.
				State = 18;
				_errHandler.Sync(this);
				_la = _input.La(1);
				if (_la==ENCODE_END) {
					{
					State = 17; Match(ENCODE_END);
					}
				}

				}
			}

			// The loop continues while the lookahead is one of the eight statement keywords, so a
			// header with no statements is valid.
			State = 25;
			_errHandler.Sync(this);
			_la = _input.La(1);
			// The first test keeps the token type below 64 so the 64-bit shift is valid, and it
			// rejects end of input (-1). The mask then holds the bits for tokens 5 to 12. For
			// TITLE (7), 1L<<7 is in the mask and a statement is parsed. For EQUAL (13), the bit
			// is missing and the loop ends.
			while ((((_la) & ~0x3f) == 0 && ((1L << _la) & ((1L << ROUTE) | (1L << VEHICLE) | (1L << TITLE) | (1L << IMAGE) | (1L << ROUTETITLE) | (1L << VEHICLETITLE) | (1L << AUTHOR) | (1L << COMMENT))) != 0)) {
				{
				{
				// Statement parses exactly one keyword statement and returns to this loop for the
				// next lookahead check.
				State = 22; statement();
				}
				}
				State = 27;
				_errHandler.Sync(this);
				_la = _input.La(1);
			}
			// Any leftover token that does not start a statement makes this match fail, and the
			// error is reported and recovered in the catch block below.
			State = 28; Match(Eof);
			}
		}
		catch (RecognitionException re) {
			// The exception is stored on the context so that callers can find partially parsed
			// nodes in the tree, then it is reported and the error strategy recovers the token
			// stream.
			_localctx.exception = re;
			_errHandler.ReportError(this, re);
			_errHandler.Recover(this, re);
		}
		finally {
			// ExitRule runs on both the normal and the failure path so that the parser's context
			// stack stays balanced.
			ExitRule();
		}
		return _localctx;
	}

	/// <summary>
	/// Base node for the statement rule; parsing replaces it with one of the labeled subclasses
	/// below, chosen by the keyword token.
	/// </summary>
	public class StatementContext : ParserRuleContext {
		public StatementContext(ParserRuleContext parent, int invokingState)
			: base(parent, invokingState)
		{
		}
		public override int RuleIndex { get { return RULE_statement; } }
		/// <summary>
		/// Parameterless constructor used only through the subclasses, which then fill themselves
		/// with CopyFrom.
		/// </summary>
		public StatementContext() { }
		/// <summary>
		/// Copies the parent link, invoking state and start and stop tokens from the placeholder
		/// context into a labeled subclass.
		/// </summary>
		public virtual void CopyFrom(StatementContext context) {
			base.CopyFrom(context);
		}
	}
	/// <summary>
	/// Node for an Image keyword statement: keyword, EQUAL, string text and an optional
	/// INPUT_TEXT_END.
	/// </summary>
	public class ImageStateContext : StatementContext {
		/// <summary>
		/// Holds the keyword token matched at the start of the statement, set directly from Match
		/// in the statement method.
		/// </summary>
		public IToken stateName;
		public ITerminalNode EQUAL() { return GetToken(ScenarioGrammarParser.EQUAL, 0); }
		public StringContext @string() {
			return GetRuleContext<StringContext>(0);
		}
		public ITerminalNode IMAGE() { return GetToken(ScenarioGrammarParser.IMAGE, 0); }
		public ITerminalNode INPUT_TEXT_END() { return GetToken(ScenarioGrammarParser.INPUT_TEXT_END, 0); }
		public ImageStateContext(StatementContext context) { CopyFrom(context); }
		public override void EnterRule(IParseTreeListener listener) {
			IScenarioGrammarParserListener typedListener = listener as IScenarioGrammarParserListener;
			if (typedListener != null) typedListener.EnterImageState(this);
		}
		public override void ExitRule(IParseTreeListener listener) {
			IScenarioGrammarParserListener typedListener = listener as IScenarioGrammarParserListener;
			if (typedListener != null) typedListener.ExitImageState(this);
		}
		public override TResult Accept<TResult>(IParseTreeVisitor<TResult> visitor) {
			IScenarioGrammarParserVisitor<TResult> typedVisitor = visitor as IScenarioGrammarParserVisitor<TResult>;
			if (typedVisitor != null) return typedVisitor.VisitImageState(this);
			else return visitor.VisitChildren(this);
		}
	}
	public class CommentStateContext : StatementContext {
		public IToken stateName;
		public ITerminalNode EQUAL() { return GetToken(ScenarioGrammarParser.EQUAL, 0); }
		public StringContext @string() {
			return GetRuleContext<StringContext>(0);
		}
		public ITerminalNode COMMENT() { return GetToken(ScenarioGrammarParser.COMMENT, 0); }
		public ITerminalNode INPUT_TEXT_END() { return GetToken(ScenarioGrammarParser.INPUT_TEXT_END, 0); }
		public CommentStateContext(StatementContext context) { CopyFrom(context); }
		public override void EnterRule(IParseTreeListener listener) {
			IScenarioGrammarParserListener typedListener = listener as IScenarioGrammarParserListener;
			if (typedListener != null) typedListener.EnterCommentState(this);
		}
		public override void ExitRule(IParseTreeListener listener) {
			IScenarioGrammarParserListener typedListener = listener as IScenarioGrammarParserListener;
			if (typedListener != null) typedListener.ExitCommentState(this);
		}
		public override TResult Accept<TResult>(IParseTreeVisitor<TResult> visitor) {
			IScenarioGrammarParserVisitor<TResult> typedVisitor = visitor as IScenarioGrammarParserVisitor<TResult>;
			if (typedVisitor != null) return typedVisitor.VisitCommentState(this);
			else return visitor.VisitChildren(this);
		}
	}
	public class RouteTitleStateContext : StatementContext {
		public IToken stateName;
		public ITerminalNode EQUAL() { return GetToken(ScenarioGrammarParser.EQUAL, 0); }
		public StringContext @string() {
			return GetRuleContext<StringContext>(0);
		}
		public ITerminalNode ROUTETITLE() { return GetToken(ScenarioGrammarParser.ROUTETITLE, 0); }
		public ITerminalNode INPUT_TEXT_END() { return GetToken(ScenarioGrammarParser.INPUT_TEXT_END, 0); }
		public RouteTitleStateContext(StatementContext context) { CopyFrom(context); }
		public override void EnterRule(IParseTreeListener listener) {
			IScenarioGrammarParserListener typedListener = listener as IScenarioGrammarParserListener;
			if (typedListener != null) typedListener.EnterRouteTitleState(this);
		}
		public override void ExitRule(IParseTreeListener listener) {
			IScenarioGrammarParserListener typedListener = listener as IScenarioGrammarParserListener;
			if (typedListener != null) typedListener.ExitRouteTitleState(this);
		}
		public override TResult Accept<TResult>(IParseTreeVisitor<TResult> visitor) {
			IScenarioGrammarParserVisitor<TResult> typedVisitor = visitor as IScenarioGrammarParserVisitor<TResult>;
			if (typedVisitor != null) return typedVisitor.VisitRouteTitleState(this);
			else return visitor.VisitChildren(this);
		}
	}
	public class VehicleTitleStateContext : StatementContext {
		public IToken stateName;
		public ITerminalNode EQUAL() { return GetToken(ScenarioGrammarParser.EQUAL, 0); }
		public StringContext @string() {
			return GetRuleContext<StringContext>(0);
		}
		public ITerminalNode VEHICLETITLE() { return GetToken(ScenarioGrammarParser.VEHICLETITLE, 0); }
		public ITerminalNode INPUT_TEXT_END() { return GetToken(ScenarioGrammarParser.INPUT_TEXT_END, 0); }
		public VehicleTitleStateContext(StatementContext context) { CopyFrom(context); }
		public override void EnterRule(IParseTreeListener listener) {
			IScenarioGrammarParserListener typedListener = listener as IScenarioGrammarParserListener;
			if (typedListener != null) typedListener.EnterVehicleTitleState(this);
		}
		public override void ExitRule(IParseTreeListener listener) {
			IScenarioGrammarParserListener typedListener = listener as IScenarioGrammarParserListener;
			if (typedListener != null) typedListener.ExitVehicleTitleState(this);
		}
		public override TResult Accept<TResult>(IParseTreeVisitor<TResult> visitor) {
			IScenarioGrammarParserVisitor<TResult> typedVisitor = visitor as IScenarioGrammarParserVisitor<TResult>;
			if (typedVisitor != null) return typedVisitor.VisitVehicleTitleState(this);
			else return visitor.VisitChildren(this);
		}
	}
	/// <summary>
	/// Node for a Route statement. It holds the keyword, PATH_EQUAL, zero or more weight_path
	/// entries separated by SECTION tokens, and an optional PATH_END or INPUT_PATH_END.
	/// </summary>
	public class RouteStateContext : StatementContext {
		public IToken stateName;
		public ITerminalNode PATH_EQUAL() { return GetToken(ScenarioGrammarParser.PATH_EQUAL, 0); }
		public ITerminalNode ROUTE() { return GetToken(ScenarioGrammarParser.ROUTE, 0); }
		/// <summary>
		/// Entries come back in input order; with no FILE_PATH after PATH_EQUAL the array is empty.
		/// </summary>
		public Weight_pathContext[] weight_path() {
			return GetRuleContexts<Weight_pathContext>();
		}
		public Weight_pathContext weight_path(int i) {
			return GetRuleContext<Weight_pathContext>(i);
		}
		/// <summary>
		/// At most one of INPUT_PATH_END and PATH_END is matched, so at least one of these two
		/// accessors returns null.
		/// </summary>
		public ITerminalNode INPUT_PATH_END() { return GetToken(ScenarioGrammarParser.INPUT_PATH_END, 0); }
		public ITerminalNode PATH_END() { return GetToken(ScenarioGrammarParser.PATH_END, 0); }
		/// <summary>
		/// SECTION tokens (literal '|') lie between entries, so a list of n entries has n−1 of
		/// them.
		/// </summary>
		public ITerminalNode[] SECTION() { return GetTokens(ScenarioGrammarParser.SECTION); }
		public ITerminalNode SECTION(int i) {
			return GetToken(ScenarioGrammarParser.SECTION, i);
		}
		public RouteStateContext(StatementContext context) { CopyFrom(context); }
		public override void EnterRule(IParseTreeListener listener) {
			IScenarioGrammarParserListener typedListener = listener as IScenarioGrammarParserListener;
			if (typedListener != null) typedListener.EnterRouteState(this);
		}
		public override void ExitRule(IParseTreeListener listener) {
			IScenarioGrammarParserListener typedListener = listener as IScenarioGrammarParserListener;
			if (typedListener != null) typedListener.ExitRouteState(this);
		}
		public override TResult Accept<TResult>(IParseTreeVisitor<TResult> visitor) {
			IScenarioGrammarParserVisitor<TResult> typedVisitor = visitor as IScenarioGrammarParserVisitor<TResult>;
			if (typedVisitor != null) return typedVisitor.VisitRouteState(this);
			else return visitor.VisitChildren(this);
		}
	}
	public class TitleStateContext : StatementContext {
		public IToken stateName;
		public ITerminalNode EQUAL() { return GetToken(ScenarioGrammarParser.EQUAL, 0); }
		public StringContext @string() {
			return GetRuleContext<StringContext>(0);
		}
		public ITerminalNode TITLE() { return GetToken(ScenarioGrammarParser.TITLE, 0); }
		public ITerminalNode INPUT_TEXT_END() { return GetToken(ScenarioGrammarParser.INPUT_TEXT_END, 0); }
		public TitleStateContext(StatementContext context) { CopyFrom(context); }
		public override void EnterRule(IParseTreeListener listener) {
			IScenarioGrammarParserListener typedListener = listener as IScenarioGrammarParserListener;
			if (typedListener != null) typedListener.EnterTitleState(this);
		}
		public override void ExitRule(IParseTreeListener listener) {
			IScenarioGrammarParserListener typedListener = listener as IScenarioGrammarParserListener;
			if (typedListener != null) typedListener.ExitTitleState(this);
		}
		public override TResult Accept<TResult>(IParseTreeVisitor<TResult> visitor) {
			IScenarioGrammarParserVisitor<TResult> typedVisitor = visitor as IScenarioGrammarParserVisitor<TResult>;
			if (typedVisitor != null) return typedVisitor.VisitTitleState(this);
			else return visitor.VisitChildren(this);
		}
	}
	public class AuthorStateContext : StatementContext {
		public IToken stateName;
		public ITerminalNode EQUAL() { return GetToken(ScenarioGrammarParser.EQUAL, 0); }
		public StringContext @string() {
			return GetRuleContext<StringContext>(0);
		}
		public ITerminalNode AUTHOR() { return GetToken(ScenarioGrammarParser.AUTHOR, 0); }
		public ITerminalNode INPUT_TEXT_END() { return GetToken(ScenarioGrammarParser.INPUT_TEXT_END, 0); }
		public AuthorStateContext(StatementContext context) { CopyFrom(context); }
		public override void EnterRule(IParseTreeListener listener) {
			IScenarioGrammarParserListener typedListener = listener as IScenarioGrammarParserListener;
			if (typedListener != null) typedListener.EnterAuthorState(this);
		}
		public override void ExitRule(IParseTreeListener listener) {
			IScenarioGrammarParserListener typedListener = listener as IScenarioGrammarParserListener;
			if (typedListener != null) typedListener.ExitAuthorState(this);
		}
		public override TResult Accept<TResult>(IParseTreeVisitor<TResult> visitor) {
			IScenarioGrammarParserVisitor<TResult> typedVisitor = visitor as IScenarioGrammarParserVisitor<TResult>;
			if (typedVisitor != null) return typedVisitor.VisitAuthorState(this);
			else return visitor.VisitChildren(this);
		}
	}
	/// <summary>
	/// Node for a Vehicle statement, parsed with the same path-list form as Route.
	/// </summary>
	public class VehicleStateContext : StatementContext {
		public IToken stateName;
		public ITerminalNode PATH_EQUAL() { return GetToken(ScenarioGrammarParser.PATH_EQUAL, 0); }
		public ITerminalNode VEHICLE() { return GetToken(ScenarioGrammarParser.VEHICLE, 0); }
		public Weight_pathContext[] weight_path() {
			return GetRuleContexts<Weight_pathContext>();
		}
		public Weight_pathContext weight_path(int i) {
			return GetRuleContext<Weight_pathContext>(i);
		}
		public ITerminalNode INPUT_PATH_END() { return GetToken(ScenarioGrammarParser.INPUT_PATH_END, 0); }
		public ITerminalNode PATH_END() { return GetToken(ScenarioGrammarParser.PATH_END, 0); }
		public ITerminalNode[] SECTION() { return GetTokens(ScenarioGrammarParser.SECTION); }
		public ITerminalNode SECTION(int i) {
			return GetToken(ScenarioGrammarParser.SECTION, i);
		}
		public VehicleStateContext(StatementContext context) { CopyFrom(context); }
		public override void EnterRule(IParseTreeListener listener) {
			IScenarioGrammarParserListener typedListener = listener as IScenarioGrammarParserListener;
			if (typedListener != null) typedListener.EnterVehicleState(this);
		}
		public override void ExitRule(IParseTreeListener listener) {
			IScenarioGrammarParserListener typedListener = listener as IScenarioGrammarParserListener;
			if (typedListener != null) typedListener.ExitVehicleState(this);
		}
		public override TResult Accept<TResult>(IParseTreeVisitor<TResult> visitor) {
			IScenarioGrammarParserVisitor<TResult> typedVisitor = visitor as IScenarioGrammarParserVisitor<TResult>;
			if (typedVisitor != null) return typedVisitor.VisitVehicleState(this);
			else return visitor.VisitChildren(this);
		}
	}

	/// <summary>
	/// Parses one statement by switching on a single lookahead token. It swaps the placeholder
	/// context for a labeled subclass, and the returned value must be cast to that subclass to
	/// reach its typed accessors.
	/// </summary>
	[RuleVersion(0)]
	public StatementContext statement() {
		// The placeholder is opened with EnterRule first; each case then wraps it in its subclass.
		StatementContext _localctx = new StatementContext(_ctx, State);
		EnterRule(_localctx, 2, RULE_statement);
		int _la;
		try {
			State = 96;
			_errHandler.Sync(this);
			// One token of lookahead chooses the alternative; each keyword maps to exactly one
			// case.
			switch (_input.La(1)) {
			case ROUTE:
				// The subclass copies the placeholder's parent and bounds; EnterOuterAlt then
				// makes it the active context in place of the placeholder.
				_localctx = new RouteStateContext(_localctx);
				EnterOuterAlt(_localctx, 1);
				{
				// The keyword token is kept in stateName so that consumers can tell which keyword
				// began the statement.
				State = 30; ((RouteStateContext)_localctx).stateName = Match(ROUTE);
				State = 31; Match(PATH_EQUAL);
				State = 40;
				_errHandler.Sync(this);
				_la = _input.La(1);
				// The path list is optional: it starts only when the next token is FILE_PATH, so
				// "Route =" followed by the end is accepted with no entries.
				if (_la==FILE_PATH) {
					{
					State = 32; weight_path();
					State = 37;
					_errHandler.Sync(this);
					_la = _input.La(1);
					// Each SECTION must be followed by another weight_path. For example, FILE_PATH
					// ASTERISK NUM SECTION FILE_PATH gives two entries, the first with a weight
					// and the second without.
					while (_la==SECTION) {
						{
						{
						State = 33; Match(SECTION);
						State = 34; weight_path();
						}
						}
						State = 39;
						_errHandler.Sync(this);
						_la = _input.La(1);
					}
					}
				}

				State = 43;
				_errHandler.Sync(this);
				_la = _input.La(1);
				// The terminator is optional, and either PATH_END or INPUT_PATH_END closes the
				// list.
				if (_la==PATH_END || _la==INPUT_PATH_END) {
					{
					State = 42;
					_la = _input.La(1);
					// Matches the terminator as a token set: a type outside the set goes to inline
					// recovery, and a type inside it is consumed directly.
					if ( !(_la==PATH_END || _la==INPUT_PATH_END) ) {
						_errHandler.RecoverInline(this);
					}
					else {
						// matchedEOF records whether the consumed token was end of input before it
						// is consumed.
						if (_input.La(1) == TokenConstants.Eof) {
							matchedEOF = true;
						}

						// ReportMatch tells the error strategy that a token matched, so it can
						// leave recovery mode before Consume moves the stream forward.
						_errHandler.ReportMatch(this);
						Consume();
					}
					}
				}

				}
				break;
			// Vehicle follows the same steps as Route, with its own state numbers and alternative
			// number 2.
			case VEHICLE:
				_localctx = new VehicleStateContext(_localctx);
				EnterOuterAlt(_localctx, 2);
				{
				State = 45; ((VehicleStateContext)_localctx).stateName = Match(VEHICLE);
				State = 46; Match(PATH_EQUAL);
				State = 55;
				_errHandler.Sync(this);
				_la = _input.La(1);
				if (_la==FILE_PATH) {
					{
					State = 47; weight_path();
					State = 52;
					_errHandler.Sync(this);
					_la = _input.La(1);
					while (_la==SECTION) {
						{
						{
						State = 48; Match(SECTION);
						State = 49; weight_path();
						}
						}
						State = 54;
						_errHandler.Sync(this);
						_la = _input.La(1);
					}
					}
				}

				State = 58;
				_errHandler.Sync(this);
				_la = _input.La(1);
				if (_la==PATH_END || _la==INPUT_PATH_END) {
					{
					State = 57;
					_la = _input.La(1);
					if ( !(_la==PATH_END || _la==INPUT_PATH_END) ) {
						_errHandler.RecoverInline(this);
					}
					else {
						if (_input.La(1) == TokenConstants.Eof) {
							matchedEOF = true;
						}

						_errHandler.ReportMatch(this);
						Consume();
					}
					}
				}

				}
				break;
			// Title and the five text keywords below all parse keyword, EQUAL, string and an
			// optional INPUT_TEXT_END.
			case TITLE:
				_localctx = new TitleStateContext(_localctx);
				EnterOuterAlt(_localctx, 3);
				{
				State = 60; ((TitleStateContext)_localctx).stateName = Match(TITLE);
				State = 61; Match(EQUAL);
				// String accepts zero characters, so an empty value after EQUAL is valid.
				State = 62; @string();
				State = 64;
				_errHandler.Sync(this);
				_la = _input.La(1);
				// A missing INPUT_TEXT_END is accepted, so the statement can end directly at the
				// next keyword.
				if (_la==INPUT_TEXT_END) {
					{
					State = 63; Match(INPUT_TEXT_END);
					}
				}

				}
				break;
			case IMAGE:
				_localctx = new ImageStateContext(_localctx);
				EnterOuterAlt(_localctx, 4);
				{
				State = 66; ((ImageStateContext)_localctx).stateName = Match(IMAGE);
				State = 67; Match(EQUAL);
				State = 68; @string();
				State = 70;
				_errHandler.Sync(this);
				_la = _input.La(1);
				if (_la==INPUT_TEXT_END) {
					{
					State = 69; Match(INPUT_TEXT_END);
					}
				}

				}
				break;
			case ROUTETITLE:
				_localctx = new RouteTitleStateContext(_localctx);
				EnterOuterAlt(_localctx, 5);
				{
				State = 72; ((RouteTitleStateContext)_localctx).stateName = Match(ROUTETITLE);
				State = 73; Match(EQUAL);
				State = 74; @string();
				State = 76;
				_errHandler.Sync(this);
				_la = _input.La(1);
				if (_la==INPUT_TEXT_END) {
					{
					State = 75; Match(INPUT_TEXT_END);
					}
				}

				}
				break;
			case VEHICLETITLE:
				_localctx = new VehicleTitleStateContext(_localctx);
				EnterOuterAlt(_localctx, 6);
				{
				State = 78; ((VehicleTitleStateContext)_localctx).stateName = Match(VEHICLETITLE);
				State = 79; Match(EQUAL);
				State = 80; @string();
				State = 82;
				_errHandler.Sync(this);
				_la = _input.La(1);
				if (_la==INPUT_TEXT_END) {
					{
					State = 81; Match(INPUT_TEXT_END);
					}
				}

				}
				break;
			case AUTHOR:
				_localctx = new AuthorStateContext(_localctx);
				EnterOuterAlt(_localctx, 7);
				{
				State = 84; ((AuthorStateContext)_localctx).stateName = Match(AUTHOR);
				State = 85; Match(EQUAL);
				State = 86; @string();
				State = 88;
				_errHandler.Sync(this);
				_la = _input.La(1);
				if (_la==INPUT_TEXT_END) {
					{
					State = 87; Match(INPUT_TEXT_END);
					}
				}

				}
				break;
			case COMMENT:
				_localctx = new CommentStateContext(_localctx);
				EnterOuterAlt(_localctx, 8);
				{
				State = 90; ((CommentStateContext)_localctx).stateName = Match(COMMENT);
				State = 91; Match(EQUAL);
				State = 92; @string();
				State = 94;
				_errHandler.Sync(this);
				_la = _input.La(1);
				if (_la==INPUT_TEXT_END) {
					{
					State = 93; Match(INPUT_TEXT_END);
					}
				}

				}
				break;
			// Any other token is thrown as NoViableAltException and caught below, leaving the base
			// StatementContext with its exception set.
			default:
				throw new NoViableAltException(this);
			}
		}
		catch (RecognitionException re) {
			// On failure the returned context may be the placeholder or a partly filled subclass,
			// depending on how far parsing got.
			_localctx.exception = re;
			_errHandler.ReportError(this, re);
			_errHandler.Recover(this, re);
		}
		finally {
			ExitRule();
		}
		return _localctx;
	}

	/// <summary>
	/// Node for the encoding name after SELECT_ENCODE; text and v are filled by the encoding method
	/// and are not computed on demand.
	/// </summary>
	public class EncodingContext : ParserRuleContext {
		/// <summary>
		/// Source text covered by the encode_string child, or null when no child context was
		/// produced.
		/// </summary>
		public string text;
		/// <summary>
		/// The encode_string child stored under the label v; the same node encode_string() returns.
		/// </summary>
		public Encode_stringContext v;
		public Encode_stringContext encode_string() {
			return GetRuleContext<Encode_stringContext>(0);
		}
		public EncodingContext(ParserRuleContext parent, int invokingState)
			: base(parent, invokingState)
		{
		}
		public override int RuleIndex { get { return RULE_encoding; } }
		public override void EnterRule(IParseTreeListener listener) {
			IScenarioGrammarParserListener typedListener = listener as IScenarioGrammarParserListener;
			if (typedListener != null) typedListener.EnterEncoding(this);
		}
		public override void ExitRule(IParseTreeListener listener) {
			IScenarioGrammarParserListener typedListener = listener as IScenarioGrammarParserListener;
			if (typedListener != null) typedListener.ExitEncoding(this);
		}
		public override TResult Accept<TResult>(IParseTreeVisitor<TResult> visitor) {
			IScenarioGrammarParserVisitor<TResult> typedVisitor = visitor as IScenarioGrammarParserVisitor<TResult>;
			if (typedVisitor != null) return typedVisitor.VisitEncoding(this);
			else return visitor.VisitChildren(this);
		}
	}

	/// <summary>
	/// Parses one encode_string and stores the input text between its start and stop tokens in
	/// text.
	/// </summary>
	[RuleVersion(0)]
	public EncodingContext encoding() {
		EncodingContext _localctx = new EncodingContext(_ctx, State);
		EnterRule(_localctx, 4, RULE_encoding);
		try {
			EnterOuterAlt(_localctx, 1);
			{
			State = 98; _localctx.v = encode_string();
			// Reads the text from the token stream, so any tokens inside the span that the lexer
			// sent to another channel are included as well.
			_localctx.text = (_localctx.v!=null?_input.GetText(_localctx.v.start,_localctx.v.stop):null);
			}
		}
		catch (RecognitionException re) {
			_localctx.exception = re;
			_errHandler.ReportError(this, re);
			_errHandler.Recover(this, re);
		}
		finally {
			ExitRule();
		}
		return _localctx;
	}

	/// <summary>
	/// Node for the encoding name as a sequence of ENCODE_CHAR tokens.
	/// </summary>
	public class Encode_stringContext : ParserRuleContext {
		public ITerminalNode[] ENCODE_CHAR() { return GetTokens(ScenarioGrammarParser.ENCODE_CHAR); }
		public ITerminalNode ENCODE_CHAR(int i) {
			return GetToken(ScenarioGrammarParser.ENCODE_CHAR, i);
		}
		public Encode_stringContext(ParserRuleContext parent, int invokingState)
			: base(parent, invokingState)
		{
		}
		public override int RuleIndex { get { return RULE_encode_string; } }
		public override void EnterRule(IParseTreeListener listener) {
			IScenarioGrammarParserListener typedListener = listener as IScenarioGrammarParserListener;
			if (typedListener != null) typedListener.EnterEncode_string(this);
		}
		public override void ExitRule(IParseTreeListener listener) {
			IScenarioGrammarParserListener typedListener = listener as IScenarioGrammarParserListener;
			if (typedListener != null) typedListener.ExitEncode_string(this);
		}
		public override TResult Accept<TResult>(IParseTreeVisitor<TResult> visitor) {
			IScenarioGrammarParserVisitor<TResult> typedVisitor = visitor as IScenarioGrammarParserVisitor<TResult>;
			if (typedVisitor != null) return typedVisitor.VisitEncode_string(this);
			else return visitor.VisitChildren(this);
		}
	}

	/// <summary>
	/// Matches zero or more ENCODE_CHAR tokens; no other token type is accepted, and the loop stops
	/// at the first non-matching token.
	/// </summary>
	[RuleVersion(0)]
	public Encode_stringContext encode_string() {
		Encode_stringContext _localctx = new Encode_stringContext(_ctx, State);
		EnterRule(_localctx, 6, RULE_encode_string);
		int _la;
		try {
			EnterOuterAlt(_localctx, 1);
			{
			State = 104;
			_errHandler.Sync(this);
			_la = _input.La(1);
			// The loop can run zero times, so an empty encoding name parses without error.
			while (_la==ENCODE_CHAR) {
				{
				{
				State = 101; Match(ENCODE_CHAR);
				}
				}
				State = 106;
				_errHandler.Sync(this);
				_la = _input.La(1);
			}
			}
		}
		catch (RecognitionException re) {
			_localctx.exception = re;
			_errHandler.ReportError(this, re);
			_errHandler.Recover(this, re);
		}
		finally {
			ExitRule();
		}
		return _localctx;
	}

	/// <summary>
	/// Node for one file entry in a Route or Vehicle list: a FILE_PATH with an optional ASTERISK
	/// and NUM.
	/// </summary>
	public class Weight_pathContext : ParserRuleContext {
		/// <summary>
		/// The FILE_PATH token, also reachable through FILE_PATH().
		/// </summary>
		public IToken path;
		public ITerminalNode FILE_PATH() { return GetToken(ScenarioGrammarParser.FILE_PATH, 0); }
		public ITerminalNode ASTERISK() { return GetToken(ScenarioGrammarParser.ASTERISK, 0); }
		/// <summary>
		/// Null when the entry had no "*" suffix, so consumers must handle the missing case.
		/// </summary>
		public ITerminalNode NUM() { return GetToken(ScenarioGrammarParser.NUM, 0); }
		public Weight_pathContext(ParserRuleContext parent, int invokingState)
			: base(parent, invokingState)
		{
		}
		public override int RuleIndex { get { return RULE_weight_path; } }
		public override void EnterRule(IParseTreeListener listener) {
			IScenarioGrammarParserListener typedListener = listener as IScenarioGrammarParserListener;
			if (typedListener != null) typedListener.EnterWeight_path(this);
		}
		public override void ExitRule(IParseTreeListener listener) {
			IScenarioGrammarParserListener typedListener = listener as IScenarioGrammarParserListener;
			if (typedListener != null) typedListener.ExitWeight_path(this);
		}
		public override TResult Accept<TResult>(IParseTreeVisitor<TResult> visitor) {
			IScenarioGrammarParserVisitor<TResult> typedVisitor = visitor as IScenarioGrammarParserVisitor<TResult>;
			if (typedVisitor != null) return typedVisitor.VisitWeight_path(this);
			else return visitor.VisitChildren(this);
		}
	}

	/// <summary>
	/// Matches FILE_PATH and then, only when the next token is ASTERISK ('*'), requires NUM after
	/// it.
	/// </summary>
	[RuleVersion(0)]
	public Weight_pathContext weight_path() {
		Weight_pathContext _localctx = new Weight_pathContext(_ctx, State);
		EnterRule(_localctx, 8, RULE_weight_path);
		try {
			EnterOuterAlt(_localctx, 1);
			{
			// FILE_PATH is required here; callers check for it before calling, so this match fails
			// only when the method is called some other way.
			State = 107; _localctx.path = Match(FILE_PATH);
			State = 110;
			_errHandler.Sync(this);
			// After ASTERISK, NUM is required; "path*" followed by a SECTION makes the NUM match
			// fail and triggers recovery.
			if (_input.La(1)==ASTERISK) {
				{
				State = 108; Match(ASTERISK);
				State = 109; Match(NUM);
				}
			}

			}
		}
		catch (RecognitionException re) {
			_localctx.exception = re;
			_errHandler.ReportError(this, re);
			_errHandler.Recover(this, re);
		}
		finally {
			ExitRule();
		}
		return _localctx;
	}

	/// <summary>
	/// Node for a text value as a sequence of INPUT_TEXT_CHAR tokens, each reachable by index.
	/// </summary>
	public class StringContext : ParserRuleContext {
		public ITerminalNode[] INPUT_TEXT_CHAR() { return GetTokens(ScenarioGrammarParser.INPUT_TEXT_CHAR); }
		public ITerminalNode INPUT_TEXT_CHAR(int i) {
			return GetToken(ScenarioGrammarParser.INPUT_TEXT_CHAR, i);
		}
		public StringContext(ParserRuleContext parent, int invokingState)
			: base(parent, invokingState)
		{
		}
		public override int RuleIndex { get { return RULE_string; } }
		public override void EnterRule(IParseTreeListener listener) {
			IScenarioGrammarParserListener typedListener = listener as IScenarioGrammarParserListener;
			if (typedListener != null) typedListener.EnterString(this);
		}
		public override void ExitRule(IParseTreeListener listener) {
			IScenarioGrammarParserListener typedListener = listener as IScenarioGrammarParserListener;
			if (typedListener != null) typedListener.ExitString(this);
		}
		public override TResult Accept<TResult>(IParseTreeVisitor<TResult> visitor) {
			IScenarioGrammarParserVisitor<TResult> typedVisitor = visitor as IScenarioGrammarParserVisitor<TResult>;
			if (typedVisitor != null) return typedVisitor.VisitString(this);
			else return visitor.VisitChildren(this);
		}
	}

	/// <summary>
	/// Matches zero or more INPUT_TEXT_CHAR tokens and stops at the first other token, such as
	/// INPUT_TEXT_END or the next keyword.
	/// </summary>
	[RuleVersion(0)]
	public StringContext @string() {
		StringContext _localctx = new StringContext(_ctx, State);
		EnterRule(_localctx, 10, RULE_string);
		int _la;
		try {
			EnterOuterAlt(_localctx, 1);
			{
			State = 115;
			_errHandler.Sync(this);
			_la = _input.La(1);
			// With no INPUT_TEXT_CHAR ahead, the loop body never runs and an empty StringContext
			// is returned.
			while (_la==INPUT_TEXT_CHAR) {
				{
				{
				State = 112; Match(INPUT_TEXT_CHAR);
				}
				}
				State = 117;
				_errHandler.Sync(this);
				_la = _input.La(1);
			}
			}
		}
		catch (RecognitionException re) {
			_localctx.exception = re;
			_errHandler.ReportError(this, re);
			_errHandler.Recover(this, re);
		}
		finally {
			ExitRule();
		}
		return _localctx;
	}
}
} // namespace Bve5_Parsing.ScenarioGrammar.SyntaxDefinitions
