namespace Dravitia.TextConverter.Rtf {
using Antlr4.Runtime.Misc;
using Antlr4.Runtime.Tree;

/// <summary>
/// This interface defines a complete generic visitor for a parse tree produced
/// by <see cref="RtfParser"/>.
/// </summary>
/// <typeparam name="Result">
/// The return type of the visit operation. Use <see cref="void"/> for
/// operations with no return type.
/// </typeparam>
[System.CodeDom.Compiler.GeneratedCode("ANTLR", "4.6.6")]
[System.CLSCompliant(false)]
public interface IRtfParserVisitor<Result> : IParseTreeVisitor<Result> {
	/// <summary>
	/// Visit a parse tree produced by <see
	/// cref="RtfParser.foundPlainText"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	Result VisitFoundPlainText([NotNull] RtfParser.FoundPlainTextContext context);
	/// <summary>
	/// Visit a parse tree produced by <see cref="RtfParser.foundRtf"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	Result VisitFoundRtf([NotNull] RtfParser.FoundRtfContext context);
	/// <summary>
	/// Visit a parse tree produced by <see
	/// cref="RtfParser.foundRtfText"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	Result VisitFoundRtfText([NotNull] RtfParser.FoundRtfTextContext context);
	/// <summary>
	/// Visit a parse tree produced by <see
	/// cref="RtfParser.foundRtfGroup"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	Result VisitFoundRtfGroup([NotNull] RtfParser.FoundRtfGroupContext context);
	/// <summary>
	/// Visit a parse tree produced by <see
	/// cref="RtfParser.textDocument"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	Result VisitTextDocument([NotNull] RtfParser.TextDocumentContext context);
	/// <summary>
	/// Visit a parse tree produced by <see
	/// cref="RtfParser.plainTextDocument"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	Result VisitPlainTextDocument([NotNull] RtfParser.PlainTextDocumentContext context);
	/// <summary>
	/// Visit a parse tree produced by <see
	/// cref="RtfParser.rtfComponent"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	Result VisitRtfComponent([NotNull] RtfParser.RtfComponentContext context);
	/// <summary>
	/// Visit a parse tree produced by <see
	/// cref="RtfParser.rtfGroup"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	Result VisitRtfGroup([NotNull] RtfParser.RtfGroupContext context);
	/// <summary>
	/// Visit a parse tree produced by <see
	/// cref="RtfParser.rtfText"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	Result VisitRtfText([NotNull] RtfParser.RtfTextContext context);
	/// <summary>
	/// Visit a parse tree produced by <see
	/// cref="RtfParser.rtfTextComponent"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	Result VisitRtfTextComponent([NotNull] RtfParser.RtfTextComponentContext context);
	/// <summary>
	/// Visit a parse tree produced by <see
	/// cref="RtfParser.compileUnit"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	Result VisitCompileUnit([NotNull] RtfParser.CompileUnitContext context);
}
} // namespace Dravitia.TextConverter.Rtf
