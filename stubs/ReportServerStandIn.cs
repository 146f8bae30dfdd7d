/*
 * Stand-in for a Reporting Services report server, a host that is not rebuilt here. Any path and
 * method gets an HTML page that echoes the method, path, query and posted body, with links that
 * begin with /ReportServer and ./ReportViewer, the ones the proxy rewrites. A request with
 * X-MicrosoftAjax: Delta=true gets an ASP.NET Ajax delta body whose length field is right. It asks
 * for no NTLM handshake.
 */
using System.Net;

namespace obvoVio.ReportingServices.Plugin.Stubs;

public static class ReportServerStandIn
{
    public static void Map(WebApplication app)
    {
        app.Run(async context =>
        {
            var request = context.Request;
            var body = await new StreamReader(request.Body).ReadToEndAsync();
            var html = "<div id=\"report\">"
                + $"<p>method: {WebUtility.HtmlEncode(request.Method)}</p>"
                + $"<p>path: {WebUtility.HtmlEncode(request.Path.Value)}</p>"
                + $"<p>query: {WebUtility.HtmlEncode(request.QueryString.Value)}</p>"
                + $"<p>body: {WebUtility.HtmlEncode(body)}</p>"
                + "<a href=\"/ReportServer/Pages/ReportViewer.aspx?/Sales/Detail\">detail</a>"
                + "<a href=\"./ReportViewer.aspx?/Sales/Chart\">chart</a>"
                + "</div>";
            if (request.Headers["X-MicrosoftAjax"] == "Delta=true")
            {
                context.Response.ContentType = "text/plain; charset=utf-8";
                await context.Response.WriteAsync($"1|#||4|{html.Length}|updatePanel|ReportViewerControl_ctl09|{html}|");
                return;
            }
            context.Response.ContentType = "text/html; charset=utf-8";
            await context.Response.WriteAsync($"<html><head><title>Report server</title></head><body>{html}</body></html>");
        });
    }
}
