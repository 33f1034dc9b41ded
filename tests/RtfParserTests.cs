/*
 * Parses one RTF document and one plain-text document with the ANTLR lexer and parser, then gets
 * their text twice, once by a listener walk and once by a visitor, and both must agree. An RTF
 * tree's first child is FoundRtf, and Decode turns its text components into characters; other
 * input gives FoundPlainText and comes back exactly as written.
 */
using System;
using System.Text;
using Antlr4.Runtime;
using Antlr4.Runtime.Tree;
using Dravitia.TextConverter.Rtf;
using Xunit;

namespace Tests
{
    public class RtfParserTests
    {
        // A group, control words (with and without parameter), \{ \} \\ and a \'hh escape, and a line break.
        const string Rtf = "{\\rtf1\\ansi\\deff0 {\\b\\fs24 Hello}, \\{world\\} \\\\ caf\\'e9\\par\r\n}";
        /// <summary>
        /// Braces, control-word-like text, a path, a CRLF and a trailing backslash must all survive
        /// unchanged.
        /// </summary>
        const string Plain = "Not RTF: {braces}, \\b and C:\\path\r\nline 2\\";

        [Fact]
        public void RtfDocumentGivesItsPlainText()
        {
            var tree = Parse(Rtf);
            Assert.IsType<RtfParser.FoundRtfContext>(tree.GetChild(0));
            // \'e9 decodes as hex e9 = 233, é; the escaped braces and backslash lose their leading
            // backslash, and \b, \fs24 and \par add nothing.
            Assert.Equal("Hello, {world} \\ caf\u00e9", TextListener.Collect(tree));
            Assert.Equal("Hello, {world} \\ caf\u00e9", new TextVisitor().Visit(tree));
        }

        [Fact]
        public void PlainTextDocumentGivesItselfBack()
        {
            var tree = Parse(Plain);
            Assert.IsType<RtfParser.FoundPlainTextContext>(tree.GetChild(0));
            Assert.Equal(Plain, TextListener.Collect(tree));
            Assert.Equal(Plain, new TextVisitor().Visit(tree));
        }

        static RtfParser.CompileUnitContext Parse(string text)
        {
            var parser = new RtfParser(new CommonTokenStream(new RtfLexer(new AntlrInputStream(text))));
            var tree = parser.compileUnit();
            // ANTLR recovers from syntax errors and still returns a tree, so the error count is
            // checked.
            Assert.Equal(0, parser.NumberOfSyntaxErrors);
            return tree;
        }

        // The text a token of an RTF document stands for: control words and line breaks stand for none.
        static string Decode(RtfParser.RtfTextComponentContext c) =>
            c.TEXT() != null ? c.GetText()
            : c.ESCAPED_CHAR() != null ? c.GetText().Substring(1)
            : c.HEX_CHAR() != null ? ((char)Convert.ToInt32(c.GetText().Substring(2), 16)).ToString()
            : "";

        class TextListener : RtfParserBaseListener
        {
            readonly StringBuilder text = new StringBuilder();
            /// <summary>
            /// The walker calls the exit methods in document order, so appending there yields the
            /// text in order.
            /// </summary>
            public static string Collect(IParseTree tree) { var l = new TextListener(); ParseTreeWalker.Default.Walk(l, tree); return l.text.ToString(); }
            public override void ExitRtfTextComponent(RtfParser.RtfTextComponentContext c) => text.Append(Decode(c));
            /// <summary>
            /// A plain-text document is appended whole, once.
            /// </summary>
            public override void ExitPlainTextDocument(RtfParser.PlainTextDocumentContext c) => text.Append(c.GetText());
        }

        class TextVisitor : RtfParserBaseVisitor<string>
        {
            protected override string DefaultResult => "";
            /// <summary>
            /// Without these overrides ANTLR's visitor starts from null and keeps only the last
            /// child's result; "" and concatenation join every child's text.
            /// </summary>
            protected override string AggregateResult(string aggregate, string next) => aggregate + next;
            public override string VisitRtfTextComponent(RtfParser.RtfTextComponentContext c) => Decode(c);
            public override string VisitPlainTextDocument(RtfParser.PlainTextDocumentContext c) => c.GetText();
        }
    }
}
