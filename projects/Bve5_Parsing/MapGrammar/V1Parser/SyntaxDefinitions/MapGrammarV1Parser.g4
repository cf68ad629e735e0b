/*
 * BVE Trainsim 5 map file, version 1.00: parser.
 * BveTs Map 1.00[:encoding], then statements ending in ';': a distance, or
 * Element['key'].SubElement.Function(args) with numbers and strings as arguments.
 */
parser grammar MapGrammarV1Parser;

options { tokenVocab = MapGrammarV1Lexer; }

root : BVETS MAP version=NUM (SELECT_ENCODE encoding=ENCODE_CHAR? ENCODE_END?)? statement* EOF ;

statement : instance_state? SEMICOLON ;

instance_state
	: NUM # distState
	| gauge # gaugeState
	| curve # curveState
	| gradient # gradientState
	| track # trackState
	| structure # structureState
	| repeater # repeaterState
	| background # backgroundState
	| station # stationState
	| section # sectionState
	| signal # signalState
	| beacon # beaconState
	| speedlimit # speedlimitState
	| pretrain # pretrainState
	| light # lightState
	| fog # fogState
	| cabilluminance # cabilluminanceState
	| irregularity # irregularityState
	| adhesion # adhesionState
	| sound # soundState
	| sound3d # sound3dState
	| rollingnoise # rollingnoiseState
	| flangenoise # flangenoiseState
	| jointnoise # jointnoiseState
	| train # trainState
	| legacy # legacyState
	;

gauge : CURVE DOT func=(SETGAUGE | GAUGE) LPAREN args RPAREN ;
curve : CURVE DOT func=IDENT LPAREN args RPAREN ;
gradient : GRADIENT DOT func=IDENT LPAREN args RPAREN ;
track : TRACK LBRACK key=string RBRACK DOT (element=IDENT DOT)? func=(IDENT | GAUGE | SETGAUGE) LPAREN args RPAREN ;
structure : STRUCTURE (LBRACK key=string RBRACK)? DOT func=IDENT LPAREN args RPAREN ;
repeater : REPEATER LBRACK key=string RBRACK DOT func=IDENT LPAREN args RPAREN ;
background : BACKGROUND DOT func=IDENT LPAREN args RPAREN ;
station : STATION (LBRACK key=string RBRACK)? DOT func=IDENT LPAREN args RPAREN ;
section : SECTION DOT func=IDENT LPAREN args RPAREN ;
signal : SIGNAL (LBRACK key=string RBRACK)? DOT func=IDENT LPAREN args RPAREN ;
beacon : BEACON DOT func=IDENT LPAREN args RPAREN ;
speedlimit : SPEEDLIMIT DOT func=IDENT LPAREN args RPAREN ;
pretrain : PRETRAIN DOT func=IDENT LPAREN args RPAREN ;
light : LIGHT DOT func=IDENT LPAREN args RPAREN ;
fog : FOG DOT func=IDENT LPAREN args RPAREN ;
cabilluminance : CABILLUMINANCE DOT func=IDENT LPAREN args RPAREN ;
irregularity : IRREGULARITY DOT func=IDENT LPAREN args RPAREN ;
adhesion : ADHESION DOT func=IDENT LPAREN args RPAREN ;
sound : SOUND (LBRACK key=string RBRACK)? DOT func=IDENT LPAREN args RPAREN ;
sound3d : SOUND3D (LBRACK key=string RBRACK)? DOT func=IDENT LPAREN args RPAREN ;
rollingnoise : ROLLINGNOISE DOT func=IDENT LPAREN args RPAREN ;
flangenoise : FLANGENOISE DOT func=IDENT LPAREN args RPAREN ;
jointnoise : JOINTNOISE DOT func=IDENT LPAREN args RPAREN ;
train : TRAIN (LBRACK key=string RBRACK)? DOT func=IDENT LPAREN args RPAREN ;
legacy : LEGACY DOT func=IDENT LPAREN args RPAREN ;

args : arg (COMMA arg)* ;
arg : (NUM | string)? ;

string : QUOTE string_text STRING_END ;
string_text : STRING_CHAR* ;
