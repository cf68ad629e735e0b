namespace Bve5_Parsing.ScenarioGrammar.SyntaxDefinitions {
using System;
using Antlr4.Runtime;
using Antlr4.Runtime.Atn;
using Antlr4.Runtime.Misc;
using DFA = Antlr4.Runtime.Dfa.DFA;

[System.CodeDom.Compiler.GeneratedCode("ANTLR", "4.6.6")]
[System.CLSCompliant(false)]
public partial class ScenarioGrammarParser : Parser {
	public const int
		BVETS=1, SCENARIO=2, VERSION=3, SELECT_ENCODE=4, ROUTE=5, VEHICLE=6, TITLE=7, 
		IMAGE=8, ROUTETITLE=9, VEHICLETITLE=10, AUTHOR=11, COMMENT=12, EQUAL=13, 
		ESCAPE_COMMENT=14, WHITESPACE=15, E_WS=16, ENCODE_END=17, ENCODE_CHAR=18, 
		P_WS=19, PATH_END=20, PATH_EQUAL=21, IP_WS=22, IP_COMMENT=23, INPUT_PATH_END=24, 
		ASTERISK=25, SECTION=26, FILE_PATH=27, W_WS=28, NUM=29, IT_WS=30, IT_COMMENT=31, 
		INPUT_TEXT_END=32, INPUT_TEXT_CHAR=33;
	public const int
		RULE_root = 0, RULE_statement = 1, RULE_encoding = 2, RULE_encode_string = 3, 
		RULE_weight_path = 4, RULE_string = 5;
	public static readonly string[] ruleNames = {
		"root", "statement", "encoding", "encode_string", "weight_path", "string"
	};

	private static readonly string[] _LiteralNames = {
		null, null, null, null, "':'", null, null, null, null, null, null, null, 
		null, null, null, null, null, null, null, null, null, null, null, null, 
		null, "'*'", "'|'"
	};
	private static readonly string[] _SymbolicNames = {
		null, "BVETS", "SCENARIO", "VERSION", "SELECT_ENCODE", "ROUTE", "VEHICLE", 
		"TITLE", "IMAGE", "ROUTETITLE", "VEHICLETITLE", "AUTHOR", "COMMENT", "EQUAL", 
		"ESCAPE_COMMENT", "WHITESPACE", "E_WS", "ENCODE_END", "ENCODE_CHAR", "P_WS", 
		"PATH_END", "PATH_EQUAL", "IP_WS", "IP_COMMENT", "INPUT_PATH_END", "ASTERISK", 
		"SECTION", "FILE_PATH", "W_WS", "NUM", "IT_WS", "IT_COMMENT", "INPUT_TEXT_END", 
		"INPUT_TEXT_CHAR"
	};
	public static readonly IVocabulary DefaultVocabulary = new Vocabulary(_LiteralNames, _SymbolicNames);

	[NotNull]
	public override IVocabulary Vocabulary {
		get {
			return DefaultVocabulary;
		}
	}
	public override string GrammarFileName { get { return "ScenarioGrammarParser.g4"; } }

	public override string[] RuleNames { get { return ruleNames; } }

	public override string SerializedAtn { get { return _serializedATN; } }

	[Obsolete("Use Vocabulary instead.")]
	public static readonly string[] tokenNames = GenerateTokenNames(DefaultVocabulary, _SymbolicNames.Length);

	static string[] GenerateTokenNames(IVocabulary vocabulary, int length) {
		string[] tokenNames = new string[length];
		for (int i = 0; i < tokenNames.Length; i++) {
			tokenNames[i] = vocabulary.GetLiteralName(i);
			if (tokenNames[i] == null) {
				tokenNames[i] = vocabulary.GetSymbolicName(i);
			}

			if (tokenNames[i] == null) {
				tokenNames[i] = "<INVALID>";
			}
		}

		return tokenNames;
	}

	[Obsolete("Use IRecognizer.Vocabulary instead.")]
	public override string[] TokenNames {
		get {
			return tokenNames;
		}
	}

	public ScenarioGrammarParser(ITokenStream input)
		: base(input)
	{
		_interp = new ParserATNSimulator(this, _ATN);
	}

	public static readonly string _serializedATN = _grammarATN;
	public static readonly ATN _ATN =
		new ATNDeserializer().Deserialize(_serializedATN.ToCharArray());
}
} // namespace Bve5_Parsing.ScenarioGrammar.SyntaxDefinitions
