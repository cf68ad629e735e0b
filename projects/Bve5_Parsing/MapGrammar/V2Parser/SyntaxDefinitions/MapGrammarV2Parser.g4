/*
 * BVE Trainsim 5 map file, version 2.00: parser.
 * BveTs Map 2.00[:encoding], then statements ending in ';': a distance, $var = expr,
 * include 'file', or Element[key].SubElement.Function(args) with expressions as arguments.
 */
parser grammar MapGrammarV2Parser;

options { tokenVocab = MapGrammarV2Lexer; }

root : BVETS MAP version=NUM (SELECT_ENCODE encoding=ENCODE_CHAR? ENCODE_END?)? statement* EOF ;

statement : instance_state? SEMICOLON ;

instance_state
	: distance # distState
	| varAssign # varAssignState
	| include # includeState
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
	| drawdistance # drawdistanceState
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

distance : value=expr ;
varAssign : v=var EQUAL value=expr ;
include : INCLUDE path=expr ;

gauge : CURVE DOT func=(SETGAUGE | GAUGE) LPAREN exprArgs RPAREN ;
curve : CURVE DOT func=IDENT LPAREN exprArgs RPAREN ;
gradient : GRADIENT DOT func=IDENT LPAREN exprArgs RPAREN ;
track : TRACK LBRACK key=expr RBRACK DOT (element=IDENT DOT)? func=(IDENT | GAUGE | SETGAUGE) LPAREN exprArgs RPAREN ;
structure : STRUCTURE (LBRACK key=expr RBRACK)? DOT func=IDENT LPAREN exprArgs RPAREN ;
repeater : REPEATER LBRACK key=expr RBRACK DOT func=IDENT LPAREN exprArgs RPAREN ;
background : BACKGROUND DOT func=IDENT LPAREN exprArgs RPAREN ;
station : STATION (LBRACK key=expr RBRACK)? DOT func=IDENT LPAREN exprArgs RPAREN ;
section : SECTION DOT func=IDENT LPAREN exprArgs RPAREN ;
signal : SIGNAL (LBRACK key=expr RBRACK)? DOT func=IDENT LPAREN exprArgs RPAREN ;
beacon : BEACON DOT func=IDENT LPAREN exprArgs RPAREN ;
speedlimit : SPEEDLIMIT DOT func=IDENT LPAREN exprArgs RPAREN ;
pretrain : PRETRAIN DOT func=IDENT LPAREN exprArgs RPAREN ;
light : LIGHT DOT func=IDENT LPAREN exprArgs RPAREN ;
fog : FOG DOT func=IDENT LPAREN exprArgs RPAREN ;
drawdistance : DRAWDISTANCE DOT func=IDENT LPAREN exprArgs RPAREN ;
cabilluminance : CABILLUMINANCE DOT func=IDENT LPAREN exprArgs RPAREN ;
irregularity : IRREGULARITY DOT func=IDENT LPAREN exprArgs RPAREN ;
adhesion : ADHESION DOT func=IDENT LPAREN exprArgs RPAREN ;
sound : SOUND (LBRACK key=expr RBRACK)? DOT func=IDENT LPAREN exprArgs RPAREN ;
sound3d : SOUND3D (LBRACK key=expr RBRACK)? DOT func=IDENT LPAREN exprArgs RPAREN ;
rollingnoise : ROLLINGNOISE DOT func=IDENT LPAREN exprArgs RPAREN ;
flangenoise : FLANGENOISE DOT func=IDENT LPAREN exprArgs RPAREN ;
jointnoise : JOINTNOISE DOT func=IDENT LPAREN exprArgs RPAREN ;
train : TRAIN (LBRACK key=expr RBRACK)? DOT func=IDENT LPAREN exprArgs RPAREN ;
legacy : LEGACY DOT func=IDENT LPAREN exprArgs RPAREN ;

exprArgs : nullableExpr (COMMA nullableExpr)* ;
nullableExpr : expr? ;
expr : expression_list ;

expression_list
	: op=(PLUS | MINUS) expression_list # unaryExpr
	| left=expression_list op=(MULT | DIV | MOD) right=expression_list # infixExpr
	| left=expression_list op=(PLUS | MINUS) right=expression_list # infixExpr
	| LPAREN expr RPAREN # parensExpr
	| ABS LPAREN expr RPAREN # absExpr
	| ATAN2 LPAREN y=expr COMMA x=expr RPAREN # atan2Expr
	| CEIL LPAREN expr RPAREN # ceilExpr
	| COS LPAREN expr RPAREN # cosExpr
	| EXP LPAREN expr RPAREN # expExpr
	| FLOOR LPAREN expr RPAREN # floorExpr
	| LOG LPAREN expr RPAREN # logExpr
	| POW LPAREN x=expr COMMA y=expr RPAREN # powExpr
	| RAND LPAREN expr? RPAREN # randExpr
	| SIN LPAREN expr RPAREN # sinExpr
	| SQRT LPAREN expr RPAREN # sqrtExpr
	| NUM # numberExpr
	| string # stringExpr
	| var # varExpr
	| DISTANCE # distanceExpr
	;

var : VAR ;

string : QUOTE string_text STRING_END ;
string_text : STRING_CHAR* ;
