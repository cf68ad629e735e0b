/*
 * BVE Trainsim 5 scenario file: parser. ScenarioGrammarParser keeps its rule methods in
 * ScenarioGrammarParser.cs beside it; this grammar is their source and gives the parser its ATN.
 */
parser grammar ScenarioGrammarParser;

options { tokenVocab = ScenarioGrammarLexer; }

root : BVETS SCENARIO VERSION (SELECT_ENCODE encoding ENCODE_END?)? statement* EOF ;

statement
	: stateName=ROUTE PATH_EQUAL (weight_path (SECTION weight_path)*)? (PATH_END | INPUT_PATH_END)? # RouteState
	| stateName=VEHICLE PATH_EQUAL (weight_path (SECTION weight_path)*)? (PATH_END | INPUT_PATH_END)? # VehicleState
	| stateName=TITLE EQUAL string INPUT_TEXT_END? # TitleState
	| stateName=IMAGE EQUAL string INPUT_TEXT_END? # ImageState
	| stateName=ROUTETITLE EQUAL string INPUT_TEXT_END? # RouteTitleState
	| stateName=VEHICLETITLE EQUAL string INPUT_TEXT_END? # VehicleTitleState
	| stateName=AUTHOR EQUAL string INPUT_TEXT_END? # AuthorState
	| stateName=COMMENT EQUAL string INPUT_TEXT_END? # CommentState
	;

encoding returns [string text] : v=encode_string { $text = $v.text; } ;

encode_string : ENCODE_CHAR* ;

weight_path : path=FILE_PATH (ASTERISK NUM)? ;

string : INPUT_TEXT_CHAR* ;
