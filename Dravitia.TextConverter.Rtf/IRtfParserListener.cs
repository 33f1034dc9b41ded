namespace Dravitia.TextConverter.Rtf {
using Antlr4.Runtime.Misc;
using IParseTreeListener = Antlr4.Runtime.Tree.IParseTreeListener;
using IToken = Antlr4.Runtime.IToken;

/// <summary>
/// This interface defines a complete listener for a parse tree produced by
/// <see cref="RtfParser"/>.
/// </summary>
[System.CodeDom.Compiler.GeneratedCode("ANTLR", "4.6.6")]
[System.CLSCompliant(false)]
public interface IRtfParserListener : IParseTreeListener {
	/// <summary>
	/// Enter a parse tree produced by <see
	/// cref="RtfParser.foundPlainText"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterFoundPlainText([NotNull] RtfParser.FoundPlainTextContext context);
	/// <summary>
	/// Exit a parse tree produced by <see
	/// cref="RtfParser.foundPlainText"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitFoundPlainText([NotNull] RtfParser.FoundPlainTextContext context);
	/// <summary>
	/// Enter a parse tree produced by <see cref="RtfParser.foundRtf"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterFoundRtf([NotNull] RtfParser.FoundRtfContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="RtfParser.foundRtf"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitFoundRtf([NotNull] RtfParser.FoundRtfContext context);
	/// <summary>
	/// Enter a parse tree produced by <see
	/// cref="RtfParser.foundRtfText"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterFoundRtfText([NotNull] RtfParser.FoundRtfTextContext context);
	/// <summary>
	/// Exit a parse tree produced by <see
	/// cref="RtfParser.foundRtfText"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitFoundRtfText([NotNull] RtfParser.FoundRtfTextContext context);
	/// <summary>
	/// Enter a parse tree produced by <see
	/// cref="RtfParser.foundRtfGroup"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterFoundRtfGroup([NotNull] RtfParser.FoundRtfGroupContext context);
	/// <summary>
	/// Exit a parse tree produced by <see
	/// cref="RtfParser.foundRtfGroup"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitFoundRtfGroup([NotNull] RtfParser.FoundRtfGroupContext context);
	/// <summary>
	/// Enter a parse tree produced by <see
	/// cref="RtfParser.textDocument"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterTextDocument([NotNull] RtfParser.TextDocumentContext context);
	/// <summary>
	/// Exit a parse tree produced by <see
	/// cref="RtfParser.textDocument"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitTextDocument([NotNull] RtfParser.TextDocumentContext context);
	/// <summary>
	/// Enter a parse tree produced by <see
	/// cref="RtfParser.plainTextDocument"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterPlainTextDocument([NotNull] RtfParser.PlainTextDocumentContext context);
	/// <summary>
	/// Exit a parse tree produced by <see
	/// cref="RtfParser.plainTextDocument"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitPlainTextDocument([NotNull] RtfParser.PlainTextDocumentContext context);
	/// <summary>
	/// Enter a parse tree produced by <see
	/// cref="RtfParser.rtfComponent"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterRtfComponent([NotNull] RtfParser.RtfComponentContext context);
	/// <summary>
	/// Exit a parse tree produced by <see
	/// cref="RtfParser.rtfComponent"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitRtfComponent([NotNull] RtfParser.RtfComponentContext context);
	/// <summary>
	/// Enter a parse tree produced by <see
	/// cref="RtfParser.rtfGroup"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterRtfGroup([NotNull] RtfParser.RtfGroupContext context);
	/// <summary>
	/// Exit a parse tree produced by <see
	/// cref="RtfParser.rtfGroup"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitRtfGroup([NotNull] RtfParser.RtfGroupContext context);
	/// <summary>
	/// Enter a parse tree produced by <see
	/// cref="RtfParser.rtfText"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterRtfText([NotNull] RtfParser.RtfTextContext context);
	/// <summary>
	/// Exit a parse tree produced by <see
	/// cref="RtfParser.rtfText"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitRtfText([NotNull] RtfParser.RtfTextContext context);
	/// <summary>
	/// Enter a parse tree produced by <see
	/// cref="RtfParser.rtfTextComponent"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterRtfTextComponent([NotNull] RtfParser.RtfTextComponentContext context);
	/// <summary>
	/// Exit a parse tree produced by <see
	/// cref="RtfParser.rtfTextComponent"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitRtfTextComponent([NotNull] RtfParser.RtfTextComponentContext context);
	/// <summary>
	/// Enter a parse tree produced by <see
	/// cref="RtfParser.compileUnit"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterCompileUnit([NotNull] RtfParser.CompileUnitContext context);
	/// <summary>
	/// Exit a parse tree produced by <see
	/// cref="RtfParser.compileUnit"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitCompileUnit([NotNull] RtfParser.CompileUnitContext context);
}
} // namespace Dravitia.TextConverter.Rtf
