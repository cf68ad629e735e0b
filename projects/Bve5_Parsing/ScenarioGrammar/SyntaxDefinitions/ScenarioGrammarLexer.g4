/*
 * BVE Trainsim 5 scenario file: lexer.
 * BveTs Scenario 0.01[:encoding], then "Key = value" lines; Route and Vehicle take file paths
 * separated by '|', each with an optional weight "* n". '#' and ';' start comments.
 */
lexer grammar ScenarioGrammarLexer;

BVETS : B V E T S ;
SCENARIO : S C E N A R I O ;
VERSION : [0-9]+ '.' [0-9]+ ;
SELECT_ENCODE : ':' -> pushMode(ENCODE_MODE) ;

ROUTE : R O U T E -> pushMode(PATH_MODE) ;
VEHICLE : V E H I C L E -> pushMode(PATH_MODE) ;
TITLE : T I T L E ;
IMAGE : I M A G E ;
ROUTETITLE : R O U T E T I T L E ;
VEHICLETITLE : V E H I C L E T I T L E ;
AUTHOR : A U T H O R ;
COMMENT : C O M M E N T ;
EQUAL : '=' [ \t]* -> pushMode(INPUT_TEXT_MODE) ;

ESCAPE_COMMENT : ('#' | ';' | '//') ~[\r\n]* -> skip ;
WHITESPACE : [ \t\r\n]+ -> skip ;

mode ENCODE_MODE;
E_WS : [ \t]+ -> skip ;
ENCODE_END : [\r\n]+ -> popMode ;
ENCODE_CHAR : ~[ \t\r\n] ;

mode PATH_MODE;
P_WS : [ \t]+ -> skip ;
PATH_END : [\r\n]+ -> popMode ;
PATH_EQUAL : '=' [ \t]* -> mode(INPUT_PATH_MODE) ;

mode INPUT_PATH_MODE;
IP_WS : [ \t]+ -> skip ;
IP_COMMENT : ('#' | ';' | '//') ~[\r\n]* -> skip ;
INPUT_PATH_END : [\r\n]+ -> popMode ;
ASTERISK : '*' -> pushMode(WEIGHT_MODE) ;
SECTION : '|' ;
FILE_PATH : ~[*|\r\n \t]+ ([ \t]+ ~[*|\r\n \t]+)* ;

mode WEIGHT_MODE;
W_WS : [ \t]+ -> skip ;
NUM : [0-9]+ ('.' [0-9]+)? -> popMode ;

mode INPUT_TEXT_MODE;
IT_WS : [ \t]+ -> skip ;
IT_COMMENT : ('#' | ';' | '//') ~[\r\n]* -> skip ;
INPUT_TEXT_END : [\r\n]+ -> popMode ;
INPUT_TEXT_CHAR : ~[ \t\r\n] ~[\r\n]* ;

fragment A : [aA] ; fragment B : [bB] ; fragment C : [cC] ; fragment D : [dD] ;
fragment E : [eE] ; fragment G : [gG] ; fragment H : [hH] ; fragment I : [iI] ;
fragment L : [lL] ; fragment M : [mM] ; fragment N : [nN] ; fragment O : [oO] ;
fragment R : [rR] ; fragment S : [sS] ; fragment T : [tT] ; fragment U : [uU] ;
fragment V : [vV] ;
