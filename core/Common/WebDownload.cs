using System;
using System.Net;

namespace Pribedex.PrintableCal.Common
{
    /// <summary>A WebClient that reaches the program's services where WebUtils sends their requests (e.g. the update download).</summary>
    public class WebDownload : WebClient
    {
        protected override WebRequest GetWebRequest(Uri address)
        {
            return base.GetWebRequest(WebUtils.MapAddress(address));
        }
    }
}
