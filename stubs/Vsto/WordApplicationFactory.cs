// Stand-in for VSTO's Microsoft.Office.Tools.Word.ApplicationFactory: the factory VSTO gives a Word
// add-in. (A PowerPoint add-in gets the plain Microsoft.Office.Tools.Factory.)
namespace Microsoft.Office.Tools.Word
{
    public class ApplicationFactory : Factory
    {
    }
}
