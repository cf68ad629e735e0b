/*
 * BVE Trainsim 5 map file, version 2.00: lexer.
 * Case-insensitive words, numbers, $variables, 'quoted' strings, // and # comments.
 * After a dot the next word is a member name (sub-element or function), whatever word it is.
 */
lexer grammar MapGrammarV2Lexer;

BVETS : B V E T S ;
MAP : M A P ;
SELECT_ENCODE : ':' -> pushMode(ENCODE_MODE) ;

INCLUDE : I N C L U D E ;
CURVE : C U R V E ;
GRADIENT : G R A D I E N T ;
TRACK : T R A C K ;
STRUCTURE : S T R U C T U R E ;
REPEATER : R E P E A T E R ;
BACKGROUND : B A C K G R O U N D ;
STATION : S T A T I O N ;
SECTION : S E C T I O N ;
SIGNAL : S I G N A L ;
BEACON : B E A C O N ;
SPEEDLIMIT : S P E E D L I M I T ;
PRETRAIN : P R E T R A I N ;
LIGHT : L I G H T ;
FOG : F O G ;
DRAWDISTANCE : D R A W D I S T A N C E ;
CABILLUMINANCE : C A B I L L U M I N A N C E ;
IRREGULARITY : I R R E G U L A R I T Y ;
ADHESION : A D H E S I O N ;
SOUND : S O U N D ;
SOUND3D : S O U N D '3' D ;
ROLLINGNOISE : R O L L I N G N O I S E ;
FLANGENOISE : F L A N G E N O I S E ;
JOINTNOISE : J O I N T N O I S E ;
TRAIN : T R A I N ;
LEGACY : L E G A C Y ;

DISTANCE : D I S T A N C E ;
ABS : A B S ;
ATAN2 : A T A N '2' ;
CEIL : C E I L ;
COS : C O S ;
EXP : E X P ;
FLOOR : F L O O R ;
LOG : L O G ;
POW : P O W ;
RAND : R A N D ;
SIN : S I N ;
SQRT : S Q R T ;

NUM : [0-9]+ ('.' [0-9]*)? | '.' [0-9]+ ;
VAR : '$' [a-zA-Z_] [a-zA-Z0-9_]* ;
PLUS : '+' ;
MINUS : '-' ;
MULT : '*' ;
DIV : '/' ;
MOD : '%' ;
EQUAL : '=' ;
COMMA : ',' ;
SEMICOLON : ';' ;
LPAREN : '(' ;
RPAREN : ')' ;
LBRACK : '[' ;
RBRACK : ']' ;
DOT : '.' -> pushMode(MEMBER_MODE) ;
QUOTE : '\'' -> pushMode(STRING_MODE) ;

COMMENT : ('//' | '#') ~[\r\n]* -> skip ;
WS : [ \t\r\n]+ -> skip ;

mode ENCODE_MODE;
ENCODE_END : [\r\n]+ -> popMode ;
ENCODE_CHAR : ~[\r\n]+ ;

mode MEMBER_MODE;
M_WS : [ \t\r\n]+ -> skip ;
SETGAUGE : S E T G A U G E -> popMode ;
GAUGE : G A U G E -> popMode ;
IDENT : [a-zA-Z_] [a-zA-Z0-9_]* -> popMode ;

mode STRING_MODE;
STRING_END : '\'' -> popMode ;
STRING_CHAR : ~['\r\n]+ ;

fragment A : [aA] ; fragment B : [bB] ; fragment C : [cC] ; fragment D : [dD] ; fragment E : [eE] ;
fragment F : [fF] ; fragment G : [gG] ; fragment H : [hH] ; fragment I : [iI] ; fragment J : [jJ] ;
fragment K : [kK] ; fragment L : [lL] ; fragment M : [mM] ; fragment N : [nN] ; fragment O : [oO] ;
fragment P : [pP] ; fragment Q : [qQ] ; fragment R : [rR] ; fragment S : [sS] ; fragment T : [tT] ;
fragment U : [uU] ; fragment V : [vV] ; fragment W : [wW] ; fragment X : [xX] ; fragment Y : [yY] ;
