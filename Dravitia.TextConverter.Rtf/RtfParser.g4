// An RTF document ({\rtf ...}) or, if the input does not start with {\rtf, a plain-text one.
// The tool also writes IRtfParserListener and IRtfParserVisitor; the project builds the ones in this folder
// instead. Their 11 methods are these 11 rules, in this order; the found* rules are plain rules, not
// alternative labels (for a labelled rule ANTLR 4.6.6 would also emit Enter/Exit/Visit for the rule itself).
parser grammar RtfParser;

options { tokenVocab = RtfLexer; }

foundPlainText    : plainTextDocument ;
foundRtf          : textDocument ;
foundRtfText      : rtfText ;
foundRtfGroup     : rtfGroup ;
textDocument      : RTF_START rtfComponent* RBRACE .*? ;   // what follows the last } (line break, NUL) is ignored
plainTextDocument : (~RTF_START .*?)? ;          // runs to the end of the input
rtfComponent      : foundRtfText | foundRtfGroup ;
rtfGroup          : LBRACE rtfComponent* RBRACE ;
rtfText           : rtfTextComponent+ ;
rtfTextComponent  : TEXT | ESCAPED_CHAR | HEX_CHAR              // these carry text
                  | CONTROL_WORD | CONTROL_SYMBOL | NEWLINE ;   // these do not
compileUnit       : (foundRtf | foundPlainText) EOF ;
