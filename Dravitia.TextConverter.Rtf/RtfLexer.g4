// Tokens of an RTF or plain-text document. Every character ends up in some token (nothing is skipped),
// so a plain-text document's tokens give back its text unchanged.
lexer grammar RtfLexer;

RTF_START      : '{\\rtf' [0-9]* ' '? ;
LBRACE         : '{' ;
RBRACE         : '}' ;
CONTROL_WORD   : '\\' [a-zA-Z]+ ('-'? [0-9]+)? ' '? ;   // \b \fs24 \li-720; the one space after it belongs to it
HEX_CHAR       : '\\\'' [0-9a-fA-F] [0-9a-fA-F] ;       // \'e9
ESCAPED_CHAR   : '\\' [\\{}] ;                          // \\ \{ \}
CONTROL_SYMBOL : '\\' ~[a-zA-Z\\{}]? ;                  // \~ \- \_ \* \<newline>; a lone \ at the end
NEWLINE        : [\r\n]+ ;                              // ignored in RTF, kept in plain text
TEXT           : ~[\\{}\r\n]+ ;
